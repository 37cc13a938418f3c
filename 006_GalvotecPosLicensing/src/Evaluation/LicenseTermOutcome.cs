namespace Galvotec.Pos.Licensing.Evaluation;

/// <summary>
/// Term outcome of a license, resolved from system time and the signed
/// PaidThroughUntil / GraceDays.
/// </summary>
public enum LicenseTermOutcome
{
    /// <summary>
    /// A subscription stays Active up to PaidThroughUntil; grace is reported separately as
    /// SubscriptionGrace.
    /// </summary>
    Active,                  // Perpetual, or a Subscription still paid/within grace.
    TrialActive,             // Free plan, trial window still open.
    TrialExpired,            // Free plan, trial window elapsed.
    SubscriptionGrace,       // Subscription past PaidThroughUntil, still inside GraceDays.
    SubscriptionExpired,     // Subscription past PaidThroughUntil AND past GraceDays.
}
