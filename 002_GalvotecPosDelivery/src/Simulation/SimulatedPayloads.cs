/*
 * Turns a DeliveryOrder into sample request bodies shaped like the formats of the three delivery
 * channels that the methods are named after, so the relay can be exercised without live accounts.
 * The new-order, cancel and dispatch builders return UTF-8 JSON bytes, the packages page returns a
 * JSON string, and DeliveryHeroJwt returns a signed token whose exp claim is five minutes after
 * the given or current time. Each builder reads only its arguments and the shared serializer
 * options, so the calls can be made in any order. Fields the order does not carry are filled with
 * fixed placeholder text, numbers and phones. GetirNewOrder takes the last four characters of
 * ChannelOrderId for the client id, so it throws on ids shorter than four characters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Galvotec.Pos.Delivery.Model;
using Galvotec.Pos.Delivery.Security;

namespace Galvotec.Pos.Delivery.Simulation;

/// <summary>
/// Test/simülasyon amaçlı örnek sağlayıcı gövdeleri — relay'in işleyebilir olduğunu kanıtlamak için.
/// GERÇEK canlı kimlik bilgisi / hesap içermez.
/// </summary>
public static class SimulatedPayloads
{
    /// <summary>
    /// Shared by every builder in this class. The Web defaults apply a camelCase naming policy,
    /// which leaves these already-lowercase and snake_case anonymous property names unchanged. They
    /// do not skip nulls, so an absent address, location or note is written as an explicit JSON
    /// null rather than left out.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Getir: yeni sipariş gövdesi.</summary>
    public static byte[] GetirNewOrder(DeliveryOrder o) => JsonSerializer.SerializeToUtf8Bytes(new
    {
        id = o.ChannelOrderId,
        placementPrepTime = o.IsScheduled ? 325 : 400,
        scheduled = o.IsScheduled,
        shortId = o.DisplayCode,
        client = new
        {
            id = "c-" + o.ChannelOrderId[^4..],
            name = o.Customer.Name,
            phone = "+90 (850) 000-00000",
            rawPhone = "+90 (850) 000-00000 / 123456",
            deliveryAddress = o.Address == null ? null : new
            {
                id = "a1",
                address = o.Address.Line1, apartment = o.Address.Apartment, floor = o.Address.Floor,
                doorNumber = o.Address.Door, city = o.Address.City, district = o.Address.District, directions = o.Address.Directions,
            },
            location = o.Address?.Location is { } g ? new { lat = g.Latitude, lon = g.Longitude } : null,
        },
        products = o.Lines.Select((l, i) => new
        {
            id = $"line{i}",
            count = l.Quantity,
            shortId = l.ChannelProductId,
            name = new { tr = l.Name, en = l.Name },
            price = l.UnitPrice,
            optionPrice = l.Options.Sum(x => x.Price),
            unitPrice = l.UnitPrice + l.Options.Sum(x => x.Price),
            optionsTotalPrice = l.UnitPrice * l.Quantity,
            totalOptionPrice = l.Options.Sum(x => x.Price) * l.Quantity,
            totalPrice = l.LineTotal,
            options = l.Options.GroupBy(x => x.GroupName ?? "Seçenek").Select(g2 => new
            {
                parentOptionChoiceDTO = new { tr = g2.Key },
                options = g2.Select(x => new { id = x.ChannelOptionId, name = new { tr = x.Name }, price = x.Price }),
            }),
            note = l.Note,
        }),
        note = o.Note,
        doNotKnock = o.DoNotKnock,
        leaveAtDoor = o.LeaveAtDoor,
        productPrice = o.Totals.Subtotal,
        payableAmount = o.Totals.Total,
        date = o.PlacedAt.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
        orderDeliveryType = o.Fulfillment == FulfillmentType.RestaurantCourier ? 2 : 1,
        paymentMethodType = (int)o.Payment.Kind,
        paymentMethod = new { tr = GetirPaymentText(o.Payment.Kind), en = o.Payment.Kind.ToString() },
        restaurant = new { id = o.ChannelStoreId, name = "Simülasyon Restoran" },
        macs = false,
    }, Json);

    /// <summary>Getir: SİPARİŞ_İPTALİ iterationData.</summary>
    public static byte[] GetirCancelOrder(string channelOrderId, string restaurantId, string reason = "Müşteri iptal etti") =>
        JsonSerializer.SerializeToUtf8Bytes(new
        {
            id = channelOrderId, brakeTime = 1500,
            restaurant = new { id = restaurantId },
            cancelReason = reason,
            cancelReasonObject = new { id = "r1", name = new { tr = reason, en = reason }, type = 1 },
        }, Json);

    /// <summary>
    /// Gives the payment label for the new-order body. Each of the three on-delivery kinds has its
    /// own label, and every other kind, OnlinePaid included, falls to the default online-card text.
    /// The English field beside it simply uses the enum name.
    /// </summary>
    private static string GetirPaymentText(PaymentKind k) => k switch
    {
        PaymentKind.CashOnDelivery => "Kapıda Nakit",
        PaymentKind.CardOnDelivery => "Kapıda Kredi Kartı",
        PaymentKind.MealVoucherOnDelivery => "Kapıda Multinet",
        _ => "Online Kredi Kartı",
    };

    /// <summary>DeliveryHero dispatch gövdesi.</summary>
    public static byte[] DeliveryHeroDispatch(DeliveryOrder o, string callbackBase = "https://integration-middleware.stg.restaurant-partners.com")
    {
        // True only for RestaurantCourier orders. This one flag decides the customer phone
        // placeholder, whether the inner street address is filled, whether rider_pickup_time is
        // null, and which of the preparation_complete and deliver endpoints is set. CustomerPickup
        // is tested separately: it drops delivery_address entirely and sets delivery_type to
        // "pickup".
        bool pickup = o.Fulfillment == FulfillmentType.RestaurantCourier;
        // Every timestamp is converted to UTC and written with milliseconds and a literal Z.
        // accept_until falls back to PlacedAt plus ten minutes when AcceptBy is null. The tax
        // split treats the total as including a ten percent rate: a total of 110 gives 110 / 1.10
        // = 100 without tax and 110 − 100 = 10 tax. The tax uses the rounded net amount, so net
        // plus tax equals the total. amount_to_be_collected is 0 for OnlinePaid orders and the
        // full total for all others. The endpoint URLs are all built from callbackBase and
        // ChannelOrderId.
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            order_code = o.ChannelOrderId,
            reference = "ys-" + o.DisplayCode,
            order_id = o.DisplayCode,
            notes = new { customer_comment = o.Note },
            placed_at = o.PlacedAt.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture),
            accept_until = o.AcceptBy?.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture) ?? o.PlacedAt.AddMinutes(10).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture),
            customer = new { name = o.Customer.Name, email = "", phone = pickup ? "+90 5321234567" : "+90 0000000000" },
            delivery_address = o.Fulfillment == FulfillmentType.CustomerPickup ? null : new
            {
                address = !pickup || o.Address == null ? null : new
                {
                    street = o.Address.Line1, comments = o.Address.Door, city = o.Address.City,
                    zip = o.Address.PostalCode ?? "34000",
                    latitude = o.Address.Location?.Latitude,
                    longitude = o.Address.Location?.Longitude,
                },
                expected_delivery_time = o.EstimatedDeliveryAt?.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture),
                express_delivery = false,
                rider_pickup_time = pickup ? null : o.PlacedAt.AddMinutes(20).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture),
            },
            cart_items = Array.Empty<object>(),
            delivery_type = o.Fulfillment == FulfillmentType.CustomerPickup ? "pickup" : "delivery",
            locale = new { country_code = "TR", currency_symbol = "₺", vendor_name = "Yemeksepeti", vendor_code = "YS_TR" },
            transmission = new { payment_status = o.Payment.Kind == PaymentKind.OnlinePaid ? "paid" : "pending", payment_method = o.Payment.Kind == PaymentKind.CashOnDelivery ? "cash" : o.Payment.Kind == PaymentKind.OnlinePaid ? "paid" : "card" },
            is_test = o.IsTest, is_scheduled = o.IsScheduled,
            restaurant = new { id = "ys-" + o.ChannelStoreId },
            total_price = new
            {
                amount_in_currency = MoneyMath.ToInvariant(o.Totals.Total),
                without_tax_amount_in_currency = MoneyMath.ToInvariant(MoneyMath.Round(o.Totals.Total / 1.10m)),
                tax_amount_in_currency = MoneyMath.ToInvariant(MoneyMath.Round(o.Totals.Total - MoneyMath.Round(o.Totals.Total / 1.10m))),
                amount_to_be_paid_in_currency = MoneyMath.ToInvariant(o.Totals.Total),
                discount_in_currency = "0.00",
                amount_to_be_collected_in_currency = MoneyMath.ToInvariant(o.Payment.Kind == PaymentKind.OnlinePaid ? 0m : o.Totals.Total),
                charges = new[] { new { title = "delivery fee", amount = o.Totals.DeliveryFee } },
            },
            orderItems = o.Lines.Select(l => new
            {
                id = "dh-" + l.ChannelProductId, item_code = l.ChannelProductId, name = l.Name,
                total_price_in_currency = MoneyMath.ToInvariant(l.LineTotal),
                unit_price_in_currency = MoneyMath.ToInvariant(l.UnitPrice),
                quantity = l.Quantity.ToString(System.Globalization.CultureInfo.InvariantCulture),
                comments = l.Note,
                options = l.Options.Select(x => new { id = "dh-" + x.ChannelOptionId, item_code = x.ChannelOptionId, name = x.Name, total_price_in_currency = MoneyMath.ToInvariant(x.Price), quantity = 1, item_type = "PRODUCT", options = Array.Empty<object>() }),
            }),
            general_info = "",
            endpoints = new
            {
                order_status = $"{callbackBase}/v2/order/status/{o.ChannelOrderId}",
                cancel = $"{callbackBase}/v2/order/status/{o.ChannelOrderId}",
                preparation_complete = pickup || o.Fulfillment == FulfillmentType.CustomerPickup ? $"{callbackBase}/v2/order/status/{o.ChannelOrderId}" : null,
                deliver = pickup ? null : $"{callbackBase}/v2/orders/{o.ChannelOrderId}/preparation-completed",
            },
        }, Json);
    }

    /// <summary>DeliveryHero middleware token: HS512 imzalı JWT.</summary>
    public static string DeliveryHeroJwt(string secret, DateTimeOffset? now = null)
        => HsJwt.Create(Encoding.UTF8.GetBytes(secret), new Dictionary<string, object>
        {
            ["service"] = "middleware",
            ["exp"] = (now ?? DateTimeOffset.UtcNow).AddMinutes(5).ToUnixTimeSeconds(),
        }, HsJwt.Algorithm.HS512);

    /// <summary>Trendyol Go: GetPackages sayfası — ShopPackageDTO dizisi.</summary>
    public static string TrendyolPackagesPage(IEnumerable<DeliveryOrder> orders, string supplierId = "107385")
    {
        // Builds one package per order. ToList runs the projection once and makes the count
        // available to the page envelope. supplierId, each ChannelProductId and each
        // ChannelOptionId go through long.Parse, so a non-numeric value throws FormatException.
        // tcIdentityNumber comes from the string hash, which .NET randomizes per process; a hash
        // of −42 formats as "-000000042", is trimmed to "000000042" and becomes "1000000042".
        // shipmentAddress carries the placeholder block unless the order is RestaurantCourier with
        // an address. Each line emits one barcode per unit and at least one. For line index 1 with
        // quantity 2 the barcodes are "10010" and "10011" and the package ids are 5010 and 5011.
        // The amount guards against a zero quantity. deliveryFee is set only for RestaurantCourier
        // orders.
        var content = orders.Select(o => new
        {
            id = o.ChannelOrderId,
            shipmentPackageId = long.Parse(supplierId, System.Globalization.CultureInfo.InvariantCulture),
            restaurantId = o.ChannelStoreId,
            orderNumber = o.DisplayCode,
            isCourierByRestaurant = o.Fulfillment == FulfillmentType.CustomerPickup,
            deliveryType = o.Fulfillment == FulfillmentType.RestaurantCourier ? "STORE" : "GO",
            packageCreatedTime = o.PlacedAt.ToUnixTimeMilliseconds(),
            tcIdentityNumber = "1" + o.ChannelOrderId.GetHashCode().ToString("D9", System.Globalization.CultureInfo.InvariantCulture).TrimStart('-'),
            orderAmount = o.Totals.Subtotal,
            buyer = new { id = 35018440, name = o.Customer.Name, citizenshipNumber = "" },
            payment = new
            {
                paymentMethod = o.Payment.Kind == PaymentKind.OnlinePaid ? "PAY_WITH_CARD" : "PAY_WITH_ON_DELIVERY",
                fromTemporaryPaymentOption = (object?)null,
                paymentType = o.Payment.Kind switch
                {
                    PaymentKind.CashOnDelivery => new { type = "CASH" },
                    PaymentKind.CardOnDelivery => new { type = "CARD" },
                    PaymentKind.MealVoucherOnDelivery => new { type = "MULTINET_CARD" },
                    _ => null,
                },
            },
            shipmentAddress = o.Fulfillment != FulfillmentType.RestaurantCourier || o.Address == null
                ? new { firstName = "TGO Yemek", lastName = "TGO Yemek", address1 = "TGO Yemek", address2 = "TGO Yemek", city = "TGO Yemek", district = "TGO Yemek", neighborhood = "TGO Yemek", countryCode = "TGO Yemek", fullName = "TGO Yemek", company = "TGO Yemek", latitude = (string?)"TGO Yemek", longitude = (string?)"TGO Yemek", phone = "0212 365 34 03", countryDialingCode = (string?)null }
                : new
                {
                    firstName = o.Customer.Name, lastName = "", address1 = o.Address.Line1, address2 = "", city = o.Address.City,
                    district = o.Address.District, neighborhood = o.Address.Neighborhood, countryCode = "TGO Yemek", fullName = "TGO Yemek", company = "TGO Yemek",
                    latitude = o.Address.Location?.Latitude.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    longitude = o.Address.Location?.Longitude.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    phone = "5554443322", countryDialingCode = (string?)"+90",
                },
            status = "Created",
            lines = o.Lines.Select((l, li) => new
            {
                amount = l.Quantity == 0 ? 0 : MoneyMath.Round(l.LineTotal / l.Quantity),
                discount = MoneyMath.Round(l.LineTotal / Math.Max(1, l.Quantity)),
                barcode = Enumerable.Range(0, (int)Math.Max(1, l.Quantity)).Select(i => new { barcode = $"{1000 + li}{i}", productPackageId = 5000 + li * 10 + i, mixedProduct = false }),
                productCode = long.Parse(l.ChannelProductId, System.Globalization.CultureInfo.InvariantCulture),
                productName = l.Name,
                modifierProducts = l.Options.Select(x => new { name = x.Name, price = x.Price, productCode = long.Parse(x.ChannelOptionId, System.Globalization.CultureInfo.InvariantCulture), quantity = 1, barcode = Array.Empty<object>() }),
                mixedContent = Array.Empty<object>(), contents = Array.Empty<object>(),
            }),
            orderNote = o.Note,
            estimatedPreparationTime = "15 - 36 dk",
            isTestPackage = o.IsTest,
            packageTimeSlot = new { slotId = "TrendyolGo" },
            deliveryFee = o.Fulfillment == FulfillmentType.RestaurantCourier ? o.Totals.DeliveryFee : (decimal?)null,
        }).ToList();

        // Wraps the packages in a single-page envelope. Page 0, size 50 and totalPages 1 are fixed
        // whatever the count, and only totalElements reflects the number of orders passed in. An
        // empty input yields totalElements 0 and an empty content array.
        return JsonSerializer.Serialize(new { page = 0, size = 50, totalPages = 1, totalElements = content.Count, content }, Json);
    }
}
