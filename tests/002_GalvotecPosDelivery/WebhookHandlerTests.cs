using System.Text;
using Galvotec.Pos.Delivery.Channels;
using Galvotec.Pos.Delivery.Channels.Getir;
using Galvotec.Pos.Delivery.Channels.Migros;
using Galvotec.Pos.Delivery.Channels.Trendyol;
using Galvotec.Pos.Delivery.Channels.Webhooks;
using Galvotec.Pos.Delivery.Channels.Yemeksepeti;
using Galvotec.Pos.Delivery.Model;
using Galvotec.Pos.Delivery.Simulation;

namespace Galvotec.Tests.Delivery;

public class WebhookHandlerTests
{
    private static readonly DateTimeOffset Now = new(2025, 3, 10, 12, 0, 0, TimeSpan.Zero);

    private static WebhookRequest Request(string kind, byte[] body, Dictionary<string, string>? headers = null, Dictionary<string, string>? route = null) => new()
    {
        Kind = kind,
        Body = body,
        Headers = new Dictionary<string, string>(headers ?? new(), StringComparer.OrdinalIgnoreCase),
        RouteValues = new Dictionary<string, string>(route ?? new(), StringComparer.OrdinalIgnoreCase),
    };

    [Fact]
    public void Getir_new_order_with_api_key_becomes_order_and_wrong_key_is_refused()
    {
        var handler = new GetirWebhookHandler();
        var secrets = new WebhookSecrets { ApiKey = "getir-key" };
        var body = Encoding.UTF8.GetBytes("""
            {"id":"g-1","restaurant":{"id":"r-9"},"deliveryType":2,"status":400,
             "client":{"name":"Ali Veli","clientPhoneNumber":"05321234567"},
             "products":[{"product":"p1","name":{"tr":"Döner"},"count":2,"price":50,"totalPriceWithOption":100}],
             "totalPrice":100,"paymentMethodText":{"tr":"Kapıda Nakit"}}
            """);

        var good = Request("new-order", body, new() { [GetirWebhookHandler.ApiKeyHeader] = "getir-key" });
        Assert.True(handler.Verify(good, secrets, Now).IsValid);
        var order = Assert.IsType<NewOrderEvent>(handler.Parse(good, Now)).Order;
        Assert.Equal(("g-1", "r-9", DeliveryChannelKind.GetirYemek), (order.ChannelOrderId, order.ChannelStoreId, order.Channel));
        Assert.Equal(FulfillmentType.RestaurantCourier, order.Fulfillment);
        Assert.Equal(PaymentKind.CashOnDelivery, order.Payment.Kind);
        Assert.Equal(100m, order.Totals.CollectOnDelivery);
        Assert.Equal(2m, Assert.Single(order.Lines).Quantity);

        var bad = Request("new-order", body, new() { [GetirWebhookHandler.ApiKeyHeader] = "other" });
        Assert.False(handler.Verify(bad, secrets, Now).IsValid);
    }

    [Fact]
    public void Yemeksepeti_dispatch_with_signed_token_becomes_order_and_foreign_token_is_refused()
    {
        var handler = new YemeksepetiWebhookHandler();
        var source = new OrderGenerator(seed: 7, time: new FixedTime(Now))
            .Next(DeliveryChannelKind.Yemeksepeti, "ys-1", FulfillmentType.ChannelCourier, PaymentKind.OnlinePaid);
        var body = SimulatedPayloads.DeliveryHeroDispatch(source);
        var route = new Dictionary<string, string> { ["remoteId"] = "ys-1" };

        var good = Request("dispatch", body, new() { ["Authorization"] = "Bearer " + SimulatedPayloads.DeliveryHeroJwt("dh-secret", Now) }, route);
        Assert.True(handler.Verify(good, new WebhookSecrets { SigningSecret = "dh-secret" }, Now).IsValid);
        var order = Assert.IsType<NewOrderEvent>(handler.Parse(good, Now)).Order;
        Assert.Equal(source.ChannelOrderId, order.ChannelOrderId);
        Assert.Equal("ys-1", order.ChannelStoreId);
        Assert.Equal(FulfillmentType.ChannelCourier, order.Fulfillment);
        Assert.Equal(source.Totals.Total, order.Totals.Total);
        Assert.Equal(0m, order.Totals.CollectOnDelivery);
        Assert.Equal(source.Lines.Select(l => (l.ChannelProductId, l.Quantity)), order.Lines.Select(l => (l.ChannelProductId, l.Quantity)));

        var foreign = Request("dispatch", body, new() { ["Authorization"] = "Bearer " + SimulatedPayloads.DeliveryHeroJwt("other", Now) }, route);
        Assert.False(handler.Verify(foreign, new WebhookSecrets { SigningSecret = "dh-secret" }, Now).IsValid);
    }

