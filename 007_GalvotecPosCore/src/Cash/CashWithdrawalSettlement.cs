using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Cash;

/// <summary>
/// Bir nakit çekiminin kapanışı — harcanan tutar, harcanmayıp geri getirilen tutar ve
/// çekilenden fazla harcanan tutar ayrı ayrı kaydedilir.
/// </summary>
public sealed class CashWithdrawalSettlement : Entity
{
    /// <summary>
    /// Parameterless constructor for materialization.
    /// </summary>
    private CashWithdrawalSettlement() { ClosedByName = string.Empty; }

    /// <summary>
    /// Spent, returned and extra amounts are stored as given. Every setter is private and nothing
    /// here changes them after construction, so the record stays as written once created.
    /// </summary>
    public CashWithdrawalSettlement(
        Guid withdrawalMovementId, decimal spentAmount, decimal returnedAmount, decimal extraAmount,
        Guid? settlementMovementId, Guid closedByUserId, string closedByName, DateTimeOffset closedAt,
        string? note, string? receiptFile)
    {
        WithdrawalMovementId = withdrawalMovementId;
        SpentAmount = spentAmount;
        ReturnedAmount = returnedAmount;
        ExtraAmount = extraAmount;
        SettlementMovementId = settlementMovementId;
        ClosedByUserId = closedByUserId;
        // Closer's name is stored next to the user ID, so the record keeps the name used at
        // closing time.
        ClosedByName = closedByName;
        ClosedAt = closedAt;
        // Note is capped at 300 characters and the receipt file at 260, both going through
        // OptionalText.
        Note = OptionalText(note, 300);
        ReceiptFile = OptionalText(receiptFile, 260);
    }

    public Guid WithdrawalMovementId { get; private set; }

    public decimal SpentAmount { get; private set; }

    public decimal ReturnedAmount { get; private set; }

    /// <summary>Çekilenden fazla harcanan tutar.</summary>
    public decimal ExtraAmount { get; private set; }

    /// <summary>Fazla tutarın kapatıldığı hareket — yoksa null.</summary>
    public Guid? SettlementMovementId { get; private set; }

    public Guid ClosedByUserId { get; private set; }

    public string ClosedByName { get; private set; }

    public DateTimeOffset ClosedAt { get; private set; }

    public string? Note { get; private set; }

    /// <summary>Harcama fişi dosyası — yoksa null.</summary>
    public string? ReceiptFile { get; private set; }
}
