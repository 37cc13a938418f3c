/*
 * Exposes one string constant, Auth, so every caller shares one spelling.
 */
namespace Galvotec.Pos.Server.Endpoints;

public static class RateLimits
{
    public const string Auth = "auth";
}
