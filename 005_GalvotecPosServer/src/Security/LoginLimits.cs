namespace Galvotec.Pos.Server.Security;

/// <summary>Throttle buckets for device credential checks.</summary>
public static class LoginLimits
{
    /// <summary>
    /// Per-IP bucket of failed device credential checks; the same bucket the device sign-in in
    /// AuthService counts against, so failures from one address add up wherever they happen.
    /// </summary>
    public const string IpBucketPrefix = "device-auth:";
}
