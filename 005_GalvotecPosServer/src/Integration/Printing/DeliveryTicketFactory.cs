using Galvotec.Pos.Core.Delivery;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Printing.Templates;
using Galvotec.Pos.Server.Integration.Delivery;
using Galvotec.Pos.Server.Services;

namespace Galvotec.Pos.Server.Integration.Printing;

/// <summary>
/// Adisyon üretimi için (read-only). Hat 2: <see cref="FromPhoneOrder"/>
/// — telefon siparişinin yazdırılacak halini kurar. Hat 1: <see cref="FromChannel"/>
/// — kanal siparişinin yazdırılacak hali; kanalın vermediği alanlar boş kalır.
/// <para>`showNumber` operatörün "Numara göster" seçimidir. Varsayılan: telefon numarası
/// <see cref="PhoneTicketNumber"/> ile maskelenir.</para>
/// </summary>
public static class DeliveryTicketFactory
{
    /// <summary>
    /// Kanal adisyonunun telefon satırı: yalnızca teslimat siparişi sürüyorsa basılır;
    /// bitmiş siparişte veya teslimat dışı siparişte telefon basılmaz.
    /// </summary>
    public static string? ChannelTicketPhone(ChannelFulfillment fulfillment, bool isFinished, string? contactPhone)
    {
        // Both conditions must hold to print the phone; a null contact phone also yields no phone
        // line.
        if (fulfillment != ChannelFulfillment.RestaurantCourier || isFinished)
            return null;
        return contactPhone;
    }

    /// <summary>
    /// Telefon adisyonunun numara satırı: gizli adisyon (<paramref name="showNumber"/>=false)
    /// veya terminal (teslim/iptal) sipariş ise maske; aksi halde ham değer.
    /// </summary>
    public static string? PhoneTicketNumber(bool showNumber, OrderStatus status, string? customerPhone)
    {
        // Masking wins over the operator choice once the order is delivered or cancelled, so a
        // finished slip never shows the raw number.
        var masked = !showNumber
            || status is OrderStatus.Closed or OrderStatus.Cancelled;
        return masked ? Mapping.MaskPhone(customerPhone) : customerPhone;
    }

    /// <summary>Hat 2 (Telefon): <see cref="Order"/> → <see cref="DeliveryTicketModel"/>.
    /// Müşteri adı ve adres için yedek metin kullanılır; Note = kaydedilmiş not.</summary>
    public static DeliveryTicketModel FromPhoneOrder(Order order, string? customerPhone,
        bool showNumber = false)
    {
        // Phone slips carry no estimated delivery or courier, so those fields stay unset.
        var model = new DeliveryTicketModel
        {
            Channel = aua.ezu.OB(),
            ChannelKey = aua.ezu.OB(),
            ChannelOrderNo = $"{aua.ezu.Ob()}{order.OrderNo}",
            OrderNo = order.OrderNo.ToString(),
            CreatedAt = order.OpenedAt.ToLocalTime(),
            CustomerName = order.CustomerName ?? aua.ezu.OC(),
            // Telefon numarası maskelenir; `showNumber` operatör opt-in'i
            // (bkz. PhoneTicketNumber).
            Phone = PhoneTicketNumber(showNumber, order.Status, customerPhone),
            Address = order.DeliveryAddress ?? aua.ezu.fV(),
            Lines = BillLinesOf(order)
        };
        // A single discount line is added only for a positive amount; zero or negative discounts
        // leave the list empty rather than printing a zero line.
        model.Discounts = order.DiscountAmount > 0
            ? (IReadOnlyList<AmountLine>)new[] { new AmountLine(aua.ezu.ls(), order.DiscountAmount) }
            : Array.Empty<AmountLine>();
        model.Total = order.TotalAmount;
        // A zero total never counts as collected, so an empty or fully comped order prints Unpaid
        // even with no balance left.
        model.PaymentStatus = order.TotalAmount > 0 && order.Balance <= 0
            ? DeliveryPaymentStatus.Collected : DeliveryPaymentStatus.Unpaid;
        model.Note = order.Note;
        return model;
    }

    /// <summary>
    /// Hat 1 (canlı). GERÇEK <see cref="Order"/> satırlarıyla tek fiş modeli.
    /// Kanalın vermediği alanlar boş bırakılır.
    /// </summary>
    public static DeliveryTicketModel FromChannel(ChannelOrder co, Order order)
    {
        // Lines, address, discount and note come from the local order, while name, phone, times
        // and courier come from the channel order, so the slip matches what the kitchen rang up.
        var model = new DeliveryTicketModel
        {
            Channel = DeliveryOrderService.ChannelName(co.Channel),
            ChannelKey = co.Channel.ToString(), // ayar anahtarı
            ChannelOrderNo = co.DisplayCode ?? co.ChannelOrderId,
            OrderNo = order.OrderNo.ToString(),
            CreatedAt = co.PlacedAt.ToLocalTime(),
            EstimatedDelivery = co.EstimatedDeliveryAt?.ToLocalTime(),
            CustomerName = co.CustomerName,
            // teslimat dışı veya bitmiş siparişte adisyonda telefon BASILMAZ
            Phone = ChannelTicketPhone(co.Fulfillment, co.IsTerminal, co.ContactPhone),
            Address = order.DeliveryAddress
                ?? (co.Fulfillment == ChannelFulfillment.CustomerPickup ? aua.ezu.OA() : aua.ezu.nz()),
            Lines = BillLinesOf(order)
        };
        model.Discounts = order.DiscountAmount > 0
            ? (IReadOnlyList<AmountLine>)new[] { new AmountLine(aua.ezu.Oa(), order.DiscountAmount) }
            : Array.Empty<AmountLine>();
        model.Total = order.TotalAmount;
        // Only the three named payment kinds map to a definite state; any other or newly added
        // kind prints as Pending.
        model.PaymentStatus = co.PaymentKind switch
        {
            ChannelPaymentKind.OnlinePaid => DeliveryPaymentStatus.Paid,
            ChannelPaymentKind.CashOnDelivery => DeliveryPaymentStatus.OnDelivery,
            ChannelPaymentKind.MealVoucherOnDelivery => DeliveryPaymentStatus.Voucher,
            _ => DeliveryPaymentStatus.Pending
        };
        model.Note = order.Note;
        model.CourierName = co.CourierName;
        return model;
    }

    // Aktif satırlar satır numarası sırasıyla; porsiyon adı varsa ürün adına eklenir.
    private static List<BillLine> BillLinesOf(Order order) =>
        order.ActiveLines.OrderBy(l => l.LineNo).Select(l => new BillLine
        {
            Name = string.IsNullOrEmpty(l.PortionName)
                ? l.ProductName
                : string.Concat(l.ProductName, aua.ezu.db(), l.PortionName),
            Quantity = l.Quantity,
            UnitPrice = l.UnitPrice + l.ModifiersTotal, // birim brütü (modifier dahil)
            Total = l.TotalAmount,
            Modifiers = l.Modifiers.Select(m => m.Name).ToList()
        }).ToList();
}
