/*
 * Records a loyalty top-up taken at the till and tracks it through its lifecycle. The constructor
 * validates the request and starts it as Requested. Complete stores the cloud result, Fail records
 * a rejection, and MarkUncertain only notes an error code when the outcome is unknown. Void
 * reverses a completed top-up. Complete and Fail do nothing once the record is Completed or
 * Voided, so repeated calls leave it unchanged, while Void throws unless it is Completed. Every
 * mutator stamps UpdatedAt with the caller's time.
 */
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Loyalty;

/// <summary>
/// Kasadan sadakat yüklemesinin kasa-yerel kaydı.
/// </summary>
public sealed class LoyaltyCounterTopUp : Entity
{
    public const int PaymentRefMaxLength = 64;

    private LoyaltyCounterTopUp() // EF
    {
        IdempotencyKey = string.Empty;
        ReceiptNo = string.Empty;
        RequestedByName = string.Empty;
    }

    public LoyaltyCounterTopUp(
        DateOnly businessDate, string receiptNo, decimal amount,
        CounterTopUpMethod method, string? paymentRef, string idempotencyKey,
        Guid userId, string userName, Guid? deviceId, DateTimeOffset now)
    {
        // Amount and method are checked before any field is set. Zero or negative amounts are
        // rejected, and a cast integer that matches no CounterTopUpMethod member fails validation.
        if (amount <= 0) throw new DomainException("amount_invalid");
        if (!Enum.IsDefined(method)) throw new DomainException("validation_failed");

        BusinessDate = businessDate;
        ReceiptNo = RequireText(receiptNo, "validation_failed", 24);
        Amount = MoneyMath.Round(amount);
        Method = method;
        PaymentRef = OptionalText(paymentRef, PaymentRefMaxLength);
        // The key must be 1 to 100 characters long and is stored as given, without trimming.
        if (idempotencyKey.Length is <= 0 or > 100) throw new DomainException("validation_failed");
        IdempotencyKey = idempotencyKey;
        RequestedByUserId = userId;
        RequestedByName = RequireText(userName, "validation_failed", 60);
        RequestedByDeviceId = deviceId;
        CreatedAt = now;
        UpdatedAt = now;
        // Every new record starts pending, and IsPending stays true until Complete or Fail moves
        // it on.
        Status = CounterTopUpStatus.Requested;
    }

    public DateOnly BusinessDate { get; private set; }
    public string ReceiptNo { get; private set; }
    public decimal Amount { get; private set; }
    public CounterTopUpMethod Method { get; private set; }
    public string? PaymentRef { get; private set; }
    public string IdempotencyKey { get; private set; }
    public CounterTopUpStatus Status { get; private set; }
    public string? ErrorCode { get; private set; }
    public Guid? CloudTopUpId { get; private set; }
    public string? MemberDisplayName { get; private set; }
    public decimal BonusGranted { get; private set; }
    public decimal PointsEarned { get; private set; }
    public decimal? BalanceAfter { get; private set; }
    public Guid RequestedByUserId { get; private set; }
    public string RequestedByName { get; private set; }
    public Guid? RequestedByDeviceId { get; private set; }
    public string? ApprovedByName { get; private set; }
    public Guid? CashRegisterSessionId { get; private set; }
    public Guid? CashMovementId { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
    public DateTimeOffset UpdatedAt { get; private set; }
    public DateTimeOffset? VoidedAt { get; private set; }
    public string? VoidReason { get; private set; }
    public string? VoidedByName { get; private set; }
    public string? VoidApprovedByName { get; private set; }
    public Guid? VoidCashMovementId { get; private set; }
    public int PrintCount { get; private set; }
    public bool IsPending => Status == CounterTopUpStatus.Requested;

    public void Complete(Guid cloudId, string? memberDisplayName, decimal bonusGranted,
        decimal pointsEarned, decimal? balanceAfter, string? approvedBy,
        Guid? sessionId, Guid? cashMovementId, DateTimeOffset now)
    {
        // A Failed record can still be completed, so a retry that later succeeds overwrites the
        // failure and clears ErrorCode below.
        if (Status is CounterTopUpStatus.Completed or CounterTopUpStatus.Voided) return; // idempotent
        CloudTopUpId = cloudId;
        // Names longer than 60 characters keep their first 60, and null passes through as null.
        MemberDisplayName = memberDisplayName?.Length > 60 ? memberDisplayName[..60] : memberDisplayName;
        BonusGranted = bonusGranted;
        PointsEarned = pointsEarned;
        BalanceAfter = balanceAfter;
        ApprovedByName = approvedBy?.Length > 60 ? approvedBy[..60] : approvedBy;
        CashRegisterSessionId = sessionId;
        CashMovementId = cashMovementId;
        Status = CounterTopUpStatus.Completed;
        ErrorCode = null;
        UpdatedAt = now;
    }

    public void Fail(string errorCode, DateTimeOffset now)
    {
        // Fail may be repeated on a Requested or Failed record, and each call replaces ErrorCode.
        if (Status is CounterTopUpStatus.Completed or CounterTopUpStatus.Voided) return;
        Status = CounterTopUpStatus.Failed;
        ErrorCode = errorCode.Length > 60 ? errorCode[..60] : errorCode;
        UpdatedAt = now;
    }

    /// <summary>
    /// Sunucuya ulaşılamadı (ağ/sunucu hatası) — belirsiz durum: sunucuda olmuş
    /// olabilir. Status DOKUNULMAZ kalıyor; yalnızca hata kodu yazılır.
    /// </summary>
    public void MarkUncertain(string errorCode, DateTimeOffset now)
    {
        // Because Status is left alone, a Requested record stays pending after this call.
        ErrorCode = errorCode.Length > 60 ? errorCode[..60] : errorCode;
        UpdatedAt = now;
    }

    public void Void(string reason, string voidedBy, string? approvedBy, Guid? cashMovementId, DateTimeOffset now)
    {
        // Only Completed records can be voided. Requested, Failed and already Voided ones throw,
        // so a void is never applied twice.
        if (Status != CounterTopUpStatus.Completed)
            throw new DomainException("loyalty_void_denied", "Yükleme tamamlanmamış ya da zaten iptal edilmiş.");
        Status = CounterTopUpStatus.Voided;
        VoidedAt = now;
        // The reason is required and limited to 300 characters, while voidedBy and approvedBy are
        // cut to 60 characters like the completion names.
        VoidReason = RequireText(reason, "reason_required", 300);
        VoidedByName = voidedBy?.Length > 60 ? voidedBy[..60] : voidedBy;
        VoidApprovedByName = approvedBy?.Length > 60 ? approvedBy[..60] : approvedBy;
        VoidCashMovementId = cashMovementId;
        UpdatedAt = now;
    }

    public void RegisterPrint(DateTimeOffset now)
    {
        // Every print, including reprints, increments the count, and no particular status is
        // required.
        PrintCount++;
        UpdatedAt = now;
    }
}
