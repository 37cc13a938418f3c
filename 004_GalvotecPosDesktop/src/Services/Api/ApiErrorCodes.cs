namespace Galvotec.Pos.Desktop.Services.Api;

/// <summary>The server's problem codes that the till treats specially.</summary>
public static class ApiErrorCodes
{
    public const string ValidationError = "validation_failed";
    public const string PermissionDenied = "permission_denied";
    public const string ApprovalRequired = "approval_required";
    public const string ApprovalInvalid = "approval_invalid";
    public const string InvalidPin = "pin_incorrect";
    public const string UserLocked = "user_locked";
    public const string TooManyAttempts = "too_many_attempts";
    public const string Concurrency = "concurrency_conflict";
    public const string IdempotencyConflict = "idempotency_conflict";
    public const string DeviceInvalid = "device_invalid";
    public const string NetworkNotAllowed = "network_not_allowed";
    public const string CashSessionRequired = "cash_session_required";
    public const string LicenseLocked = "license_locked";
    public const string LicenseRestricted = "license_restricted";
    public const string LicenseModuleMissing = "license_module_disabled";
    public const string LicenseQuotaExceeded = "license_device_quota";
    public const string Maintenance = "maintenance_mode";
    public const string RemoteBlocked = "setup_remote_blocked";
    public const string AlreadyProvisioned = "setup_already_done";
    public const string InvalidInput = ValidationError;
}
