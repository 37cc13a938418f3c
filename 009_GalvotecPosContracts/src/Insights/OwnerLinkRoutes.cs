/*
 * Holds the owner-link API paths as constants; Link builds one link's path from its id, matching
 * LinkTemplate.
 */
namespace Galvotec.Pos.Contracts.Insights;

/// <summary>Routes of the owner-link surface.</summary>
public static class OwnerLinkRoutes
{
    public const string Prefix = "/api/v1/owner-link";
    public const string Status = "/api/v1/owner-link/status";
    public const string Code = "/api/v1/owner-link/code";
    public const string Links = "/api/v1/owner-link/links";
    public const string LinkTemplate = "/api/v1/owner-link/links/{linkId:guid}";
    public const string ResendRejected = "/api/v1/owner-link/day-closes/resend";

    /// <summary>
    /// The D format writes the id as hyphenated 8-4-4-4-12 hex digits, which the guid route
    /// constraint accepts.
    /// </summary>
    public static string Link(Guid linkId) => $"{Links}/{linkId:D}";
}
