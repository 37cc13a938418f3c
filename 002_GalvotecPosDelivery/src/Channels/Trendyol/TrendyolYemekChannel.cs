/*
 * Connects a point-of-sale system to the Trendyol Yemek integrator API. It pulls orders by
 * polling, reports order status changes, and pushes menu prices, item availability and store
 * open/closed status. Every request goes through CallAsync, which reads credentials from the store
 * context, builds the Basic auth and agent headers, puts the escaped supplier id into the path and
 * hands the request to the base class. FetchNewOrdersAsync runs two paged package queries, one for
 * newly created packages and one for recent status changes, and merges them. Their problems go
 * into the context's poll state as warnings and decide whether the change cursor timestamp is
 * recorded.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

using Galvotec.Pos.Delivery.Menu;
using Galvotec.Pos.Delivery.Model;

namespace Galvotec.Pos.Delivery.Channels.Trendyol;

/// <summary>
/// Trendyol Yemek (TGO entegratör sözleşmesi), polling tabanlı kanal.
/// </summary>
public sealed partial class TrendyolYemekChannel : ChannelHttpBase
{
    public const string ProdBaseUrl = "https://api.tgoapis.com";
    public const string StageBaseUrl = "https://stageapi.tgoapis.com";

    /// <summary>
    /// Packages requested per page; with the 20-page loop cap in FetchPagesAsync, one query reads
    /// at most 20 × 50 = 1000 packages per poll.
    /// </summary>
    private const int PageSize = 50;

    // Fiyat isteği başına en fazla ürün.
    private const int MaxPriceItemsPerRequest = 1000;

    public override DeliveryChannelKind Kind => DeliveryChannelKind.TrendyolYemek;

    /// <summary>
    /// Değişiklik akışının geriye taramasının üst sınırı.
    /// </summary>
    internal static readonly TimeSpan MaxChangeLookback = TimeSpan.FromHours(24);

    /// <summary>Üst üste binme payı (bkz. ChangeWindowStart).</summary>
    internal static readonly TimeSpan ChangeOverlap = TimeSpan.FromMinutes(2);

    public TrendyolYemekChannel(HttpClient http, ILogger<TrendyolYemekChannel>? logger = null, TimeProvider? time = null)
        : base(http, logger, time) { }

    /// <summary>
    /// Polling every 15 seconds; there is no preparing-status call, because acceptance already
    /// covers preparation (see MarkPreparingAsync).
    /// </summary>
    public override ChannelCapabilities Capabilities { get; } = new()
    {
        IntakeMode = OrderIntakeMode.Polling,
        ContractAvailable = true,
        SupportsMenuPush = true,
        SupportsItemAvailability = true,
        SupportsStoreStatus = true,
        SupportsPreparingStatus = false,
        PollingInterval = TimeSpan.FromSeconds(15),
        Notes = "Uber Eats geçişi: Bilecik mağazalarında orderCode 5 karakter, " +
                "adres alanları maskeli, otomatik 'Invoiced' olabilir.",
    };

    /// <summary>
    /// Carries the supplier id and resolved base URL from Prepare back to CallAsync, which needs
    /// both to build the request URI.
    /// </summary>
    private sealed record Auth(string SupplierId, string BaseUrl);

    /// <summary>
    /// FirstPageError is set only when the first page itself failed, and Orders is then empty;
    /// Problem is a short text for the poll warning.
    /// </summary>
    private sealed record PackagePages(List<DeliveryOrder> Orders, ChannelResult? FirstPageError, string? Problem);

    /// <summary>
    /// The path callback receives the already escaped supplier id, so callers only format the rest
    /// of the route around it.
    /// </summary>
    private async Task<(ChannelResult Result, string? Content)> CallAsync(
        ChannelStoreContext ctx,
        HttpMethod method,
        Func<string, string> path,
        object? body,
        string op,
        CancellationToken ct)
    {
        // The URI stays null until Prepare has resolved the base URL from the context, because the
        // host differs per store configuration.
        using var req = new HttpRequestMessage(method, (Uri?)null);
        Auth auth;

        try
        {
            auth = Prepare(ctx, req);
        }
        catch (ChannelConfigurationException ex)
        {
            // A configuration exception from Prepare becomes a configuration-failure result
            // instead of propagating, so callers only ever handle ChannelResult.
            return (ChannelResult.ConfigurationFail(ex.Message), null);
        }

        req.RequestUri = Combine(auth.BaseUrl, path(Uri.EscapeDataString(auth.SupplierId)));
        if (body is not null)
        {
            req.Content = JsonBody(body);
        }

        return await SendAsync(req, op, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Sets the headers on the given request and returns the values the URI needs; it must run
    /// before the request is sent.
    /// </summary>
    private Auth Prepare(ChannelStoreContext ctx, HttpRequestMessage req)
    {
        string supplierId = ctx.Require("trendyol.supplierId");
        string apiKey = ctx.Require("trendyol.apiKey");
        string apiSecret = ctx.Require("trendyol.apiSecret");

        // The Basic credential is Base64 of UTF-8 "apiKey:apiSecret"; for example key "k" and
        // secret "s" encode the bytes of "k:s".
        var token = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{apiKey}:{apiSecret}"));
        req.Headers.Authorization = new("Basic", token);

        string agent = AgentName(ctx.IntegratorName);
        req.Headers.TryAddWithoutValidation(
            "User-Agent", $"{supplierId} - {agent}");
        // The same cleaned agent name goes into both the User-Agent suffix and x-agentname, so
        // both satisfy the letters/digits-only limit.
        req.Headers.TryAddWithoutValidation("x-agentname", agent);
        req.Headers.TryAddWithoutValidation(
            "x-executor-user", ctx.ExecutorEmail ?? "pos@integrator.example");

        // Without a configured base URL every call goes to the production host.
        return new(supplierId, ctx.BaseUrl ?? ProdBaseUrl);
    }

    // x-agentname: yalnız boşluksuz harf/rakam, ≤ 30 karakter.
    internal static string AgentName(string name)
    {
        // Spaces and non-ASCII letters are removed, so "Şube 1 POS" becomes "ube1POS"; an
        // all-removed name falls back to "GALVOTEC" and the result is cut to 30 characters.
        string clean = NonAlnum().Replace(name, string.Empty);
        if (clean.Length == 0)
        {
            clean = "GALVOTEC";
        }

        // A 45-character cleaned name keeps its first 30 characters; names of 30 or fewer are
        // returned unchanged.
        return clean.Length <= 30 ? clean : clean[..30];
    }

    [GeneratedRegex(@"[^A-Za-z0-9]")]
    private static partial Regex NonAlnum();

    /// <summary>
    /// Değişiklik sorgusunun başlangıcı: son başarılı turdan (ileri tarihliyse
    /// şimdiden) pay kadar geri; en fazla <see cref="MaxChangeLookback"/> geriye.
    /// İlk turda son <see cref="MaxChangeLookback"/> taranır.
    /// </summary>
    internal static DateTimeOffset ChangeWindowStart(
        DateTimeOffset? lastSuccess, DateTimeOffset now)
    {
        // Example with now 12:00: no previous success gives 12:00 minus 24h; a success at 11:50
        // gives 11:48; a success two days ago is clamped to the 24h floor; a future success at
        // 12:05 is treated as 12:00 and gives 11:58.
        DateTimeOffset floor = now - MaxChangeLookback;
        if (lastSuccess is null)
        {
            return floor;
        }

        DateTimeOffset since = (lastSuccess.Value > now ? now : lastSuccess.Value)
            - ChangeOverlap;
        return since < floor ? floor : since;
    }

    public override async Task<IReadOnlyList<DeliveryOrder>> FetchNewOrdersAsync(
        ChannelStoreContext ctx, CancellationToken ct = default)
    {
        string store = Uri.EscapeDataString(ctx.ChannelStoreId);
        // The timestamp is taken before any request, so the value stored as ChangesQueriedAt is no
        // later than the start of either query.
        DateTimeOffset startedAt = Time.GetUtcNow();

        var created = await FetchPagesAsync(
            ctx, $"storeId={store}&packageStatuses=Created", ct)
            .ConfigureAwait(false);
        // Only a first-page failure of the created query aborts the poll; a first-page failure of
        // the change query is reported through its Problem and only blocks the cursor update.
        if (created.FirstPageError is { } createdFailure)
        {
            // Yeni paket sorgusunun ilk sayfası alınamadıysa tur başarısız.
            throw new ChannelCallException(createdFailure);
        }

        var result = created.Orders;

        // The start is sent as Unix milliseconds with the invariant culture, so no
        // culture-specific digit or group separators reach the query string.
        long from = ChangeWindowStart(ctx.Poll?.ChangesSince, startedAt)
            .ToUnixTimeMilliseconds();
        string changes =
            $"storeId={store}" +
            "&packageStatuses=Invoiced,Cancelled,Shipped,Delivered" +
            $"&packageModificationStartDate={from.ToString(CultureInfo.InvariantCulture)}";
        var modified = await FetchPagesAsync(ctx, changes, ct).ConfigureAwait(false);

        // An id already in the list, from the created query or earlier in the change results, is
        // skipped, so a package seen in both keeps its created-query version.
        result.AddRange(modified.Orders.Where(
            u => result.All(r => r.ChannelOrderId != u.ChannelOrderId)));

        List<string> warnings = new(2);

        if (created.Problem is { } createdProblem)
            warnings.Add($"Yeni paket sorgusu: {createdProblem}");

        if (modified.Problem is { } modifiedProblem)
            warnings.Add($"Değişiklik sorgusu: {modifiedProblem}");

        if (warnings.Count > 0)
        {
            Logger.LogWarning(
                "TrendyolYemek şube {Store} polling sorunu: {Warning}",
                ctx.ChannelStoreId, string.Join("; ", warnings));
        }

        if (ctx.Poll is { } poll)
        {
            // The warning is cleared on a clean poll, so a stale warning from an earlier poll does
            // not remain.
            poll.Warning = warnings.Count == 0 ? null : string.Join("; ", warnings);

            // Değişiklik sorgusu sorunluysa imleç ilerletilmez.
            poll.ChangesQueriedAt = modified.Problem is null ? startedAt : null;
        }

        return result;
    }

    /// <summary>
    /// Bir paket sorgusunun tüm sayfaları (en fazla 20). İlk sayfanın hatası
    /// FirstPageError olarak döner; sonraki sayfaların hataları ve eşlenemeyen
    /// paketler Problem olarak bildirilir.
    /// </summary>
    private async Task<PackagePages> FetchPagesAsync(
        ChannelStoreContext ctx, string query, CancellationToken ct)
    {
        var result = new List<DeliveryOrder>();
        string? problem = null;
        int unmapped = 0;

        // The loop is capped at 20 pages; packages beyond page 20 are not fetched in this call.
        for (int page = 0; page < 20; page++)
        {
            var (raw, content) = await CallAsync(
                ctx, HttpMethod.Get,
                _ => $"/integrator/order/meal/suppliers/{_}/packages?" +
                     $"{query}&page={page}&size={PageSize}",
                null, "trendyol.packages", ct).ConfigureAwait(false);

            if (!raw.Success)
            {
                // Page numbers in messages are 1-based, so a failure on loop index 2 reads "(sayfa
                // 3)".
                problem = page == 0
                    ? raw.FailureCode
                    : $"{raw.FailureCode} (sayfa {page + 1})";
                if (page == 0)
                {
                    return new PackagePages(result, raw, problem);
                }
                // On a later-page failure the loop stops but keeps the orders already mapped, and
                // they are returned with the problem text.
                break; // önceki sayfaların siparişleri işlensin
            }

            if (string.IsNullOrWhiteSpace(content))
            {
                // An empty body ends paging without recording a problem.
                break;
            }

            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(content);
            }
            catch (JsonException)
            {
                problem = page == 0 ? "yanıt okunamadı" : $"yanıt okunamadı (sayfa {page + 1})";
                if (page == 0)
                {
                    // An unreadable first page becomes a retryable failure with error code
                    // "unknown", so the caller's FirstPageError check treats it like an HTTP
                    // failure.
                    return new PackagePages(
                        result,
                        ChannelResult.Fail(
                            "trendyol.packages: yanıt okunamadı (JSON değil).",
                            retryable: true) with { ErrorCode = "unknown" },
                        problem);
                }
                break;
            }

            using (doc)
            {
                // One timestamp per page is passed to the mapper for every package on that page.
                var now = Time.GetUtcNow();

                foreach (var p in JsonX.Arr(doc.RootElement, "content"))
                {
                    try
                    {
                        result.Add(TrendyolMapper.MapPackage(p, now));
                    }
                    catch (Exception ex) when (
                        ex is FormatException or InvalidOperationException
                            or JsonException or OverflowException)
                    {
                        unmapped++;
                        Logger.LogWarning(
                            ex,
                            "TrendyolYemek paketi eşlenemedi (şube {Store}, paket {Package}).",
                            ctx.ChannelStoreId, JsonX.Str(p, "id") ?? "?");
                    }
                }

                // A missing totalPages counts as 1, so paging stops after the first page; with
                // totalPages 3 the loop stops after index 2.
                long pages = JsonX.Long(doc.RootElement, "totalPages") ?? 1;
                if (page + 1 >= pages)
                {
                    break;
                }
                // This warning fires only when page index 19 is reached and the response still
                // reports more pages.
                if (page == 19)
                {
                    Logger.LogWarning(
                        "TrendyolYemek şube {Store}: 20 sayfadan fazla paket; kalanı sonraki turda.",
                        ctx.ChannelStoreId);
                }
            }
        }

        // Unmapped packages are appended to any paging problem, for example "HTTP code (sayfa 2);
        // 3 paket eşlenemedi", and the result still has no FirstPageError.
        if (unmapped > 0)
        {
            // Eşlenemeyen paketler sorun olarak bildirilir.
            problem = problem is null
                ? $"{unmapped} paket eşlenemedi"
                : $"{problem}; {unmapped} paket eşlenemedi";
        }

        return new PackagePages(result, null, problem);
    }
    /// <summary>
    /// Acceptance sends the preparation time clamped to 1–180 minutes: 0 is sent as 1, and 240 as
    /// 180.
    /// </summary>
    public override async Task<ChannelResult> AcceptAsync(
        ChannelStoreContext ctx, DeliveryOrder order, int preparationMinutes,
        CancellationToken ct = default)
    {
        var (result, _) = await CallAsync(
            ctx,
            HttpMethod.Put,
            _ => $"/integrator/order/meal/suppliers/{_}/packages/picked",
            new { packageId = order.ChannelOrderId, preparationTime = Math.Clamp(preparationMinutes, 1, 180) },
            "trendyol.picked",
            ct).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Rejection and cancellation both use the unsupplied endpoint, so they behave identically for
    /// this channel.
    /// </summary>
    public override Task<ChannelResult> RejectAsync(
        ChannelStoreContext ctx, DeliveryOrder order, RejectReason reason, string? note,
        CancellationToken ct = default)
        => UnsuppliedAsync(ctx, order, reason, ct);

    public override Task<ChannelResult> CancelAsync(
        ChannelStoreContext ctx, DeliveryOrder order, RejectReason reason, string? note,
        CancellationToken ct = default)
        => UnsuppliedAsync(ctx, order, reason, ct);

    private async Task<ChannelResult> UnsuppliedAsync(
        ChannelStoreContext ctx, DeliveryOrder order, RejectReason reason, CancellationToken ct)
    {
        // unsupplied package item id'leri ister — sipariş çekilirken raporlanan değer.
        string[] items = order.ChannelData.TryGetValue("trendyol.packageItemIds", out var csv)
            ? csv.Split(',', StringSplitOptions.RemoveEmptyEntries)
            : Array.Empty<string>();
        // With no item ids, no request is sent; the failure is not retryable because retrying
        // cannot supply the missing ids.
        if (items.Length == 0)
        {
            return ChannelResult.Fail(
                "Trendyol iptali için packageItemId listesi yok (paket yeniden çekilmeli).",
                retryable: false);
        }

        var (result, _) = await CallAsync(
            ctx,
            HttpMethod.Put,
            _ => $"/integrator/order/meal/suppliers/{_}/packages/unsupplied",
            new { packageId = order.ChannelOrderId, itemIdList = items, reasonId = TrendyolMapper.MapReason(reason, order.Fulfillment) },
            "trendyol.unsupplied",
            ct).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Returns a skip result without any HTTP call.
    /// </summary>
    public override Task<ChannelResult> MarkPreparingAsync(
        ChannelStoreContext ctx, DeliveryOrder order, CancellationToken ct = default)
        => Task.FromResult(ChannelResult.Skip(
            "Trendyol'da kabul (Picking) hazırlığı da kapsar."));

    public override async Task<ChannelResult> MarkReadyAsync(
        ChannelStoreContext ctx, DeliveryOrder order, CancellationToken ct = default)
    {
        // Marking ready is reported as the package's invoiced state.
        var (result, _) = await CallAsync(
            ctx,
            HttpMethod.Put,
            _ => $"/integrator/order/meal/suppliers/{_}/packages/invoiced",
            new { packageId = order.ChannelOrderId },
            "trendyol.invoiced",
            ct).ConfigureAwait(false);
        return result;
    }

    public override async Task<ChannelResult> MarkOnTheWayAsync(
        ChannelStoreContext ctx, DeliveryOrder order, CancellationToken ct = default)
    {
        // manual-shipped yalnız kendi kuryesiyle çalışan restoranlar için.
        if (order.Fulfillment is not FulfillmentType.RestaurantCourier)
        {
            return ChannelResult.Skip(
                "manual-shipped yalnız kendi kuryesiyle çalışan restoranlar için.");
        }

        // The package id is escaped because it goes into the path segment, not the body.
        string id = Uri.EscapeDataString(order.ChannelOrderId);
        var (result, _) = await CallAsync(
            ctx,
            HttpMethod.Put,
            _ => $"/integrator/order/meal/suppliers/{_}/packages/{id}/manual-shipped",
            new { },
            "trendyol.shipped",
            ct).ConfigureAwait(false);
        return result;
    }

    public override Task<ChannelResult> MarkHandedToCourierAsync(
        ChannelStoreContext ctx, DeliveryOrder order, CancellationToken ct = default)
        => Task.FromResult(ChannelResult.Skip(
            "Trendyol kuryesinin teslim alışını (Shipped) Trendyol bildirir."));

    public override async Task<ChannelResult> MarkDeliveredAsync(
        ChannelStoreContext ctx, DeliveryOrder order, CancellationToken ct = default)
    {
        // Same restriction as MarkOnTheWayAsync; only restaurant-courier orders report delivery
        // manually.
        if (order.Fulfillment is not FulfillmentType.RestaurantCourier)
        {
            return ChannelResult.Skip(
                "manual-delivered yalnız kendi kuryesiyle çalışan restoranlar için.");
        }

        string id = Uri.EscapeDataString(order.ChannelOrderId);
        var (result, _) = await CallAsync(
            ctx,
            HttpMethod.Put,
            _ => $"/integrator/order/meal/suppliers/{_}/packages/{id}/manual-delivered",
            new { },
            "trendyol.delivered",
            ct).ConfigureAwait(false);
        return result;
    }

    public override async Task<ChannelResult> PushMenuAsync(
        ChannelStoreContext ctx, MenuSnapshot menu, CancellationToken ct = default)
    {
        // Mağaza kimliği sayısalsa her fiyat kalemine eklenir.
        long? storeId = long.TryParse(ctx.ChannelStoreId, NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var sid) ? sid : null;

        // Yalnız sayısal kanal ürün kimliği olan ürünler fiyatlandırılır.
        var items = new List<object>();
        foreach (var product in menu.AllProducts().Where(p => p.ChannelItemId is not null))
        {
            // Products with a non-numeric channel item id get no price, but they are still
            // included in the availability step below, which only requires the id to be non-null.
            if (long.TryParse(product.ChannelItemId, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var spu))
            {
                items.Add(storeId.HasValue
                    ? new { storeId = storeId.Value, spu, price = MoneyMath.Round(product.Price) }
                    : new { spu, price = MoneyMath.Round(product.Price) });
            }
        }

        string? lastBatch = null;
        // Prices go out in chunks of at most 1000 items; 2500 priced products produce requests of
        // 1000, 1000 and 500. With no priced products no price request is sent.
        foreach (var chunk in items.Chunk(MaxPriceItemsPerRequest))
        {
            var (raw, content) = await CallAsync(
                ctx,
                HttpMethod.Post,
                p => $"/integrator/product/meal/suppliers/{p}/products/price",
                new { items = chunk },
                "trendyol.price",
                ct).ConfigureAwait(false);

            // "tekrarlı" içeren 400 yanıtı hata sayılmaz; sonraki parçalarla devam edilir.
            if (!raw.Success && !(
                raw.HttpStatus == 400 && content is not null
                && content.Contains("tekrarlı", StringComparison.OrdinalIgnoreCase)))
            {
                return raw;
            }

            // Only successful chunks update the batch id, so the returned value is the batch id of
            // the last accepted chunk, or null if there was none.
            if (raw.Success && content is not null)
            {
                using var doc = JsonDocument.Parse(content);
                lastBatch = JsonX.Str(doc.RootElement, "batchRequestId");
            }
        }

        // Availability is set only after every price chunk went through; its failure replaces the
        // price result.
        var toggles = await SetItemAvailabilityAsync(ctx,
            menu.AllProducts()
                .Where(p => p.ChannelItemId is not null)
                .Select(p => new ItemAvailabilityChange
                {
                    PosProductCode = p.PosProductCode,
                    ChannelItemId = p.ChannelItemId,
                    IsAvailable = p.IsAvailable,
                })
                .ToList(),
            ct).ConfigureAwait(false);

        return toggles.Success ? ChannelResult.Ok(lastBatch) : toggles;
    }

    /// <summary>
    /// Ürün açma/kapama, ürün başına ayrı istekle (ACTIVE/PASSIVE). İlk başarısız
    /// istekte durur.
    /// </summary>
    public override async Task<ChannelResult> SetItemAvailabilityAsync(
        ChannelStoreContext ctx, IReadOnlyList<ItemAvailabilityChange> changes,
        CancellationToken ct = default)
    {
        // The store id is escaped once and reused for every product path.
        string store = Uri.EscapeDataString(ctx.ChannelStoreId);

        // Changes with a null or empty channel item id are skipped; an empty list sends nothing
        // and returns success.
        foreach (var change in changes.Where(
            c => !string.IsNullOrEmpty(c.ChannelItemId)))
        {
            string pid = Uri.EscapeDataString(change.ChannelItemId!);
            var (raw, _) = await CallAsync(
                ctx,
                HttpMethod.Put,
                _ => $"/integrator/product/meal/suppliers/{_}/stores/{store}/products/{pid}/status",
                new { status = change.IsAvailable ? "ACTIVE" : "PASSIVE" },
                "trendyol.product-status",
                ct).ConfigureAwait(false);

            // A 409 is checked before the general failure test, so it comes back marked retryable
            // with a 5-second default delay when the response gives none.
            if (raw.HttpStatus == 409)
            {
                // 409 geçici sayılır; yeniden denenir.
                return raw with { Retryable = true, RetryAfter = raw.RetryAfter ?? TimeSpan.FromSeconds(5) };
            }
            // Stopping here leaves the earlier items already changed, so a retry re-sends the
            // changes from the start of the list.
            if (!raw.Success)
            {
                return raw;
            }
        }

        return ChannelResult.Ok();
    }

    public override async Task<ChannelResult> SetStoreOpenAsync(
        ChannelStoreContext ctx, bool isOpen, TimeSpan? closeFor = null, CancellationToken ct = default)
    {
        // Yalnız OPEN/CLOSED gönderilir; closeFor kullanılmaz.
        string store = Uri.EscapeDataString(ctx.ChannelStoreId);
        // The status text is OPEN or CLOSED.
        var (raw, _) = await CallAsync(
            ctx,
            HttpMethod.Put,
            _ => $"/integrator/store/meal/suppliers/{_}/stores/{store}/status",
            new { status = isOpen ? "OPEN" : "CLOSED" },
            "trendyol.store-status",
            ct).ConfigureAwait(false);
        return raw;
    }
}
