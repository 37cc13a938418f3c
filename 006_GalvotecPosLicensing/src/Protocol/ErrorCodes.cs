/*
 * Snake_case error code strings for the licensing protocol. They cover request validation, license
 * and tenant state, device limits, signature and timing checks, rate limits, and transport
 * failures. ValidationFailed has the same value as TrialErrorCodes.ValidationFailed, so the code
 * alone doesn't show which flow produced it.
 */
namespace Galvotec.Pos.Licensing.Protocol;

public static class ErrorCodes
{
    public const string ValidationFailed = "validation_failed";
    public const string InvalidKeyFormat = "invalid_key_format";
    public const string KeyNotFound = "key_not_found";

    public const string LicenseSuspended = "license_suspended";
    public const string LicenseRevoked = "license_revoked";
    public const string LicenseExpired = "license_expired";
    public const string TenantInactive = "tenant_inactive";

    public const string DeviceQuotaExceeded = "device_quota_exceeded";
    public const string DeviceNotFound = "device_not_found";
    public const string DeviceDeactivated = "device_deactivated";

    /// <summary>
    /// Same string as MessageKeys.HardwareMismatch.
    /// </summary>
    public const string HardwareMismatch = "hardware_mismatch";
    public const string InsufficientFingerprint = "insufficient_fingerprint";
    public const string InvalidSignature = "invalid_signature";
    public const string ReplayDetected = "replay_detected";
    public const string ClockSkew = "clock_skew";
    public const string DeactivationLimit = "deactivation_limit";
    /// <summary>
    /// This value is "rate_limited", while TrialErrorCodes.RateLimited uses "trial_rate_limited".
    /// </summary>
    public const string RateLimited = "rate_limited";

    /// <summary>
    /// This value has no err_ prefix, unlike MessageKeys.ErrNetwork, so the two strings never
    /// compare equal.
    /// </summary>
    public const string Network = "network";
    public const string ServerError = "server_error";
    /// <summary>No client is configured for the call.</summary>
    public const string NotConfigured = "not_configured";
}
