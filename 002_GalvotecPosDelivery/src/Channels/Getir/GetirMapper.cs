/*
 * Converts a Getir order JSON element into a DeliveryOrder. MapOrder reads the header fields, then
 * the customer and address, then each product with its options from MapOptions, then the totals.
 * It calls MapPayment last, because the cash to collect depends on the payment kind. MapStatus is
 * separate and turns a raw Getir status code into the model status. MapOrder itself always starts
 * the order as Received and keeps the raw status and delivery type as invariant-culture strings in
 * ChannelData.
 */
using System.Text.Json;

using Galvotec.Pos.Delivery.Model;

namespace Galvotec.Pos.Delivery.Channels.Getir;

/// <summary>
/// Getir sipariş gövdesini <see cref="DeliveryOrder"/> modeline çevirir.
/// </summary>
public static class GetirMapper
{
    /// <summary>
    /// Raw Getir status codes, compared with the incoming 'status' field by MapStatus and MapOrder.
    /// </summary>
    public static class Status
    {
        public const int ScheduledAwaitingPreApproval = 325;
        public const int ScheduledPreApproved = 350;
        public const int AwaitingRestaurantApproval = 400;
        public const int Preparing = 500;
        public const int Prepared = 550;
        public const int HandedToCourier = 600;
        public const int CourierOnTheWay = 700;
        public const int CourierAtAddress = 800;
        public const int Delivered = 900;
        public const int CancelledByAdmin = 1500;
        public const int CancelledByRestaurant = 1600;
    }

    /// <summary>
    /// Values of the 'deliveryType' field; MapOrder treats 2 as restaurant courier and any other
    /// value, including a missing field, as Getir courier.
    /// </summary>
    public const int DeliveryTypeGetir = 1;
    public const int DeliveryTypeRestaurant = 2;

    /// <summary>
    /// Several Getir codes collapse into one model status: HandedToCourier, CourierOnTheWay and
    /// CourierAtAddress all give HandedToCourier. Any code not listed returns null, so callers must
    /// handle an unknown status.
    /// </summary>
    public static DeliveryOrderStatus? MapStatus(int getirStatus) => getirStatus switch
    {
        Status.ScheduledAwaitingPreApproval or Status.AwaitingRestaurantApproval => DeliveryOrderStatus.Received,
        Status.ScheduledPreApproved => DeliveryOrderStatus.Accepted,
        Status.Preparing => DeliveryOrderStatus.Preparing,
        Status.Prepared => DeliveryOrderStatus.Ready,
        Status.HandedToCourier or Status.CourierOnTheWay or Status.CourierAtAddress => DeliveryOrderStatus.HandedToCourier,
        Status.Delivered => DeliveryOrderStatus.Delivered,
        Status.CancelledByAdmin or Status.CancelledByRestaurant => DeliveryOrderStatus.Cancelled,
        _ => null,
    };

