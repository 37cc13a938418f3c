/*
 * Holds the purchasing endpoint paths as constants built on Base; the template paths carry {0},
 * filled with an id by string formatting.
 */
namespace Galvotec.Pos.Contracts.Purchasing;

/// <summary>Endpoint paths. Base = "/api/v1/purchasing" (all JWT-authorized).</summary>
public static class PurchasingRoutes
{
    /// <summary>
    /// Every path below concatenates onto Base, so changing it moves them all.
    /// </summary>
    public const string Base = "/api/v1/purchasing";
    public const string ItemInsightTemplate = Base + "/items/{0}/insight"; // item id
    public const string Suggestions = Base + "/suggestions"; // GET ?supplierId&planningDays
    public const string SuggestionsToDraft = Base + "/suggestions/to-draft";
    public const string Drafts = Base + "/drafts";
    public const string DraftTemplate = Base + "/drafts/{0}"; // draft id
    /// <summary>
    /// For example, string.Format(DraftPostTemplate, 7) gives "/api/v1/purchasing/drafts/7/post".
    /// </summary>
    public const string DraftPostTemplate = Base + "/drafts/{0}/post";
    public const string DraftCancelTemplate = Base + "/drafts/{0}/cancel";
    public const string DraftSendTemplate = Base + "/drafts/{0}/send";
    public const string DraftReceiveTemplate = Base + "/drafts/{0}/receive";
    public const string DraftRevertTemplate = Base + "/drafts/{0}/revert";
    public const string Settings = Base + "/settings";
}
