using Galvotec.Pos.Contracts;

namespace Galvotec.Pos.Desktop.Services;

/// <summary>
/// Sipariş tamamlandıktan sonra gidilecek ekranı, siparişin türü ve hızlı satış bayrağından çözer.
/// </summary>
public static class AfterOrderNavigation
{
    /// <summary>
    /// Cihaz siparişi yetkisi olan kullanıcı hızlı satıştan sonra yeni bir hızlı satış siparişine,
    /// diğer durumlarda salon ekranına yönlendirilir.
    /// </summary>
    public static Task ToAfterOrderAsync(
        this INavigator navigator, ISessionContext session, OrderType? type, bool quickSale) =>
        Resolve(session, type, quickSale) is { } context
            ? navigator.ToOrderAsync(context)
            : navigator.ToFloorAsync();

    /// <summary>
    /// Resolves the permission here so the three-value overload can be exercised without a session.
    /// </summary>
    internal static OrderContext? Resolve(ISessionContext session, OrderType? type, bool quickSale) =>
        Resolve(type, quickSale, session.Has(Permission.OrderCreate));

    /// <summary>
    /// Quick-sale navigation needs the device-order permission; a quick-sale order type alone is
    /// enough even when the flag is false, and the new context carries the original flag through.
    /// </summary>
    internal static OrderContext? Resolve(OrderType? type, bool quickSale, bool mayStampDevice) =>
        mayStampDevice && (quickSale || type == OrderType.QuickSale)
            ? new OrderContext { Type = OrderType.QuickSale, QuickSale = quickSale }
            : null;
}
