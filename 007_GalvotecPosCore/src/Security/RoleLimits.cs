namespace Galvotec.Pos.Core.Security;

// Rol seviyesi yetki limitleri — null = sınırsız.
public sealed record RoleLimits(decimal? MaxDiscountPercent, decimal? DailyCompLimit)
{
    /// <summary>
    /// Null in both fields means there is no discount cap and no daily comp cap.
    /// </summary>
    public static RoleLimits Unlimited { get; } = new(null, null);
}
