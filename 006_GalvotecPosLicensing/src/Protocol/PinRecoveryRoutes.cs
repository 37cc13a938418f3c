/*
 * Endpoints and limits for admin PIN recovery, plus the recovery state names. Lifetimes are given
 * in seconds: 15 * 60 = 900 for a request and 10 * 60 = 600 for a grant.
 */
namespace Galvotec.Pos.Licensing.Protocol;

public static class PinRecoveryRoutes
{
    public const string Start = "/api/recovery/admin-pin/start";
    public const string Verify = "/api/recovery/admin-pin/verify";
    public const string Status = "/api/recovery/admin-pin/status";

    public const int CodeLength = 6;
    public const int RequestLifetimeSeconds = 15 * 60;
    /// <summary>
    /// Verify attempts and daily starts are both capped at 5.
    /// </summary>
    public const int MaxVerifyAttempts = 5;
    public const int MaxStartsPerDay = 5;
    public const int GrantLifetimeSeconds = 10 * 60;
}

public static class PinRecoveryStates
{
    public const string Pending = "pending";
    public const string Approved = "approved";
    public const string Expired = "expired";
    public const string Rejected = "rejected";
    public const string Used = "used";
}
