namespace Galvotec.Pos.Server.Integration.Loyalty;

/// <summary>
/// The loyalty cloud's error codes (its wire values) and the POS's own markers for counter
/// top-ups: entity name, receipt number prefix and the local failure codes.
/// </summary>
public static class LoyaltyApiCodes
{
    public const string Unauthorized = "unauthorized";
    public const string NetworkError = "network_error";
    public const string ConnectionError = "connection_error";
    public const string Abandoned = "abandoned";

    public const string TopUpDisabled = "top_up_disabled";
    public const string CounterTopUpDisabled = "counter_top_up_disabled";
    public const string ManagerApprovalRequired = "manager_approval_required";
    public const string TopUpLimitExceeded = "top_up_limit_exceeded";
    public const string TopUpNotAllowedNow = "top_up_not_allowed_now";
    public const string MemberLimitExceeded = "member_limit_exceeded";
    public const string VoidWindowExpired = "void_window_expired";
    public const string TopUpAlreadyVoided = "top_up_already_voided";
    public const string BusinessDayMismatch = "business_day_mismatch";
    public const string TopUpNotVoidable = "top_up_not_voidable";
    public const string TopUpStateConflict = "top_up_state_conflict";
    public const string AmountBelowMinimum = "amount_below_minimum";
    public const string AmountAboveMaximum = "amount_above_maximum";
    public const string CardPaymentNotAllowed = "card_payment_not_allowed";
    public const string MemberNotEligible = "member_not_eligible";
    public const string ProgramNotEligible = "program_not_eligible";
    public const string TopUpDailyLimitReached = "top_up_daily_limit_reached";
    public const string TopUpMonthlyLimitReached = "top_up_monthly_limit_reached";
    public const string InvalidQrToken = "invalid_qr_token";
    public const string QrTokenExpired = "qr_token_expired";
    public const string MemberBlocked = "member_blocked";

    /// <summary>The entity name of counter top-ups in audit rows and idempotency keys.</summary>
    public const string EntCounterTopUp = "counter_top_up";

    /// <summary>Prefix of a top-up's receipt number in the cash movement note.</summary>
    public const string ReceiptNoPrefix = "YK-";
}