    /// <summary>
    /// Sipariş bildirimi gövdesi → siparişin sabit anlık görüntüsü.
    /// </summary>
    public static DeliveryOrder MapOrder(JsonElement o, DateTimeOffset receivedAt)
    {
        // id and restaurant.id are the only fields whose absence throws FormatException; the other
        // fields below fall back to defaults or stay null.
        var id = JsonX.Str(o, "id") ?? throw new FormatException("Getir siparişinde 'id' yok.");
        var storeId = JsonX.Str(o, "restaurant", "id") ?? throw new FormatException("Getir siparişinde 'restaurant.id' yok.");
        // A missing deliveryType counts as Getir courier and a missing status as
        // AwaitingRestaurantApproval; the long is narrowed to int by a plain cast.
        int deliveryType = (int)(JsonX.Long(o, "deliveryType") ?? DeliveryTypeGetir);
        int status = (int)(JsonX.Long(o, "status") ?? Status.AwaitingRestaurantApproval);

        var order = new DeliveryOrder
        {
            Channel = DeliveryChannelKind.GetirYemek,
            ChannelOrderId = id,
            DisplayCode = JsonX.Str(o, "confirmationId"),
            ChannelStoreId = storeId,
            PlacedAt = JsonX.Date(o, "checkoutDate") ?? receivedAt,
            ReceivedAt = receivedAt,
            // 325 = "senin onayını bekliyor"
            IsScheduled = JsonX.Bool(o, "isScheduled") || status == Status.ScheduledAwaitingPreApproval,
            ScheduledFor = JsonX.Date(o, "scheduledDate"),
            Note = JsonX.Str(o, "clientNote"),
            DoNotKnock = JsonX.Bool(o, "doNotKnock"),
            LeaveAtDoor = JsonX.Bool(o, "dropOffAtDoor"),
            Fulfillment = deliveryType == DeliveryTypeRestaurant
                ? FulfillmentType.RestaurantCourier
                : FulfillmentType.ChannelCourier,
            Status = DeliveryOrderStatus.Received,
        };
        // ham değerler çağıranın log/teşhisi için
        order.ChannelData["getir.deliveryType"] = deliveryType.ToString(System.Globalization.CultureInfo.InvariantCulture);
        order.ChannelData["getir.status"] = status.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // ── Müşteri + adres ──
        var ca = JsonX.Path(o, "client", "deliveryAddress");
        // Fulfillment is read from the order built above. The two phone sources are tried in
        // opposite orders. ContactPhone prefers clientPhoneNumber and is set only for
        // RestaurantCourier. The masked display value prefers contactPhoneNumber and is filled for
        // every fulfillment type.
        var customer = new DeliveryCustomer
        {
            // sadece gösterim için maskelenir
            Name = PiiMasking.MaskName(JsonX.Str(o, "client", "name"), null),
            ChannelCustomerRef = JsonX.Str(o, "client", "id"),
            // numara yalnız restoranın kendi kuryesiyle teslimatta tutulur
            ContactPhone = order.Fulfillment == FulfillmentType.RestaurantCourier
                ? JsonX.Str(o, "client", "clientPhoneNumber") ?? JsonX.Str(o, "client", "contactPhoneNumber")
                : null,
            PhoneMasked = PiiMasking.MaskPhone(
                JsonX.Str(o, "client", "contactPhoneNumber") ?? JsonX.Str(o, "client", "clientPhoneNumber")),
        };
        order.Customer = customer;

        // An address is created only when client.deliveryAddress exists; Line1 falls back to an
        // empty string and the other parts may stay null.
        if (ca is { } a)
        {
            order.Address = new DeliveryAddress
            {
                Line1 = JsonX.Str(a, "address") ?? string.Empty,
                Apartment = JsonX.Str(a, "aptNo"),
                Floor = JsonX.Str(a, "floor"),
                Door = JsonX.Str(a, "doorNo"),
                City = JsonX.Str(a, "city"),
                District = JsonX.Str(a, "district"),
                Directions = JsonX.Str(a, "description"),
            };
            // Coordinates come from client.location, not from the address object, and a location
            // is attached only when both lat and lon are present.
            var lat = JsonX.Dbl(o, "client", "location", "lat");
            var lon = JsonX.Dbl(o, "client", "location", "lon");
            if (lat.HasValue && lon.HasValue)
                order.Address.Location = new GeoLocation(lat.Value, lon.Value);
        }

        // ── Kalemler ──
        foreach (var p in JsonX.Arr(o, "products"))
        {
            // A zero or negative count becomes 1, so the computed line total never multiplies the
            // price by zero.
            var count = JsonX.Dec(p, "count");
            if (count <= 0) count = 1m;
            // LineTotal prefers Getir's totalPriceWithOption. Without it, priceWithOption times
            // count is rounded: 12.50 × 3 gives 37.50.
            var line = new DeliveryOrderLine
            {
                ChannelProductId = JsonX.Str(p, "product") ?? JsonX.Str(p, "id") ?? string.Empty,
                // ad dil nesnesi ({"tr": ...}) ya da düz string olarak gelebilir
                Name = JsonX.Str(p, "name", "tr") ?? JsonX.Str(p, "displayInfo", "title", "tr") ?? JsonX.Str(p, "name") ?? "Ürün",
                Quantity = count,
                UnitPrice = JsonX.Dec(p, "price"),
                LineTotal = JsonX.DecOrNull(p, "totalPriceWithOption") ?? MoneyMath.Round(JsonX.Dec(p, "priceWithOption") * count),
                Note = JsonX.Str(p, "note"),
            };
            // The line discount is the gap between LineTotal and totalDiscountedPriceWithOption.
            // It is set only when the discounted value is positive and smaller: 40.00 and 32.00
            // give 8.00, while 0 or 45.00 leave Discount unset.
            var disc = JsonX.DecOrNull(p, "totalDiscountedPriceWithOption");
            if (disc is > 0 && disc < line.LineTotal)
                line.Discount = MoneyMath.Round(line.LineTotal - disc.Value);

            // MapOptions yields lazily; AddRange enumerates it here, once per product.
            line.Options.AddRange(MapOptions(p));

            order.Lines.Add(line);
        }

        var total = JsonX.Dec(o, "totalPrice");
        var discounted = JsonX.DecOrNull(o, "totalDiscountedPrice");
        // The discounted total wins when it is positive. totalPrice 100 with totalDiscountedPrice
        // 85 gives Total 85 and Discount 15; a missing or zero discounted price gives Total 100
        // and Discount 0. Subtotal comes from the mapped lines, not from the body.
        var netTotal = discounted is > 0 ? discounted.Value : total;

        order.Totals = new DeliveryTotals
        {
            Subtotal = MoneyMath.SumLines(order.Lines),
            Total = netTotal,
            Discount = discounted is > 0 && discounted < total
                ? MoneyMath.Round(total - discounted.Value) : 0m,
        };

        // MapPayment must run before CollectOnDelivery is set. That amount is netTotal for every
        // payment kind except OnlinePaid.
        order.Payment = MapPayment(o);
        // Online ödemede kapıda toplanan tutar SIFIR.
        order.Totals.CollectOnDelivery = order.Payment.Kind == PaymentKind.OnlinePaid ? 0m : netTotal;
        return order;
    }

