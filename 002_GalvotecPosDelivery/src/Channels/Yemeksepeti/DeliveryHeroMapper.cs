using System.Text.Json;

using Galvotec.Pos.Delivery.Model;

namespace Galvotec.Pos.Delivery.Channels.Yemeksepeti;

/// <summary>
/// Yemeksepeti (Delivery Hero Middleware) dispatch gövdesini <see cref="DeliveryOrder"/> modeline,
/// durum bildirimini <see cref="DeliveryOrderStatus"/> değerine çevirir.
/// </summary>
public static class DeliveryHeroMapper
{
    /// <summary>
    /// DH durum adı (büyük/küçük harf ve "ORDER_" öneki fark etmez) → POS durumu; tanınmayan ya da boş
    /// değer için null.
    /// </summary>
    public static DeliveryOrderStatus? MapIncomingStatus(string? status)
    {
        var s = (status ?? string.Empty).Trim().ToUpperInvariant();
        if (s.StartsWith("ORDER_", StringComparison.Ordinal)) s = s["ORDER_".Length..];
        return s switch
        {
            "ACCEPTED" => DeliveryOrderStatus.Accepted,
            "PICKED_UP" => DeliveryOrderStatus.HandedToCourier,
            "DELIVERED" => DeliveryOrderStatus.Delivered,
            "CANCELLED" or "CANCELED" => DeliveryOrderStatus.Cancelled,
            _ => null,
        };
    }

