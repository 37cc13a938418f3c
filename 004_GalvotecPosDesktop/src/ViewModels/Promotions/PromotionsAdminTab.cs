/*
 * Tabs of the promotions admin screen: the promotion list, a report and settings.
 */
namespace Galvotec.Pos.Desktop.ViewModels.Promotions;

/// <summary>Promosyonlar yönetim sekmeleri.</summary>
public enum PromotionsAdminTab
{
    List,
    Report,
    Settings
}