    // Seçenekler iki biçimde gelir:
    //  1) optionCategories[].options[] — {"option"/"product"/"id", "name":{"tr"}, "price"}
    //  2) displayInfo.options.tr — İSİM DİZİSİ, sadece gösterim
    // (1) varsa o kullanılır, yoksa (2).
    private static IEnumerable<DeliveryOrderOption> MapOptions(JsonElement p)
    {
        // found turns true only when some category holds at least one option, so categories with
        // empty option lists still let the display-name fallback run. After any structured option,
        // the yield break skips the fallback.
        var found = false;
        foreach (var cat in JsonX.Arr(p, "optionCategories"))
        {
            var catName = JsonX.Str(cat, "name", "tr") ?? JsonX.Str(cat, "name");
            foreach (var op in JsonX.Arr(cat, "options"))
            {
                found = true;
                yield return new DeliveryOrderOption
                {
                    ChannelOptionId = JsonX.Str(op, "option") ?? JsonX.Str(op, "product") ?? JsonX.Str(op, "id") ?? string.Empty,
                    Name = JsonX.Str(op, "name", "tr") ?? JsonX.Str(op, "name") ?? "Seçenek",
                    GroupName = catName,
                    Price = JsonX.Dec(op, "price"),
                };
            }
        }
        if (found) yield break;

        // Fallback entries carry only a name. Non-string or blank items are skipped, the id is the
        // name prefixed with "ad:", and price and group stay unset.
        foreach (var name in JsonX.Arr(p, "displayInfo", "options", "tr"))
        {
            var s = name.ValueKind == JsonValueKind.String ? name.GetString() : null;
            if (!string.IsNullOrWhiteSpace(s))
                yield return new DeliveryOrderOption { ChannelOptionId = "ad:" + s, Name = s };
        }
    }

    public static DeliveryPayment MapPayment(JsonElement o)
    {
        // Turkish text is preferred over English. The result is trimmed, so a blank label becomes
        // an empty string and Description ends up null.
        var text = (JsonX.Str(o, "paymentMethodText", "tr") ?? JsonX.Str(o, "paymentMethodText", "en") ?? string.Empty).Trim();
        // tr-TR lowercasing maps "I" to dotless "ı", so an upper-case "KAPIDA" still matches
        // "kapıda"; invariant lowercasing would give "kapida".
        var t = text.ToLower(new System.Globalization.CultureInfo("tr-TR"));
        PaymentKind kind;
        // The checks run in order and the first match wins. Text containing both "online" and
        // "nakit" becomes OnlinePaid, and "yemek kartı" is caught as a meal voucher before the
        // plain "kart" test could make it CardOnDelivery.
        if (t.Contains("online") || t.Contains("getir") || t.Contains("bkm") || t.Contains("istanbulkart"))
            kind = PaymentKind.OnlinePaid;
        else if (t.Contains("nakit"))
            kind = PaymentKind.CashOnDelivery;
        else if (t.Contains("sodexo") || t.Contains("pluxee") || t.Contains("multinet")
                 || t.Contains("setcard") || t.Contains("ticket") || t.Contains("edenred")
                 || t.Contains("metropol") || t.Contains("yemek kart"))
            kind = PaymentKind.MealVoucherOnDelivery;
        else if (t.Contains("kapıda") || t.Contains("kart"))
            kind = PaymentKind.CardOnDelivery;
        else
            kind = PaymentKind.OnlinePaid; // bilinmiyorsa ödenmiş sayılır

        // ChannelMethodCode keeps the raw paymentMethod value next to the kind derived from the
        // text.
        return new DeliveryPayment { Kind = kind, ChannelMethodCode = JsonX.Str(o, "paymentMethod"), Description = text.Length > 0 ? text : null };
    }
}
