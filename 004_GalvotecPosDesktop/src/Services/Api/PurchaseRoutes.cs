using Galvotec.Pos.Contracts.Purchasing;

namespace Galvotec.Pos.Desktop.Services.Api;

/// <summary>Routes of the purchasing assistant ({0} = draft or stock item id).</summary>
public static class PurchaseRoutes
{
    public const string Suggestions = PurchasingRoutes.Suggestions;
    public const string Insight = PurchasingRoutes.ItemInsightTemplate;
    public const string Drafts = PurchasingRoutes.Drafts;
    public const string DraftById = PurchasingRoutes.DraftTemplate;
    public const string DraftCancel = PurchasingRoutes.DraftCancelTemplate;
    public const string DraftPost = PurchasingRoutes.DraftPostTemplate;
    public const string DraftReceive = PurchasingRoutes.DraftReceiveTemplate;
    public const string DraftRevert = PurchasingRoutes.DraftRevertTemplate;
    public const string DraftSend = PurchasingRoutes.DraftSendTemplate;
    public const string Settings = PurchasingRoutes.Settings;
    public const string QSupplierId = "supplierId";
    public const string QWarehouseId = "warehouseId";
    public const string QHorizonDays = "horizonDays";
    public const string QDays = "days";
    public const string QIncludeAll = "includeAll";
    public const string QStatus = "status";
}
