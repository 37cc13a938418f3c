namespace Galvotec.Pos.Desktop.Services.Api;

/// <summary>Routes of the purchasing assistant ({0} = draft or stock item id).</summary>
public static class PurchaseRoutes
{
    public const string Base = "/api/v1/purchasing";
    public const string Suggestions = Base + "/suggestions";
    public const string Insight = Base + "/items/{0}/insight";
    public const string Drafts = Base + "/drafts";
    public const string DraftById = Drafts + "/{0}";
    public const string DraftCancel = DraftById + "/cancel";
    public const string DraftPost = DraftById + "/post";
    public const string DraftReceive = DraftById + "/receive";
    public const string DraftRevert = DraftById + "/revert";
    public const string DraftSend = DraftById + "/send";
    public const string Settings = Base + "/settings";
    public const string QSupplierId = "supplierId";
    public const string QWarehouseId = "warehouseId";
    public const string QHorizonDays = "horizonDays";
    public const string QDays = "days";
    public const string QIncludeAll = "includeAll";
    public const string QStatus = "status";
}
