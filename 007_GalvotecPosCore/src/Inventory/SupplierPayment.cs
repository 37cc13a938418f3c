/*
 * Records a payment made to a supplier. The constructor checks the StockManage permission, a
 * positive amount and a defined method, rounds the amount, and stamps the user and time from
 * OpContext. ReversalOf builds a new record through that same constructor and then flips the
 * amount's sign, leaving the original unchanged. LinkCash and LinkReversalCash attach a cash
 * movement id afterwards.
 */
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;

namespace Galvotec.Pos.Core.Inventory;

/// <summary>Tedarikçiye yapılan ödeme. İptal = ters kayıt (negatif tutar); orijinal silinmez.
/// Nakit ödemelerde kasa hareketine bağlanır (<c>CashMovementId</c>).</summary>
public sealed class SupplierPayment : Entity
{
    /// <summary>EF Core.</summary>
    private SupplierPayment() { SupplierName = string.Empty; UserName = string.Empty; }

    public SupplierPayment(Guid? supplierId, string supplierName, Guid? documentId, string? documentCode,
        decimal amount, SupplierPaymentMethod method, DateOnly businessDate, string? note, OpContext ctx)
    {
        ctx.Require(Permission.StockManage);
        // Zero or a negative amount is refused, so only ReversalOf can produce a negative amount,
        // after construction.
        if (amount <= 0m) throw new DomainException("amount_invalid");
        if (!Enum.IsDefined(method)) throw new DomainException("validation_failed");
        SupplierId = supplierId;
        SupplierName = RequireText(supplierName, "name_required", 120);
        DocumentId = documentId;
        DocumentCode = documentCode;
        Amount = MoneyMath.Round(amount);
        Method = method;
        BusinessDate = businessDate;
        Note = OptionalText(note, 300);
        UserId = ctx.UserId; UserName = ctx.UserName; PaidAt = ctx.Now;
    }

    public Guid? SupplierId { get; private set; }
    public string SupplierName { get; private set; }
    public Guid? DocumentId { get; private set; }
    public string? DocumentCode { get; private set; }
    public decimal Amount { get; private set; }
    public SupplierPaymentMethod Method { get; private set; }
    public DateOnly BusinessDate { get; private set; }
    public Guid? CashMovementId { get; private set; }
    public string? Note { get; private set; }
    public Guid UserId { get; private set; }
    public string UserName { get; private set; }
    public DateTimeOffset PaidAt { get; private set; }
    /// <summary>Ters kayıt ise iptal edilen kaydı işaret eder.</summary>
    public Guid? ReversalOfId { get; private set; }

    /// <summary>Mevcut kaydı tersine çevirir: aynı tedarikçi/belge bilgileriyle
    /// <c>-Amount</c> tutarında yeni bir ödeme (reversal) üretir. Orijinal değişmez.</summary>
    public static SupplierPayment ReversalOf(SupplierPayment original, OpContext ctx)
    {
        // A reversal cannot be reversed again.
        if (original.ReversalOfId is not null)
            throw new DomainException("supplier_payment_not_reversible");
        // The original positive amount passes the constructor's checks. The object initializer
        // then runs after the constructor and replaces it with the negative amount and the link to
        // the original.
        var r = new SupplierPayment(
            original.SupplierId, original.SupplierName, original.DocumentId, original.DocumentCode,
            original.Amount, original.Method, original.BusinessDate, note: null, ctx)
        {
            Amount = -original.Amount,
            ReversalOfId = original.Id,
        };
        return r;
    }

    /// <summary>Kasa hareketi bağlantısı (nakit ödemelerde).</summary>
    public void LinkReversalCash(Guid movementId) => CashMovementId = movementId;
    /// <summary>
    /// Unlike LinkReversalCash, this also replaces the business date with the cash session's date.
    /// </summary>
    public void LinkCash(Guid movementId, DateOnly sessionDate) { CashMovementId = movementId; BusinessDate = sessionDate; }
}
