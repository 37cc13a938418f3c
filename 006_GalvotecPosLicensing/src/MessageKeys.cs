/*
 * Fixed string keys for licensing outcomes, renewal and close-out hints, store and claim notices,
 * transport errors and module locks. Many constants share names with LicenseState members. Each
 * value is matched as a plain string, so editing a value breaks any mapping keyed on the old text.
 */
namespace Galvotec.Pos.Licensing;

/// <summary>
/// String keys the UI maps to display strings. The engine never produces prose.
/// </summary>
public static class MessageKeys
{
    public const string Valid = "valid";
    public const string ValidOfflineWarn = "valid_offline_warn";
    public const string NotActivated = "not_activated";
    public const string Invalid = "invalid";
    public const string HardwareMismatch = "hardware_mismatch";
    public const string Expired = "expired";
    public const string LeaseExpired = "lease_expired";
    public const string ClockTampered = "clock_tampered";
    public const string Suspended = "suspended";
    public const string Revoked = "revoked";
    public const string UpdateNotEntitled = "update_not_entitled";
    public const string ChannelNotAllowed = "channel_not_allowed";
    /// <summary>
    /// The name and value differ here: UsbKeyMissing is "usb_missing", so search by value when
    /// tracing where it is used.
    /// </summary>
    public const string UsbKeyMissing = "usb_missing";
    public const string Rollback = "rollback";
    public const string RestrictedMode = "restricted_mode";
    /// <summary>
    /// LicenseState has no TrialActive member; this key matches LicenseTermOutcome.TrialActive.
    /// </summary>
    public const string TrialActive = "trial_active";
    public const string TrialExpired = "trial_expired";
    public const string SubscriptionGrace = "subscription_grace";

    public const string RenewalLapsed = "renewal_lapsed";
    public const string RenewalSoon = "renewal_soon";

    public const string CloseOutAvailable = "closeout_available";

    public const string StoreMismatch = "store_mismatch";
    public const string VirtualMachine = "virtual_machine";
    public const string GraceEnded = "grace_ended";
    public const string ClaimUnavailable = "claim_unavailable";

    /// <summary>
    /// Values in the err_ prefix group are kept apart from license outcome keys.
    /// </summary>
    public const string ErrNetwork = "err_network";
    public const string ErrRateLimited = "err_rate_limited";
    /// <summary>
    /// The value is "err_server_invalid", which is shorter than the constant name.
    /// </summary>
    public const string ErrServerResponseInvalid = "err_server_invalid";
    public const string ErrServerStatus = "err_server_status";

    public const string ModuleLocked = "module_locked";
}