    [Fact]
    public void Yemeksepeti_status_maps_known_statuses_and_ignores_unknown_ones()
    {
        var handler = new YemeksepetiWebhookHandler();
        var route = new Dictionary<string, string> { ["remoteId"] = "ys-1", ["remoteOrderId"] = "o-5" };

        var cancelled = handler.Parse(Request("status", """{"status":"ORDER_CANCELLED","message":"Müşteri"}"""u8.ToArray(), route: route), Now);
        var ev = Assert.IsType<ChannelStatusEvent>(cancelled);
        Assert.Equal(("o-5", DeliveryOrderStatus.Cancelled, "Müşteri"), (ev.ChannelOrderId, ev.Status, ev.Message));

        Assert.IsType<IgnoredEvent>(handler.Parse(Request("status", """{"status":"RIDER_NEARBY"}"""u8.ToArray(), route: route), Now));
        Assert.Throws<FormatException>(() => handler.Parse(Request("dispatch", "{}"u8.ToArray(), route: route), Now));
    }

    [Fact]
    public void Migros_refuses_every_request_until_its_contract_exists()
    {
        var handler = new MigrosWebhookHandler();
        var request = Request("new-order", "{}"u8.ToArray());
        Assert.False(handler.Verify(request, new WebhookSecrets { ApiKey = "k", SigningSecret = "s" }, Now).IsValid);
        var ex = Assert.Throws<ChannelContractPendingException>(() => handler.Parse(request, Now));
        Assert.Equal(DeliveryChannelKind.MigrosYemek, ex.Channel);
    }

    [Fact]
    public void Signed_standard_webhook_becomes_event_and_tampered_body_is_refused()
    {
        var handler = new Kod16SignedWebhookHandler(DeliveryChannelKind.TrendyolYemek);
        var secrets = new WebhookSecrets { SigningSecret = "hmac-secret" };
        var (body, headers) = Kod16SignedWebhookHandler.Build(
            new Kod16WebhookEnvelope { Type = "store-status", ChannelStoreId = "s-1", IsOpen = false }, "hmac-secret", Now);

        var good = Request("any", body, headers);
        Assert.True(handler.Verify(good, secrets, Now).IsValid);
        var ev = Assert.IsType<StoreAvailabilityEvent>(handler.Parse(good, Now));
        Assert.Equal((DeliveryChannelKind.TrendyolYemek, "s-1", false), (ev.Channel, ev.ChannelStoreId, ev.IsOpen));

        var tampered = (byte[])body.Clone();
        tampered[^2] ^= 1;
        Assert.False(handler.Verify(Request("any", tampered, headers), secrets, Now).IsValid);
        // Bir saat önceki imza, gövde aynı olsa da süresi geçmiştir.
        Assert.False(handler.Verify(good, secrets, Now.AddHours(1)).IsValid);
    }

    [Fact]
    public void Trendyol_polled_package_keeps_who_delivers_it()
    {
        FulfillmentType Map(string json)
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            return TrendyolMapper.MapPackage(doc.RootElement, Now).Fulfillment;
        }

        Assert.Equal(FulfillmentType.RestaurantCourier, Map("""{"id":"p1","storeId":"t-1","deliveryType":"store"}"""));
        Assert.Equal(FulfillmentType.ChannelCourier, Map("""{"id":"p2","storeId":"t-1","deliveryType":"GO"}"""));
        Assert.Equal(FulfillmentType.CustomerPickup, Map("""{"id":"p3","storeId":"t-1","deliveryType":"STORE","storePickupSelected":true}"""));
    }

    private sealed class FixedTime(DateTimeOffset now) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now;
    }
}
