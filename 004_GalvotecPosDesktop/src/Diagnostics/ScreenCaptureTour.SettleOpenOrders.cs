/*
 * Requests one page of up to 100 open orders, then loads each order in full and settles it: an
 * order with no balance is closed, otherwise a cash payment for the whole balance is added.
 */
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.Diagnostics;

public sealed partial class ScreenCaptureTour
{
    /// <summary>
    /// Acik siparisleri temizler: bakiyesi kalmayan siparis kapatilir,
    /// bakiyesi olan siparise kalan tutar kadar odeme eklenir.
    /// </summary>
    private static async Task SettleOpenOrdersAsync(IPosApi api)
    {
        var openOrders = await api.GetOrdersAsync(new OrderQuery { OpenOnly = true, PageSize = 100 });
        foreach (var summary in openOrders.Items)
        {
            var order = await api.GetOrderAsync(summary.Id);
            // A zero or negative balance, such as an overpaid order, goes to closing.
            if (order.Balance <= 0m)
            {
                await api.CloseOrderAsync(order.Id);
            }
            else
            {
                // A balance of 12.50 adds one cash payment of 12.50; this path does not close the
                // order.
                await api.AddPaymentAsync(
                    order.Id,
                    new AddPaymentRequest { Type = PaymentType.Cash, Amount = order.Balance },
                    null,
                    null);
            }
        }
    }
}
