/*
 * Records one payment towards an order, together with its card authorization, fiscal receipt data
 * and void state. Amount and tendered value are set only in the constructor. Fiscal and card
 * fields are filled in later through internal setters, several of which turn blank text into null
 * and cut sale keys and numbers to 40 characters. The fiscal share is stored as serialized text
 * and parsed again on each ShareLines read. Voiding is one-way, and a second void throws.
 */
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Orders;

/// <summary>
/// Bir ödeme parçası — bir sipariş birden çok ödemeyle kapatılabilir.
/// </summary>
public sealed class Payment : Entity
{
    private Payment()
    {
        UserName = string.Empty;
    }

    internal Payment(
        Guid orderId,
        PaymentType type,
        decimal amount,
        decimal tendered,
        MealCardType? mealCardType,
        Guid? customerId,
        string? reference,
        Guid? cashRegisterSessionId,
        Guid userId,
        string userName,
        DateTimeOffset now)
    {
        OrderId = orderId;
        Type = type;
        Amount = amount;
        Tendered = tendered;
        // Change is tendered minus amount with no clamp, so 100 tendered on 85 gives 15, and a
        // tendered value below the amount gives negative change.
        ChangeGiven = tendered - amount;
        MealCardType = mealCardType;
        CustomerId = customerId;
        // Blank references become null; other references are stored trimmed.
        Reference = string.IsNullOrWhiteSpace(reference) ? null : reference.Trim();
        CashRegisterSessionId = cashRegisterSessionId;
        UserId = userId;
        UserName = userName;
        CreatedAt = now;
    }

    public Guid OrderId { get; internal set; }

    public PaymentType Type { get; private set; }

    public decimal Amount { get; private set; }

    public decimal Tendered { get; private set; }

    public decimal ChangeGiven { get; private set; }

    public MealCardType? MealCardType { get; private set; }

    /// <summary>Veresiye ödemede müşteri.</summary>
    public Guid? CustomerId { get; private set; }

    public string? Reference { get; private set; }

    public Guid? CashRegisterSessionId { get; private set; }

    public Guid UserId { get; private set; }

    public string UserName { get; private set; }

    public DateTimeOffset CreatedAt { get; private set; }

    /// <summary>Harici ödeme referansı.</summary>
    public string? ExternalTransactionId { get; private set; }

    public Guid? DepositPreOrderId { get; private set; }

    /// <summary>Ön sipariş kaporasından gelen ödeme.</summary>
    public bool IsDeposit => DepositPreOrderId is not null;

    public string? FiscalReceiptNo { get; private set; }

    public int? FiscalZNo { get; private set; }

    public string? FiscalEkuNo { get; private set; }

    public string? CardAuthCode { get; private set; }

    /// <summary>Maskeli kart numarası (PAN).</summary>
    public string? CardMaskedPan { get; private set; }

    public string? CardBankName { get; private set; }

    public bool OwnReceipt { get; private set; }

    public string? FiscalSaleKey { get; private set; }

    public string? FiscalSaleNumber { get; private set; }

    public string? FiscalShare { get; private set; }

    /// <summary>
    /// A payment with its own receipt counts as pending until a receipt number is attached, and it
    /// stops counting once voided.
    /// </summary>
    public bool IsPartReceiptPending => OwnReceipt && !IsVoided && FiscalReceiptNo is null;

    internal void MarkOwnReceipt(IReadOnlyList<FiscalShareLine> share)
    {
        OwnReceipt = true;
        FiscalShare = FiscalShareLine.Serialize(share);
    }

    internal void SetFiscalShare(IReadOnlyList<FiscalShareLine> share) => FiscalShare = FiscalShareLine.Serialize(share);

    internal void SetFiscalSaleKey(string? saleKey)
    {
        var v = saleKey?.Trim();
        // Whitespace-only input trims to empty and becomes null; longer values keep their first 40
        // characters.
        FiscalSaleKey = string.IsNullOrEmpty(v) ? null : (v.Length <= 40 ? v : v[..40]);
    }

    internal void SetFiscalSaleNumber(string? saleNumber)
    {
        var v = saleNumber?.Trim();
        FiscalSaleNumber = string.IsNullOrEmpty(v) ? null : (v.Length <= 40 ? v : v[..40]);
    }

    /// <summary>
    /// True when the attached receipt number equals the sale number or the sale key, meaning no
    /// separate receipt number has replaced it.
    /// </summary>
    public bool HasProvisionalFiscalNumber() => (FiscalSaleKey is not null || FiscalSaleNumber is not null)
        && FiscalReceiptNo is not null
        && (FiscalReceiptNo == FiscalSaleNumber || FiscalReceiptNo == FiscalSaleKey);

    /// <summary>
    /// Null is accepted and clears the number, which makes an own-receipt payment pending again.
    /// </summary>
    internal void ReplaceFiscalReceiptNo(string? receiptNo) => FiscalReceiptNo = receiptNo;

    /// <summary>
    /// Parsed anew from the stored text on every read.
    /// </summary>
    public IReadOnlyList<FiscalShareLine> ShareLines => FiscalShareLine.Parse(FiscalShare);

    /// <summary>
    /// Only credit card payments with a non-empty auth code count as authorized.
    /// </summary>
    public bool IsCardAuthorized => Type == PaymentType.CreditCard && !string.IsNullOrEmpty(CardAuthCode);

    public bool IsVoided { get; private set; }

    public string? VoidReason { get; private set; }

    public Guid? VoidedByUserId { get; private set; }

    public DateTimeOffset? VoidedAt { get; private set; }

    internal void SetExternalTransaction(string? externalTransactionId) =>
        ExternalTransactionId = string.IsNullOrWhiteSpace(externalTransactionId) ? null : externalTransactionId.Trim();

    /// <summary>
    /// Guid.Empty is stored as null, so IsDeposit is false for it.
    /// </summary>
    internal void MarkDeposit(Guid? preOrderId) =>
        DepositPreOrderId = preOrderId == Guid.Empty ? null : preOrderId;

    /// <summary>
    /// Overwrites any earlier fiscal values; the receipt number is taken as given.
    /// </summary>
    internal void AttachFiscal(string receiptNo, int? zNo, string? ekuNo)
    {
        FiscalReceiptNo = receiptNo;
        FiscalZNo = zNo;
        FiscalEkuNo = ekuNo;
    }

    internal void AttachCardAuthorization(string? authCode, string? maskedPan, string? bankName)
    {
        CardAuthCode = string.IsNullOrWhiteSpace(authCode) ? null : authCode.Trim();
        CardMaskedPan = string.IsNullOrWhiteSpace(maskedPan) ? null : maskedPan.Trim();
        CardBankName = string.IsNullOrWhiteSpace(bankName) ? null : bankName.Trim();
    }

    internal void Void(string reason, Guid userId, DateTimeOffset now)
    {
        // A second void throws rather than overwriting the first reason, user and time.
        if (IsVoided)
        {
            throw new DomainException("payment_already_voided");
        }

        IsVoided = true;
        VoidReason = reason;
        VoidedByUserId = userId;
        VoidedAt = now;
    }
}
