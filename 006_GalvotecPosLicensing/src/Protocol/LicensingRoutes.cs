/*
 * Relative paths, all under /api/licensing, for activation, refresh, deactivation and status. The
 * claim flow has a separate start path and verify path.
 */
namespace Galvotec.Pos.Licensing.Protocol;

public static class LicensingRoutes
{
    public const string Activate = "/api/licensing/activate";
    public const string Refresh = "/api/licensing/refresh";
    public const string Deactivate = "/api/licensing/deactivate";
    public const string Status = "/api/licensing/status";

    public const string ClaimStart = "/api/licensing/claim/start";
    public const string ClaimVerify = "/api/licensing/claim/verify";
}
