namespace Galvotec.Pos.Licensing.Protocol;

/// <summary>
/// Error codes specific to the free-trial admission flow.
/// Separate from Protocol.ErrorCodes, which covers the paid-license flow.
/// </summary>
public static class TrialErrorCodes
{
    public const string OtpInvalid = "otp_invalid";
    public const string OtpExpired = "otp_expired";
    public const string AlreadyUsed = "trial_already_used";
    /// <summary>
    /// Same value as ErrorCodes.ValidationFailed; context decides which flow it came from.
    /// </summary>
    public const string ValidationFailed = "validation_failed";
    public const string SmsFailed = "sms_failed";
    public const string OtpLocked = "otp_locked";
    public const string RateLimited = "trial_rate_limited";
    public const string ResendWait = "otp_resend_wait";
    public const string InProgress = "trial_in_progress";
}