    /// <summary>
    /// Dispatch gövdesi → sipariş. Mağaza kimliği gövdeden değil rotadaki <paramref name="remoteId"/>'den gelir.
    /// </summary>
    public static DeliveryOrder MapDispatch(JsonElement o, string remoteId, DateTimeOffset receivedAt)
    {
        var code = JsonX.Str(o, "order_code") ?? throw new FormatException("DH siparişinde 'order_code' yok.");
        // "pickup" means the customer collects; otherwise a rider pickup time means the platform's
        // rider delivers, and its absence means the restaurant delivers.
        var fulfillment = string.Equals(JsonX.Str(o, "delivery_type"), "pickup", StringComparison.OrdinalIgnoreCase)
            ? FulfillmentType.CustomerPickup
            : JsonX.Str(o, "delivery_address", "rider_pickup_time") is null
                ? FulfillmentType.RestaurantCourier
                : FulfillmentType.ChannelCourier;

        var order = new DeliveryOrder
        {
            Channel = DeliveryChannelKind.Yemeksepeti,
            ChannelOrderId = code,
            DisplayCode = JsonX.Str(o, "order_id"),
            ChannelStoreId = remoteId,
            PlacedAt = JsonX.Date(o, "placed_at") ?? receivedAt,
            ReceivedAt = receivedAt,
            AcceptBy = JsonX.Date(o, "accept_until"),
            EstimatedDeliveryAt = JsonX.Date(o, "delivery_address", "expected_delivery_time"),
            Note = JsonX.Str(o, "notes", "customer_comment"),
            IsTest = JsonX.Bool(o, "is_test"),
            IsScheduled = JsonX.Bool(o, "is_scheduled"),
            Fulfillment = fulfillment,
            Status = DeliveryOrderStatus.Received,
        };

        // The full phone number is kept only when the restaurant's own courier delivers.
        var phone = JsonX.Str(o, "customer", "phone");
        order.Customer = new DeliveryCustomer
        {
            Name = PiiMasking.MaskName(JsonX.Str(o, "customer", "name") ?? string.Empty),
            PhoneMasked = PiiMasking.MaskPhone(phone),
            ContactPhone = fulfillment == FulfillmentType.RestaurantCourier ? phone : null,
        };

        if (JsonX.Path(o, "delivery_address", "address") is { ValueKind: JsonValueKind.Object } a)
        {
            order.Address = new DeliveryAddress
            {
                Line1 = JsonX.Str(a, "street") ?? string.Empty,
                City = JsonX.Str(a, "city"),
                PostalCode = JsonX.Str(a, "zip"),
                Directions = JsonX.Str(a, "comments"),
            };
            var lat = JsonX.Dbl(a, "latitude");
            var lon = JsonX.Dbl(a, "longitude");
            if (lat.HasValue && lon.HasValue)
                order.Address.Location = new GeoLocation(lat.Value, lon.Value);
        }

        foreach (var p in JsonX.Arr(o, "orderItems"))
        {
            // DH sends the quantity as text; a missing or non-positive value becomes 1.
            var quantity = JsonX.Dec(p, "quantity");
            if (quantity <= 0) quantity = 1m;
            var unit = JsonX.Dec(p, "unit_price_in_currency");
            var line = new DeliveryOrderLine
            {
                ChannelProductId = JsonX.Str(p, "item_code") ?? JsonX.Str(p, "id") ?? string.Empty,
                Name = JsonX.Str(p, "name") ?? "Ürün",
                Quantity = quantity,
                UnitPrice = unit,
                LineTotal = JsonX.DecOrNull(p, "total_price_in_currency") ?? MoneyMath.Round(unit * quantity),
                Note = JsonX.Str(p, "comments"),
            };
            foreach (var op in JsonX.Arr(p, "options"))
            {
                var q = JsonX.Dec(op, "quantity");
                line.Options.Add(new DeliveryOrderOption
                {
                    ChannelOptionId = JsonX.Str(op, "item_code") ?? JsonX.Str(op, "id") ?? string.Empty,
                    Name = JsonX.Str(op, "name") ?? "Seçenek",
                    Quantity = q > 0 ? q : 1m,
                    Price = JsonX.Dec(op, "total_price_in_currency"),
                    ChannelType = JsonX.Str(op, "item_type"),
                });
            }
            order.Lines.Add(line);
        }

        // The amount to pay is the order total; amount_in_currency is the fallback.
        var total = JsonX.DecOrNull(o, "total_price", "amount_to_be_paid_in_currency") ?? JsonX.Dec(o, "total_price", "amount_in_currency");
        order.Totals = new DeliveryTotals
        {
            Subtotal = MoneyMath.SumLines(order.Lines),
            DeliveryFee = MoneyMath.Round(JsonX.Arr(o, "total_price", "charges")
                .Where(c => (JsonX.Str(c, "title") ?? string.Empty).Contains("delivery", StringComparison.OrdinalIgnoreCase))
                .Sum(c => JsonX.Dec(c, "amount"))),
            Discount = JsonX.Dec(o, "total_price", "discount_in_currency"),
            Total = total,
        };

        order.Payment = MapPayment(o);
        // Online ödemede kapıda toplanan tutar SIFIR.
        order.Totals.CollectOnDelivery = order.Payment.Kind == PaymentKind.OnlinePaid
            ? 0m
            : JsonX.DecOrNull(o, "total_price", "amount_to_be_collected_in_currency") ?? total;
        return order;
    }

    /// <summary>
    /// "paid" durumu çevrimiçi ödemedir; aksi halde yöntem metni <see cref="DeliveryHeroPaymentMap"/> ile çözülür.
    /// Çözülemeyen yöntem kapıda nakit sayılır ve <see cref="DeliveryPayment.Unrecognized"/> işaretlenir.
    /// </summary>
    private static DeliveryPayment MapPayment(JsonElement o)
    {
        var method = JsonX.Str(o, "transmission", "payment_method");
        var paid = string.Equals(JsonX.Str(o, "transmission", "payment_status"), "paid", StringComparison.OrdinalIgnoreCase);
        var kind = paid ? PaymentKind.OnlinePaid : DeliveryHeroPaymentMap.Resolve(method);
        return new DeliveryPayment
        {
            Kind = kind ?? PaymentKind.CashOnDelivery,
            Unrecognized = kind is null,
            ChannelMethodCode = method,
            Description = method,
        };
    }
}
