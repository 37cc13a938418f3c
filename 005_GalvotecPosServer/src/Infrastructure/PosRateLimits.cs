namespace Galvotec.Pos.Server.Infrastructure;

/// <summary>Rate-limit policies endpoints opt into; Program.cs registers them by these names.</summary>
public static class PosRateLimits
{
    /// <summary>The strict per-IP policy of the sign-in endpoints.</summary>
    public const string Auth = "auth";
    /// <summary>Mutations of remote support share the strict policy.</summary>
    public const string HealthMutation = Auth;
}
