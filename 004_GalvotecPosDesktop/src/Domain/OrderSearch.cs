using Galvotec.Pos.Contracts.Orders;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>Açık adisyonlarda istemci tarafı arama: adisyon no, masa, müşteri, garson ya da kanal adı.</summary>
public static class OrderSearch
{
    public static IEnumerable<OrderSummaryDto> Filter(IEnumerable<OrderSummaryDto> orders, string? search)
    {
        var text = search?.Trim();
        if (string.IsNullOrEmpty(text)) return orders;
        return orders.Where(o =>
            o.OrderNo.ToString(Money.Turkish).Contains(text, StringComparison.Ordinal)
            || Contains(o.TableName, text) || Contains(o.CustomerName, text)
            || Contains(o.WaiterName, text) || Contains(o.ChannelName, text));
    }

    private static bool Contains(string? value, string text) =>
        value is not null && Money.Turkish.CompareInfo.IndexOf(value, text, System.Globalization.CompareOptions.IgnoreCase) >= 0;
}
