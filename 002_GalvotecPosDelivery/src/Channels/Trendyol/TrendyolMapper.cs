/*
 * Turns a Trendyol Go package JSON element into a channel-neutral DeliveryOrder, and maps shared
 * rejection reasons back to Trendyol codes, with no I/O. MapPackage is the entry point. It settles
 * identity, fulfillment and status first, because fulfillment later decides whether the phone and
 * address are kept and how "Shipped" is reported. It then builds the lines and totals, and maps
 * payment last, which sets the amount to collect at the door. Raw channel values needed later,
 * such as the live packageItemIds, are kept in ChannelData under string keys; MapReason is used
 * separately for rejections.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Galvotec.Pos.Delivery.Model;

namespace Galvotec.Pos.Delivery.Channels.Trendyol;

/// <summary>
/// Trendyol Go paket gövdesinden kanal-bağımsız siparişe saf veri eşlemesi (I/O yok, sınanabilir).
/// </summary>
public static class TrendyolMapper
{
    /// <summary>Prepare'e geçilen packageItemId'lerin ham hali (ReadyOrder filtresi için).</summary>
    public const string ItemIdsKey = "trendyol.packageItemIds";

    /// <summary>Ham deliveryType ("GO" / "STORE").</summary>
    public const string DeliveryTypeKey = "trendyol.deliveryType";

    /// <summary>Maskelenmiş alanlarda görünen ilk placeholder.</summary>
    public const string MaskedPlaceholder = "TGO Yemek";

    /// <summary>
    /// Maskelenmiş alanlarda Trendyol'ün döndüğü sabit placeholder'lar.
    /// </summary>
    public static readonly string[] MaskedPlaceholders = { "TGO Yemek", "Uber Eats Trendyol Go", "Trendyol Yemek" };

    /// <summary>Trendyol paket durumu → kanal-bağımsız sipariş statüsü; bilinmeyen → null (atla).</summary>
    public static DeliveryOrderStatus? MapStatus(string? packageStatus) => packageStatus switch
    {
        "Created" => DeliveryOrderStatus.Received,
        "Picking" => DeliveryOrderStatus.Accepted,
        "Invoiced" => DeliveryOrderStatus.Ready,
        "Shipped" => DeliveryOrderStatus.OnTheWay,
        "Delivered" => DeliveryOrderStatus.Delivered,
        "Cancelled" or "UnSupplied" => DeliveryOrderStatus.Cancelled,
        _ => null
    };

    /// <summary>
    /// Ortak red nedeni → Trendyol red kodu.
    /// 624/626 yalnız restoran kuryeli paketlerde; diğerlerinde 623'e düşer.
    /// </summary>
    public static int MapReason(RejectReason reason, FulfillmentType fulfillment) => reason switch
    {
        RejectReason.ItemUnavailable => 621,
        RejectReason.Closed => 622,
        RejectReason.TooBusy or RejectReason.NoCourier when fulfillment == FulfillmentType.RestaurantCourier => 624,
        RejectReason.OutsideDeliveryArea when fulfillment == FulfillmentType.RestaurantCourier => 626,
        RejectReason.MenuMismatch => 627,
        _ => 623
    };

    /// <summary>Paket gövdesi → sipariş.</summary>
    public static DeliveryOrder MapPackage(JsonElement p, DateTimeOffset receivedAt)
    {
        // id and storeId are the only required fields; when JsonX.Str yields null for either, a
        // FormatException stops the mapping before any order is built.
        string id = JsonX.Str(p, "id")
                    ?? throw new FormatException("Trendyol paketinde 'id' yok.");
        string storeId = JsonX.Str(p, "storeId")
                         ?? throw new FormatException("Trendyol paketinde 'storeId' yok.");

        // A missing deliveryType is treated as "GO", so DeliveryTypeKey in ChannelData always gets
        // a value.
        string deliveryType = JsonX.Str(p, "deliveryType") ?? "GO";
        bool storePickup = JsonX.Bool(p, "storePickupSelected");
        // Store pickup takes precedence over deliveryType; only "STORE" (in any letter case)
        // selects the store's (restaurant's) own courier, and any other value or a missing one
        // ("GO") means Trendyol's courier.
        FulfillmentType fulfillment = storePickup ? FulfillmentType.CustomerPickup
            : deliveryType.Equals("STORE", StringComparison.OrdinalIgnoreCase)
                ? FulfillmentType.RestaurantCourier
                : FulfillmentType.ChannelCourier;

        // PlacedAt falls back to receivedAt when no packageCreationDate is read, and a missing or
        // unmapped packageStatus (MapStatus returns null) starts the order as Received.
        var order = new DeliveryOrder
        {
            Channel = DeliveryChannelKind.TrendyolYemek,
            ChannelOrderId = id,
            DisplayCode = JsonX.Str(p, "orderCode") ?? JsonX.Str(p, "orderNumber"),
            ChannelStoreId = storeId,
            PlacedAt = JsonX.Date(p, "packageCreationDate") ?? receivedAt,
            ReceivedAt = receivedAt,
            Note = JsonX.Str(p, "customerNote"),
            IsTest = JsonX.Bool(p, "testPackage"),
            Fulfillment = fulfillment,
            Status = MapStatus(JsonX.Str(p, "packageStatus")) ?? DeliveryOrderStatus.Received
        };

        // "Yolda" Trendyol'de kurye alındığında basılır; restoran kuryesi değilse
        // HandedToCourier'e çevir.
        if (order.Status == DeliveryOrderStatus.OnTheWay
            && order.Fulfillment != FulfillmentType.RestaurantCourier)
            order.Status = DeliveryOrderStatus.HandedToCourier;

        order.ChannelData[DeliveryTypeKey] = deliveryType;
        if (JsonX.Str(p, "orderNumber") is { } orderNumber)
            order.ChannelData["trendyol.orderNumber"] = orderNumber;
        if (JsonX.Str(p, "userInformation", "appName") is { } app)
            order.ChannelData["trendyol.appName"] = app;

        // ETA dizesi ham saklanır ve en büyük sayısı dakika olarak alınır (bkz. ParseEtaUpper).
        if (JsonX.Str(p, "eta") is { } eta)
        {
            order.ChannelData["trendyol.eta"] = eta;
            order.EstimatedMinutes = ParseEtaUpper(eta);
        }

        // Müşteri
        string? firstName = JsonX.Str(p, "customer", "firstName") ?? JsonX.Str(p, "address", "firstName");
        string? lastName = JsonX.Str(p, "customer", "lastName") ?? JsonX.Str(p, "address", "lastName");
        // The phone is cleaned once and reused: it is always passed to the masker for display, but
        // the raw value is kept as ContactPhone only when the restaurant's own courier delivers.
        string? phone = Clean(JsonX.Str(p, "address", "phone"));
        order.Customer = new DeliveryCustomer
        {
            Name = PiiMasking.MaskName(firstName, lastName),
            PhoneMasked = PiiMasking.MaskPhone(phone),
            ContactPhone = order.Fulfillment == FulfillmentType.RestaurantCourier ? phone : null,
            ChannelCustomerRef = JsonX.Str(p, "customer", "id")
        };

        // Teslimat adresi (yalnız restoran kuryesinde): gizli/boş ise adres boş kalır.
        string? pinCode = JsonX.Str(p, "address", "pinCode");
        // The pin code is stored whenever it is present, whatever the fulfillment type.
        if (pinCode is not null)
            order.ChannelData["trendyol.pinCode"] = pinCode;
        string? line1 = Clean(JsonX.Str(p, "address", "address1"));
        // A blank or placeholder-containing address1 leaves order.Address unset even for
        // restaurant courier; the other address fields may each end up null on their own.
        if (order.Fulfillment == FulfillmentType.RestaurantCourier && line1 is not null)
        {
            order.Address = new DeliveryAddress
            {
                Line1 = line1,
                Neighborhood = Clean(JsonX.Str(p, "address", "neighborhood")),
                District = Clean(JsonX.Str(p, "address", "district")),
                City = Clean(JsonX.Str(p, "address", "city")),
                Apartment = Clean(JsonX.Str(p, "address", "apartmentNumber")),
                Floor = Clean(JsonX.Str(p, "address", "floor")),
                Door = Clean(JsonX.Str(p, "address", "doorNumber")),
                Directions = JoinNonEmpty(Clean(JsonX.Str(p, "address", "address2")),
                    Clean(JsonX.Str(p, "address", "addressDescription"))),
                PostalCode = Clean(JsonX.Str(p, "address", "postalCode"))
            };
            // Location is set only when both coordinates are read; a single coordinate is dropped.
            double? lat = JsonX.Dbl(p, "address", "latitude");
            double? lon = JsonX.Dbl(p, "address", "longitude");
            if (lat is not null && lon is not null)
                order.Address.Location = new GeoLocation(lat.Value, lon.Value);
        }

        // Sayım: iptal edilmiş kalemler adet ve packageItemId listesine girmez.
        var allItemIds = new List<string>();
        // The code treats each non-cancelled element of a line's items array as one unit of that
        // line's product.
        foreach (JsonElement line in JsonX.Arr(p, "lines"))
        {
            // Materialised to a list because it is enumerated twice, once for the ids and once for
            // the count.
            List<JsonElement> liveItems = JsonX.Arr(line, "items").Where(i => !JsonX.Bool(i, "isCancelled")).ToList();
            foreach (JsonElement item in liveItems)
            {
                string? itemId = JsonX.Str(item, "packageItemId");
                if (itemId is not null) allItemIds.Add(itemId);
            }

            // Quantity never goes below 1. A line with 3 items of which 1 is cancelled gets 2, and
            // a line whose items are all cancelled, or which has no items, still counts 1.
            int quantity = Math.Max(1, liveItems.Count);
            decimal unit = JsonX.Dec(line, "unitSellingPrice");

            // Çıkarılan içerik tutar taşımaz; modifierProducts ve ekstralar fiyat taşır.
            var options = new List<DeliveryOrderOption>();
            // Modifiers (with their nested ones) and extras are added first; removed ingredients
            // follow with no price and IsRemoval set, and their id falls back to the name when no
            // id is read.
            CollectModifiers(line, options, null);
            foreach (JsonElement removed in JsonX.Arr(line, "removedIngredients"))
                options.Add(new DeliveryOrderOption
                {
                    ChannelOptionId = "removed:" + (JsonX.Str(removed, "id") ?? JsonX.Str(removed, "name")),
                    Name = JsonX.Str(removed, "name") + " (çıkar)",
                    IsRemoval = true
                });

            // UnitPrice is unitSellingPrice as read, while LineTotal is the line's "price" times
            // quantity, rounded; e.g. price 45.50 with quantity 2 passes 91.00 to MoneyMath.Round.
            order.Lines.Add(new DeliveryOrderLine
            {
                ChannelProductId = JsonX.Str(line, "productId") ?? string.Empty,
                Name = JsonX.Str(line, "name") ?? "Ürün",
                Quantity = quantity,
                UnitPrice = unit,
                LineTotal = MoneyMath.Round(JsonX.Dec(line, "price") * quantity),
                Options = options
            });
        }
        // Ids from every line are joined with commas in reading order; a package with no live ids
        // stores an empty string.
        order.ChannelData[ItemIdsKey] = string.Join(',', allItemIds);

        // A missing delivery price counts as 0; totalPrice serves as the line gross that the
        // discount check below compares against.
        decimal deliveryFee = JsonX.DecOrNull(p, "totalDeliveryPrice") ?? 0m;
        decimal lineGross = JsonX.Dec(p, "totalPrice");
        // Total is totalPrice plus the delivery fee, e.g. 100 + 15 gives 115; it does not depend
        // on the summed lines.
        decimal total = MoneyMath.Round(lineGross + deliveryFee);
        order.Totals = new DeliveryTotals
        {
            Subtotal = MoneyMath.SumLines(order.Lines),
            DeliveryFee = deliveryFee,
            Total = total
        };
        // The discount is derived rather than read: when the summed lines exceed totalPrice, the
        // gap becomes the discount, e.g. a subtotal of 120 against a totalPrice of 100 gives 20;
        // otherwise Discount is left unset.
        if (order.Totals.Subtotal > lineGross)
            order.Totals.Discount = MoneyMath.Round(order.Totals.Subtotal - lineGross);

        // Payment is mapped last because CollectOnDelivery depends on both its kind and the total
        // computed above.
        order.Payment = MapPayment(p);
        // Online ödenmiş → kapıda tahsil edilecek tutar 0; kapıda ödemede toplam tutar.
        order.Totals.CollectOnDelivery = order.Payment.Kind == PaymentKind.OnlinePaid
            ? 0m
            : total;

        return order;
    }

    /// <summary>
    /// Ödeme özeti. Kapıda ödeme yöntemi büyük harfe çevrilip <c>ChannelMethodCode</c>'a
    /// yazılır; yoksa ham paymentType kullanılır.
    /// </summary>
    public static DeliveryPayment MapPayment(JsonElement p)
    {
        // Both lookups fall back to an empty string, so the checks below need no null handling;
        // onDelivery is tried as an object's paymentType, then its type, then as a plain string.
        string paymentTypeRaw = JsonX.Str(p, "payment", "paymentType") ?? string.Empty;
        string onDelivery = JsonX.Str(p, "payment", "onDelivery", "paymentType")
                            ?? JsonX.Str(p, "payment", "onDelivery", "type")
                            ?? JsonX.Str(p, "payment", "onDelivery") ?? string.Empty;

        // Any paymentType other than PAY_WITH_ON_DELIVERY in any letter case, including a missing
        // one, is treated as already paid online.
        if (!paymentTypeRaw.Equals("PAY_WITH_ON_DELIVERY", StringComparison.OrdinalIgnoreCase))
            return new DeliveryPayment
            {
                Kind = PaymentKind.OnlinePaid,
                ChannelMethodCode = paymentTypeRaw,
                Description = "Online ödendi"
            };

        // Kapıda ödeme yöntemi kodu → kanal-bağımsız sınıf; bilinmeyen kodlar yemek kartı sayılır.
        string method = onDelivery.ToUpperInvariant();
        // Example: "card" becomes "CARD" and maps to CardOnDelivery, an empty method means cash,
        // and any other non-empty code is classed as a meal voucher.
        PaymentKind kind = method switch
        {
            "CASH" => PaymentKind.CashOnDelivery,
            "CARD" => PaymentKind.CardOnDelivery,
            "" => PaymentKind.CashOnDelivery,
            _ => PaymentKind.MealVoucherOnDelivery
        };
        // When no on-delivery method was found, the raw paymentType is kept as the code instead of
        // an empty string.
        return new DeliveryPayment
        {
            Kind = kind,
            ChannelMethodCode = method.Length > 0 ? method : paymentTypeRaw,
            Description = "Kapıda ödeme"
        };
    }

    /// <summary>
    /// Walks modifierProducts depth-first, adding each modifier before its own children, and then
    /// adds this node's extraIngredients. Because it recurses on every modifier, extras nested
    /// under a modifier are collected too, after that modifier's children.
    /// </summary>
    private static void CollectModifiers(JsonElement node, List<DeliveryOrderOption> into, string? parentGroup)
    {
        // A modifier with no modifierGroupId takes its direct parent modifier's modifierGroupId,
        // which may itself be null; top-level modifiers get null.
        foreach (JsonElement mod in JsonX.Arr(node, "modifierProducts"))
        {
            into.Add(new DeliveryOrderOption
            {
                ChannelOptionId = JsonX.Str(mod, "productId") ?? string.Empty,
                Name = JsonX.Str(mod, "name") ?? "Seçenek",
                GroupName = JsonX.Str(mod, "modifierGroupId") ?? parentGroup,
                Price = JsonX.Dec(mod, "price")
            });
            // Modifier'ın kendi modifierProducts'ı özyineli olarak ayrı seçenek eklenir.
            CollectModifiers(mod, into, JsonX.Str(mod, "modifierGroupId"));
        }
        // Extras get no group name, and their name carries the " (ekstra)" suffix.
        foreach (JsonElement extra in JsonX.Arr(node, "extraIngredients"))
            into.Add(new DeliveryOrderOption
            {
                ChannelOptionId = JsonX.Str(extra, "id") ?? string.Empty,
                Name = JsonX.Str(extra, "name") + " (ekstra)",
                Price = JsonX.Dec(extra, "price")
            });
    }

    /// <summary>Boş veya maskelenmiş değer → null; aksi halde kırpılmış değer.</summary>
    private static string? Clean(string? value)
        => string.IsNullOrWhiteSpace(value) || MaskedPlaceholders.Any(m => value.Contains(m, StringComparison.OrdinalIgnoreCase))
            ? null
            : value.Trim();

    /// <summary>
    /// Joins the non-blank parts with " / "; e.g. address2 "Kat 2" with a blank description gives
    /// "Kat 2", and all-blank input gives null.
    /// </summary>
    private static string? JoinNonEmpty(params string?[] parts)
    {
        string joined = string.Join(" / ", parts.Where(x => !string.IsNullOrWhiteSpace(x)));
        return joined.Length > 0 ? joined : null;
    }

    /// <summary>
    /// ETA dizesini boşluk ve tirelerden böler, invariant kültürle tamsayı olarak okunan
    /// parçaların en büyüğünü döner; hiçbiri okunamazsa <b>null</b>.
    /// </summary>
    internal static int? ParseEtaUpper(string eta)
    {
        // Splits on spaces, hyphens and en dashes and keeps only the parts that parse as whole
        // integers, so "20-30 dk" yields 20 and 30 and drops "dk".
        List<int?> numbers = eta.Split([' ', '-', '–'], StringSplitOptions.RemoveEmptyEntries)
            .Select(s => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : (int?)null)
            .Where(n => n is not null).ToList();
        // The largest value is the upper bound, 30 in the example; a string with no integer part
        // returns null, so EstimatedMinutes is set to null.
        return numbers.Count > 0 ? numbers.Max() : null;
    }
}
