namespace Galvotec.Pos.Contracts.Insights;

/// <summary>Routes of the insights surface.</summary>
public static class InsightsRoutes
{
    /// <summary>
    /// Put between the cloud base address and a route with its leading slash trimmed, so the path
    /// called on the cloud is the route itself.
    /// </summary>
    public const string Base = "/";
    public const string Prefix = "/api/insights";
    public const string Snapshot = "/api/insights/snapshot";
    public const string DayClose = "/api/insights/day-close";
    public const string LinkCodes = "/api/insights/link-codes";
    public const string Links = "/api/insights/links";
    public const string LinkTemplate = "/api/insights/links/{linkId:guid}";

    /// <summary>
    /// Must stay in step with LinkTemplate, which the route constraint matches against.
    /// </summary>
    public static string Link(Guid linkId) => $"{Links}/{linkId:D}";
}
