/*
 * Paths for starting and verifying email recovery and for sending a kit. MaxKitsPerDay caps kits
 * at 3.
 */
namespace Galvotec.Pos.Licensing.Protocol;

public static class RecoveryKitRoutes
{
    public const string EmailStart = "/api/store/recovery/email/start";
    public const string EmailVerify = "/api/store/recovery/email/verify";
    public const string KitSend = "/api/store/recovery/kit";

    public const int MaxKitsPerDay = 3;
}
