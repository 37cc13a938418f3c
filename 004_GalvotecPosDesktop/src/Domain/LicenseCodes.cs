namespace Galvotec.Pos.Desktop.Domain;

/// <summary>Problem codes of licence activation and checks.</summary>
public static class LicenseCodes
{
    public const string Invalid = "license_invalid";
    public const string AlreadyActivated = "license_already_activated";
    public const string NotActivated = "license_not_activated";
    public const string ExpiredDate = "license_expired";
    public const string BoundServerMismatch = "license_bound_server_mismatch";
    public const string AdminRevoked = "license_admin_revoked";
    public const string OfflineLeaseExpired = "license_offline_lease_expired";
}
