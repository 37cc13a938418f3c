using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Loyalty;

/// <summary>
/// Bir siparişin sadakat bulutu işleminin (tahsilat/kazanım) yerel kaydı; bulut çağrısından önce
/// yazılır, sonucu sonradan işlenir.
/// </summary>
public sealed class LoyaltyTransaction : Entity
{
    private LoyaltyTransaction() // EF
    {
        IdempotencyKey = string.Empty;
    }

    public LoyaltyTransaction(Guid orderId, LoyaltyTransactionKind kind, decimal amount, string idempotencyKey,
        Guid requestedByUserId, DateTimeOffset now, Guid? deviceId = null)
    {
        OrderId = orderId;
        Kind = kind;
        Amount = amount;
        IdempotencyKey = idempotencyKey;
        RequestedByUserId = requestedByUserId;
        RequestedByDeviceId = deviceId;
        // A new row waits for the cloud's answer.
        Status = LoyaltyTransactionStatus.Pending;
        CreatedAt = now;
        UpdatedAt = now;
    }

    public Guid OrderId { get; private set; }
    public LoyaltyTransactionKind Kind { get; private set; }
    public LoyaltyTransactionStatus Status { get; private set; }
    public decimal Amount { get; private set; }
    public string IdempotencyKey { get; private set; }
    public Guid? CloudTransactionId { get; private set; }
    public string? MemberDisplayName { get; private set; }
    public decimal PointsEarned { get; private set; }
    public int StampsEarned { get; private set; }
    public DateTimeOffset? ApprovalExpiresAt { get; private set; }
    public Guid? PaymentId { get; private set; }
    public string? ErrorCode { get; private set; }
    public Guid RequestedByUserId { get; private set; }
    public Guid? RequestedByDeviceId { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
    public DateTimeOffset UpdatedAt { get; private set; }

    /// <summary>Sonucu henüz bilinmeyen işlem: aynı anahtarla yeniden gönderilir.</summary>
    public bool IsPending => Status is LoyaltyTransactionStatus.Pending or LoyaltyTransactionStatus.Unknown;

    public void ApplyCloudResult(Guid cloudTransactionId, LoyaltyTransactionStatus status, string? memberDisplayName,
        decimal pointsEarned, int stampsEarned, DateTimeOffset? approvalExpiresAt, string? errorCode, DateTimeOffset now)
    {
        CloudTransactionId = cloudTransactionId;
        Status = status;
        MemberDisplayName = memberDisplayName;
        PointsEarned = pointsEarned;
        StampsEarned = stampsEarned;
        ApprovalExpiresAt = approvalExpiresAt;
        ErrorCode = errorCode;
        UpdatedAt = now;
    }

    public void Fail(string errorCode, DateTimeOffset now)
    {
        Status = LoyaltyTransactionStatus.Failed;
        ErrorCode = errorCode;
        UpdatedAt = now;
    }

    /// <summary>The cloud could not void a paid transaction: its refund is pending again.</summary>
    public void MarkRefundPending(DateTimeOffset now)
    {
        Status = LoyaltyTransactionStatus.Pending;
        UpdatedAt = now;
    }

    public void LinkPayment(Guid paymentId, DateTimeOffset now)
    {
        PaymentId = paymentId;
        UpdatedAt = now;
    }
}
