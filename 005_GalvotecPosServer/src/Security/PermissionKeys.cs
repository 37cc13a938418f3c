namespace Galvotec.Pos.Server.Security;

/// <summary>
/// Operation names the services hand to <see cref="OpContextFactory"/> (written to the audit trail
/// as the request's operation); the permission itself is checked on the context.
/// </summary>
public static class PermissionKeys
{
    public const string PromotionsManage = "promotions.manage";
    public const string PromotionsApply = "promotions.apply";
    public const string PromotionsStaffDiscount = "promotions.staff-discount";
    public const string PromotionsManualLoyaltyCard = "promotions.loyalty-card";
    public const string PromotionsSuppress = "promotions.suppress";
    public const string PromotionsRestore = "promotions.restore";
    public const string ShiftAccess = "cash.shift";
    public const string CashPayment = "cash.payment";
    public const string TellerOpsReverse = "cash.reverse";
    public const string SettingsWrite = "settings.write";
}
