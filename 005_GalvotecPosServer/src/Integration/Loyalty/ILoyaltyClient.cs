/*
 * Contract for the cloud loyalty service. It reports whether it is configured, when it last made
 * contact, and whether it answers a ping. It also looks up members by QR token, charges or earns
 * against a receipt, reads and voids charges, redeems reward codes, and runs counter top-ups with
 * their voids and a daily summary. Every data call returns a LoyaltyCallResult wrapper rather than
 * the bare value.
 */
using Galvotec.Pos.Data;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Services;
using Microsoft.Extensions.Primitives;

namespace Galvotec.Pos.Server.Integration.Loyalty;

public interface ILoyaltyClient
{
    bool IsConfigured { get; }
    DateTimeOffset? LastContactAt { get; }

    Task<bool> PingAsync(CancellationToken ct);

    Task<LoyaltyCallResult<CloudMember>> GetMemberAsync(string qrToken, CancellationToken ct);
    /// <summary>
    /// Charge and earn carry an idempotency key next to the receipt number, so a retried call can
    /// present the same key.
    /// </summary>
    Task<LoyaltyCallResult<CloudChargeResult>> ChargeAsync(string qrToken, decimal amount, string receiptNo, string idempotencyKey, CancellationToken ct);
    Task<LoyaltyCallResult<CloudChargeResult>> EarnAsync(string qrToken, decimal amount, string receiptNo, string idempotencyKey, CancellationToken ct);
    Task<LoyaltyCallResult<CloudChargeResult>> GetChargeAsync(Guid id, CancellationToken ct);
    /// <summary>
    /// A void requires a reason, the authorizing person and a manager PIN.
    /// </summary>
    Task<LoyaltyCallResult<CloudChargeResult>> VoidAsync(Guid id, string reason, string authorizedBy, string managerPin, CancellationToken ct);
    Task<LoyaltyCallResult<CloudReward>> RedeemRewardAsync(string code, CancellationToken ct);

    Task<LoyaltyCallResult<CloudCounterTopUpSettings>> GetCounterTopUpSettingsAsync(CancellationToken ct);
    /// <summary>
    /// A top-up records the payment method, cashier, payment reference and approver, along with a
    /// manager PIN and an idempotency key.
    /// </summary>
    Task<LoyaltyCallResult<CloudCounterTopUp>> CounterTopUpAsync(string qrToken, decimal amount, string method, string receiptNo, string cashierRef, string cashierName, string paymentRef, string approvedBy, string managerPin, string idempotencyKey, CancellationToken ct);
    Task<LoyaltyCallResult<CloudCounterTopUp>> VoidCounterTopUpAsync(Guid id, string reason, string cashierRef, string cashierName, string authorizedBy, string managerPin, string idempotencyKey, CancellationToken ct);
    Task<LoyaltyCallResult<CloudCounterTopUpDaySummary>> GetCounterTopUpSummaryAsync(DateOnly date, CancellationToken ct);
}
