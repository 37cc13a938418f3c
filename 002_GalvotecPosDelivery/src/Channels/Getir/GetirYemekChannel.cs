/*
 * Connects the POS to Getir Yemek by polling for orders and pushing order statuses, store status
 * and menu changes over HTTP. Every request goes through CallAsync, which gets a login token from
 * a cache shared by all calls on this instance. The token is keyed by the app and restaurant
 * secret keys and is sent in a "token" header; a 401 response drops it from the cache. Order
 * commands go through PostOrderAsync, which also treats an HTTP 200 whose body says result=false
 * as a failure. Rejecting or cancelling first fetches the order's cancel options and picks one by
 * keyword before posting the cancel.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Galvotec.Pos.Delivery.Model;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Delivery.Channels.Getir;

/// <summary>
/// Getir Yemek — polling ile çalışır: <c>/food-orders/periodic/unapproved</c>
/// (token header'ında), her statü bir kez, statüler arası en az 1 dk.
/// </summary>
public sealed class GetirYemekChannel : ChannelHttpBase
{
    /// <summary>
    /// Keyed by "appSecretKey|restaurantSecretKey" and built on the base class Time, so token
    /// lifetimes follow the injected TimeProvider.
    /// </summary>
    private readonly AccessTokenCache _tokens;

    public GetirYemekChannel(HttpClient http, ILogger<GetirYemekChannel>? logger = null, TimeProvider? time = null)
        : base(http, logger, time)
        => _tokens = new AccessTokenCache(Time);

    public override DeliveryChannelKind Kind => DeliveryChannelKind.GetirYemek;

    public override ChannelCapabilities Capabilities { get; } = new()
    {
        IntakeMode = OrderIntakeMode.Polling,
        ContractAvailable = true,
        AcceptingNewIntegrators = false,
        SupportsMenuPush = true,
        SupportsItemAvailability = true,
        SupportsStoreStatus = true,
        SupportsPreparingStatus = false,
        MinIntervalBetweenStatusUpdates = TimeSpan.FromMinutes(1),
        Notes = "Statü istekleri arasında en az 1 dk olmalı; her statü bir kez gönderilmeli (Getir 'Sipariş' sayfası).",
    };

    /// <summary>
    /// When BaseUrl is missing, the exception thrown during login is caught in CallAsync and
    /// returned as a configuration failure.
    /// </summary>
    private static string BaseUrl(ChannelStoreContext ctx)
        => ctx.BaseUrl ?? throw new ChannelConfigurationException("Getir API taban adresi (BaseUrl) tanımlı değil; Getir'in entegratöre verdiği ortam adresi girilmelidir.");

    /// <summary>
    /// Tries the cache first and only logs in through the factory below when it has no usable
    /// entry. The key format must match the one rebuilt on a 401 in CallAsync, or invalidation
    /// would miss the entry.
    /// </summary>
    private async Task<string> GetTokenAsync(ChannelStoreContext ctx, CancellationToken ct)
    {
        var app = ctx.Require("getir.appSecretKey");
        var restaurant = ctx.Require("getir.restaurantSecretKey");
        return await _tokens.GetOrCreateAsync(app + "|" + restaurant, async c =>
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, Combine(BaseUrl(ctx), "/auth/login"))
            {
                Content = JsonBody(new { appSecretKey = app, restaurantSecretKey = restaurant }),
            };
            var (result, body) = await SendAsync(req, "getir.login", c).ConfigureAwait(false);
            // The retryable flag from the failed login is passed on, so the caller's result can
            // say whether a retry makes sense.
            if (!result.Success || string.IsNullOrEmpty(body))
                throw new ChannelAuthException("Getir girişi başarısız: " + result.Error, result.Retryable);
            // Looks for the token first at the root as "token", then as "accessToken", then under
            // "data.token"; if none is found, a non-retryable auth error is thrown.
            using var doc = JsonDocument.Parse(body);
            var token = JsonX.Str(doc.RootElement, "token") ?? JsonX.Str(doc.RootElement, "accessToken")
                ?? JsonX.Str(doc.RootElement, "data", "token")
                ?? throw new ChannelAuthException("Getir giriş yanıtında jeton bulunamadı.", false);
            // Getir jetonunun ömrü belgede ayrıntılı geçmiyor; 1 saatten temkinli yenile.
            return (token, TimeSpan.FromHours(1));
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Turns auth and configuration exceptions into ChannelResult values, so callers get a result
    /// back and don't need their own try/catch. Auth failures are tagged with ErrorCode "auth".
    /// </summary>
    private async Task<(ChannelResult Result, string? Body)> CallAsync(
        ChannelStoreContext ctx, HttpMethod method, string path, object? body, string op, CancellationToken ct)
    {
        string token;
        try { token = await GetTokenAsync(ctx, ct).ConfigureAwait(false); }
        catch (ChannelAuthException ex) { return (ChannelResult.Fail(ex.Message, ex.Retryable) with { ErrorCode = "auth" }, null); }
        catch (ChannelConfigurationException ex) { return (ChannelResult.ConfigurationFail(ex.Message), null); }

        using var req = new HttpRequestMessage(method, Combine(BaseUrl(ctx), path));
        req.Headers.TryAddWithoutValidation("token", token); // Getir: Authorization değil, "token"
        if (body is not null) req.Content = JsonBody(body);
        var (result, responseBody) = await SendAsync(req, op, ct).ConfigureAwait(false);
        // Only the cached token is dropped; this call still returns the 401 failure and does not
        // retry. The next call logs in again.
        if (result.HttpStatus == 401)
            _tokens.Invalidate(ctx.Require("getir.appSecretKey") + "|" + ctx.Require("getir.restaurantSecretKey"));
        return (result, responseBody);
    }

    /// <summary>
    /// Getir statü çağrıları bazen HTTP 200 içinde "başarısız" döner: <c>{"result":false,...}</c>.
    /// Sessiz geçilirse API'de kabul edilmiş görünür ama mağaza panelinde düşmez; sonucu okuyup
    /// başarısızsa hatayla dön.
    /// </summary>
    private async Task<ChannelResult> PostOrderAsync(
        ChannelStoreContext ctx, DeliveryOrder order, string action, CancellationToken ct, object? body = null)
    {
        // The order id is escaped into the path, and "getir." plus the action is passed to
        // SendAsync as the operation name.
        var (result, responseBody) = await CallAsync(ctx, HttpMethod.Post,
            "/food-orders/" + Uri.EscapeDataString(order.ChannelOrderId) + "/" + action,
            body, "getir." + action, ct).ConfigureAwait(false);
        // Only a successful transport result is overridden. For example, a 200 with
        // {"result":false} becomes a non-retryable failure with ErrorCode "unknown".
        if (result.Success && ResultFalse(responseBody))
            result = ChannelResult.Fail("getir." + action + ": HTTP 200 ama result=false", false) with { ErrorCode = "unknown" };
        return result;
    }

    /// <summary>
    /// Returns true only when the root is an object and "result" is the JSON literal false. A
    /// string "false", a 0, an array root, an empty body or a body that fails to parse all return
    /// false.
    /// </summary>
    internal static bool ResultFalse(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return false;
        try
        {
            using var doc = JsonDocument.Parse(body!);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("result", out var r)
                && r.ValueKind == JsonValueKind.False;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Polls with POST and no body. A failed call or an empty body returns an empty list, so a
    /// failed poll looks the same as having no orders.
    /// </summary>
    public override async Task<IReadOnlyList<DeliveryOrder>> FetchNewOrdersAsync(ChannelStoreContext ctx, CancellationToken ct = default)
    {
        var (result, body) = await CallAsync(ctx, HttpMethod.Post, "/food-orders/periodic/unapproved", null, "getir.unapproved", ct).ConfigureAwait(false);
        if (!result.Success || string.IsNullOrWhiteSpace(body)) return Array.Empty<DeliveryOrder>();
        using var doc = JsonDocument.Parse(body);
        // Taken once, so every order in the batch is mapped with the same timestamp.
        var now = Time.GetUtcNow();
        return JsonX.UnwrapArray(doc.RootElement).Select(e => GetirMapper.MapOrder(e, now)).ToList();
    }

    // ---- Komutlar -------------------------------------------------------

    public override Task<ChannelResult> AcceptAsync(ChannelStoreContext ctx, DeliveryOrder order, int preparationMinutes, CancellationToken ct = default)
        => PostOrderAsync(ctx, order, order.IsScheduled ? "verify-scheduled" : "verify", ct);

    /// <summary>
    /// Rejecting and cancelling go through the same cancel-option flow; the reason is used only to
    /// pick an option and to write a default description.
    /// </summary>
    public override Task<ChannelResult> RejectAsync(ChannelStoreContext ctx, DeliveryOrder order, RejectReason reason, string? note, CancellationToken ct = default)
        => CancelWithOptionAsync(ctx, order, reason, note, ct);

    public override Task<ChannelResult> CancelAsync(ChannelStoreContext ctx, DeliveryOrder order, RejectReason reason, string? note, CancellationToken ct = default)
        => CancelWithOptionAsync(ctx, order, reason, note, ct);

    /// <summary>
    /// Getir iptalde bir <c>cancelOptionId</c> ister; geçerli seçenekler
    /// <c>GET /food-orders/{id}/cancel-options</c> cevabından alınır. Seçenek listesi boşsa/alınamadıysa
    /// hatayla dönülür — mağaza panelinden iptal et.
    /// </summary>
    private async Task<ChannelResult> CancelWithOptionAsync(
        ChannelStoreContext ctx, DeliveryOrder order, RejectReason reason, string? note, CancellationToken ct)
    {
        // Makes two calls in order: a GET for the options, then a POST to cancel with the chosen
        // id. If the GET fails, its result is returned as is.
        var listPath = "/food-orders/" + Uri.EscapeDataString(order.ChannelOrderId) + "/cancel-options";
        var (listResult, body) = await CallAsync(ctx, HttpMethod.Get, listPath, null, "getir.cancel-options", ct).ConfigureAwait(false);
        if (!listResult.Success) return listResult;
        var cancelId = PickCancelReason(body, reason);
        // No usable option id means no cancel is sent, and the failure is marked non-retryable.
        if (cancelId is null)
            return ChannelResult.Fail("Getir iptal seçenekleri alınamadı ya da boş; iptal Getir restoran panelinden yapılmalı.", false);
        // The caller's note is used as the description when given; otherwise the fixed Turkish
        // text for the reason is used.
        return await PostOrderAsync(ctx, order, "cancel", ct, new { description = note ?? ReasonText(reason), cancelOptionId = cancelId }).ConfigureAwait(false);
    }

    /// <summary>
    /// İptal seçenekleri insan okunur metinle geliyor; metni red nedenine ait anahtar kelimelerle
    /// eşleşen ilk seçenek seçilir, eşleşme yoksa listedeki son seçenek döner. Liste boşsa null.
    /// </summary>
    internal static string? PickCancelReason(string? body, RejectReason reason)
    {
        // Options without "id" or "_id" are dropped. The text comes from the first match of
        // message.tr, messages.tr, name.tr, message or name, falling back to empty.
        if (string.IsNullOrWhiteSpace(body)) return null;
        using var doc = JsonDocument.Parse(body);
        var options = JsonX.UnwrapArray(doc.RootElement)
            .Select(e => (Id: JsonX.Str(e, "id") ?? JsonX.Str(e, "_id"),
                          Text: JsonX.Str(e, "message", "tr") ?? JsonX.Str(e, "messages", "tr") ?? JsonX.Str(e, "name", "tr") ?? JsonX.Str(e, "message") ?? JsonX.Str(e, "name") ?? string.Empty))
            .Where(x => !string.IsNullOrEmpty(x.Id)).ToList();
        if (options.Count == 0) return null;
        // Reasons without keywords, such as TechnicalProblem or FraudSuspected, match nothing and
        // always get the last option.
        var keywords = reason switch
        {
            RejectReason.TooBusy => new[] { "yoğun" },
            RejectReason.ItemUnavailable => new[] { "ürün", "stok", "kalmadı", "tüken" },
            RejectReason.Closed => new[] { "kapalı" },
            RejectReason.OutsideDeliveryArea => new[] { "bölge", "adres" },
            RejectReason.NoCourier => new[] { "kurye" },
            RejectReason.CustomerRequest => new[] { "müşteri" },
            _ => Array.Empty<string>(),
        };
        // Turkish casing is needed for the keywords to match: "MÜŞTERİ" lowercases to "müşteri"
        // here, while an invariant lowercase would give a dotted-i sequence that doesn't match.
        var tr = new CultureInfo("tr-TR");
        // When nothing matches, FirstOrDefault returns a default tuple whose Id is null. For
        // example, with options a "Restoran çok yoğun" and b "Diğer", TooBusy picks a and Closed
        // falls back to b.
        var picked = options.FirstOrDefault(o => keywords.Any(k => o.Text.ToLower(tr).Contains(k))).Id;
        return picked ?? options[^1].Id;
    }

    /// <summary>
    /// Used only when the caller passes no note to the cancel.
    /// </summary>
    private static string ReasonText(RejectReason r) => r switch
    {
        RejectReason.TooBusy => "Restoran çok yoğun",
        RejectReason.ItemUnavailable => "Ürün tükendi",
        RejectReason.Closed => "Restoran kapalı",
        RejectReason.OutsideDeliveryArea => "Teslimat bölgesi dışında",
        RejectReason.NoCourier => "Kurye yok",
        RejectReason.TechnicalProblem => "Teknik sorun",
        RejectReason.MenuMismatch => "Menü uyuşmazlığı",
        RejectReason.FraudSuspected => "Şüpheli sipariş",
        RejectReason.CustomerRequest => "Müşteri talebi",
        _ => "Diğer",
    };

    /// <summary>
    /// No call is made; the "prepare" action is sent later from MarkReadyAsync.
    /// </summary>
    public override Task<ChannelResult> MarkPreparingAsync(ChannelStoreContext ctx, DeliveryOrder order, CancellationToken ct = default)
        => Task.FromResult(ChannelResult.Skip("Getir'de 'prepare' çağrısı sipariş hazırlandığında yapılır; hazırlanıyor adımı ayrı bildirilmez."));

    /// <summary>
    /// Sends "prepare" when the food is ready, which is the second step of verify &gt; prepare &gt;
    /// deliver.
    /// </summary>
    public override Task<ChannelResult> MarkReadyAsync(ChannelStoreContext ctx, DeliveryOrder order, CancellationToken ct = default)
        => PostOrderAsync(ctx, order, "prepare", ct);

    /// <summary>
    /// Returns Skip without any request, because this flow has no on-the-way step.
    /// </summary>
    public override Task<ChannelResult> MarkOnTheWayAsync(ChannelStoreContext ctx, DeliveryOrder order, CancellationToken ct = default)
        => Task.FromResult(ChannelResult.Skip("Getir restoran kuryesi akışı verify > prepare > deliver; 'yolda' bildirimi yok."));

    /// <summary>
    /// Only orders delivered by the channel's couriers send "handover"; other orders are skipped
    /// without a request.
    /// </summary>
    public override Task<ChannelResult> MarkHandedToCourierAsync(ChannelStoreContext ctx, DeliveryOrder order, CancellationToken ct = default)
        => order.Fulfillment != FulfillmentType.ChannelCourier ? Task.FromResult(ChannelResult.Skip("Handover yalnız Getir Getirsin siparişlerinde."))
           : PostOrderAsync(ctx, order, "handover", ct);

    /// <summary>
    /// Getirsin siparişinde teslimi Getir kuryesi bildirir. Restoran kuryesi akışında deliver
    /// son adımdır (verify > prepare > deliver).
    /// </summary>
    public override Task<ChannelResult> MarkDeliveredAsync(ChannelStoreContext ctx, DeliveryOrder order, CancellationToken ct = default)
        => order.Fulfillment == FulfillmentType.ChannelCourier
            ? Task.FromResult(ChannelResult.Skip("Getir Getirsin siparişinin teslimini Getir kuryesi bildirir."))
            : PostOrderAsync(ctx, order, "deliver", ct);

    /// <summary>
    /// Sends item availability first and returns at once if that fails, so prices are only updated
    /// after every status call has succeeded.
    /// </summary>
    public override async Task<ChannelResult> PushMenuAsync(ChannelStoreContext ctx, Menu.MenuSnapshot menu, CancellationToken ct = default)
    {
        // Ürün durumu: PATCH değil, PUT /products/{id}/status; body {status:int}.
        var changes = menu.AllProducts().Where(p => p.ChannelItemId is not null)
            .Select(p => new Menu.ItemAvailabilityChange { PosProductCode = p.PosProductCode, ChannelItemId = p.ChannelItemId, IsAvailable = p.IsAvailable })
            .ToList();
        // Every product with a channel id is included, whatever its current state, so each push
        // resends the full availability state.
        var stock = await SetItemAvailabilityAsync(ctx, changes, ct).ConfigureAwait(false);
        if (!stock.Success) return stock;

        // Fiyatlar: POST /chain-menus/{id}/update-prices
        // Body: ürünler "_id", opsiyonlar "productId" ile.
        var chainMenuId = ctx.Optional("getir.chainMenuId");
        // Without a configured chain menu id, prices are not sent and the availability result is
        // returned.
        if (chainMenuId is null) return stock;
        var body = new
        {
            products = menu.AllProducts().Where(p => p.ChannelItemId is not null)
                .Select(p => new { _id = p.ChannelItemId, price = p.Price }).ToList(),
            options = menu.AllProducts().SelectMany(p => p.OptionGroups).SelectMany(g => g.Options)
                .Where(o => o.ChannelItemId is not null)
                .Select(o => new { productId = o.ChannelItemId, price = o.Price }).ToList(),
        };
        // Product prices are keyed by "_id" and option prices by "productId", taken from options
        // across all products that have a channel id.
        var (result, _) = await CallAsync(ctx, HttpMethod.Post,
            "/chain-menus/" + Uri.EscapeDataString(chainMenuId) + "/update-prices", body, "getir.update-prices", ct).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Sends one request per change, in order. It stops at the first failure and returns it, and
    /// changes already sent stay applied. An empty list, or one where every change lacks an id,
    /// returns Ok.
    /// </summary>
    public override async Task<ChannelResult> SetItemAvailabilityAsync(ChannelStoreContext ctx, IReadOnlyList<Menu.ItemAvailabilityChange> changes, CancellationToken ct = default)
    {
        foreach (var change in changes)
        {
            // Changes without a channel item id are skipped silently.
            if (string.IsNullOrEmpty(change.ChannelItemId)) continue;
            var id = Uri.EscapeDataString(change.ChannelItemId);
            // Opsiyon ürünleri için ayrı uçlar kullanılır; ürünlerde status: 100 aktif,
            // 400 geçici kapalı, 200 kapalı.
            ChannelResult call;
            // Options are switched with separate activate or inactivate endpoints and no body,
            // instead of the numeric status.
            if (change.IsOption)
            {
                var path = "/products/" + id + "/" + (change.IsAvailable ? "activate-as-option" : "inactivate-as-option");
                (call, _) = await CallAsync(ctx, HttpMethod.Post, path, null, "getir.option-status", ct).ConfigureAwait(false);
            }
            else
            {
                // Available sends 100; unavailable with an UnavailableUntil sends 400 (temporary);
                // unavailable without one sends 200. The until time itself is not sent.
                var status = change.IsAvailable ? 100
                    : change.UnavailableUntil is not null ? 400 : 200;
                (call, _) = await CallAsync(ctx, HttpMethod.Put, "/products/" + id + "/status",
                    new { status }, "getir.product-status", ct).ConfigureAwait(false);
            }
            if (!call.Success) return call;
        }
        return ChannelResult.Ok();
    }

    public override async Task<ChannelResult> SetStoreOpenAsync(ChannelStoreContext ctx, bool isOpen, TimeSpan? closeFor = null, CancellationToken ct = default)
    {
        // Opening sends no body and no duration.
        if (isOpen)
        {
            var (res, _) = await CallAsync(ctx, HttpMethod.Put, "/restaurants/status/open", null, "getir.open", ct).ConfigureAwait(false);
            return res;
        }
        // Without closeFor, an empty JSON object is sent as the body, with no timeOffDuration.
        object body = closeFor is not null
            ? new { timeOffDuration = NearestTimeOff(closeFor.Value) }
            : new { };
        var (closed, _) = await CallAsync(ctx, HttpMethod.Put, "/restaurants/status/close", body, "getir.close", ct).ConfigureAwait(false);
        return closed;
    }

    /// <summary>
    /// Getir geçici kapatmayı doğrudan dakika kabul etmiyor — üç sabit değerden (15, 30, 45 dk)
    /// en yakınına yuvarlanır; en fazla 45 dk.
    /// </summary>
    internal static int NearestTimeOff(TimeSpan span)
    {
        // Splits roughly at the midpoints between the allowed values: 10 gives 15, 22.5 gives 30,
        // 37 gives 30, and 90 gives 45. Zero or negative spans give 15.
        var minutes = span.TotalMinutes;
        return minutes <= 22 ? 15 : minutes <= 37 ? 30 : 45;
    }
}
