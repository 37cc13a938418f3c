/*
 * Typed client calls for server info, device registration, sign-in, menu editing, floor layout and
 * order operations, each built from a route, an optional body, an optional approval PIN and an
 * optional idempotency token, then passed into a shared SendAsync. The private helpers Get, Post,
 * Put and Save fix the HTTP verb and mark the request as authenticated. Save chooses between
 * creating and updating, and Query assembles query strings from optional filters. Only the
 * server-info, registration, login-user and PIN-login calls pass authenticated: false, so those
 * are the calls available before a session exists.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.SystemInfo;
using Galvotec.Pos.Desktop.Infrastructure;

namespace Galvotec.Pos.Desktop.Services.Api;

public sealed partial class PosApiClient : IMenuBoardApi, IPosApi
{
    // ---- Server metadata ----

    public async Task<ServerInfoDto> GetServerInfoAsync(CancellationToken ct = default)
    {
        // The call is sent unauthenticated with a fixed five-second timeout, which is shorter than
        // the default used by every other call here.
        var info = await SendAsync<ServerInfoDto>(HttpMethod.Get, ClientRoutes.ServerInfo,
            body: null, pin: null, authenticated: false,
            timeout: TimeSpan.FromSeconds(5), configure: null,
            ct: ct).ConfigureAwait(false);
        // ProductVersion is preferred and Version is used only when ProductVersion is null; the
        // chosen value is handed to _features on every successful fetch.
        _features.Observe(info.ProductVersion ?? info.Version);
        return info;
    }

    // ---- Device registration ----

    public Task<RegisterDeviceResponse> RegisterDeviceAsync(RegisterDeviceRequest request, CancellationToken ct = default)
        => SendAsync<RegisterDeviceResponse>(HttpMethod.Post, ClientRoutes.RegisterDevice,
            body: request, pin: null, authenticated: false, ct: ct);

    /// <summary>
    /// The device proves itself with its id and secret as raw headers rather than a user session,
    /// because no one is logged in yet when the login user list is shown.
    /// </summary>
    public async Task<IReadOnlyList<LoginUserDto>> GetLoginUsersAsync(
        DeviceCredentials device, CancellationToken ct = default)
    {
        return await SendAsync<List<LoginUserDto>>(HttpMethod.Get, ClientRoutes.LoginUsers, null, null,
            authenticated: false,
            configure: r =>
            {
                // TryAddWithoutValidation skips header-format checks, so the values go out exactly
                // as given.
                r.Headers.TryAddWithoutValidation("x-device-id", device.DeviceId.ToString());
                r.Headers.TryAddWithoutValidation("x-device-secret", device.DeviceSecret);
            },
            ct: ct).ConfigureAwait(false);
    }

    // ---- Auth ----

    public Task<LoginResponse> PinLoginAsync(PinLoginRequest request, CancellationToken ct = default)
        => SendAsync<LoginResponse>(HttpMethod.Post, ClientRoutes.Login, request, pin: null, authenticated: false, ct: ct);

    /// <summary>
    /// This goes through Post, so unlike PinLoginAsync it sends authenticated: true and needs an
    /// existing session.
    /// </summary>
    public Task<LoginResponse> ChangePinAsync(ChangePinRequest request, CancellationToken ct = default)
        => Post<LoginResponse>(ClientRoutes.ChangePin, request, ct);

    /// <summary>
    /// The request is sent with the current session's authentication, and no approval PIN header is
    /// attached, since Post is called without a pin.
    /// </summary>
    public Task<VerifyApprovalResponse> VerifyApprovalAsync(VerifyApprovalRequest request, CancellationToken ct = default)
        => Post<VerifyApprovalResponse>(ClientRoutes.VerifyApproval, request, ct);

    // ---- Menu ----

    public async Task<MenuFetchResult> GetMenuSnapshotAsync(string? etag, CancellationToken ct = default)
    {
        // The non-generic SendAsync returns the raw response so a 304 can be checked before any
        // body parsing, and using disposes it after the content is read.
        using var response = await SendAsync(HttpMethod.Get, ClientRoutes.MenuSnapshot,
            pin: null, authenticated: true,
            configure: r =>
            {
                // An etag that fails to parse is dropped silently, which turns the request into a
                // full, unconditional fetch instead of an error.
                if (!string.IsNullOrEmpty(etag) &&
                    EntityTagHeaderValue.TryParse(etag, out var tag))
                {
                    // If-None-Match lets the server answer 304 when the caller's cached snapshot
                    // is still current.
                    r.Headers.IfNoneMatch.Add(tag);
                }
            }, ct: ct).ConfigureAwait(false);

        // On 304 the caller's own etag is returned unchanged together with a null Snapshot, so
        // callers must check NotModified before using Snapshot.
        if (response.StatusCode == HttpStatusCode.NotModified)
        {
            return new MenuFetchResult(NotModified: true, Snapshot: null, ETag: etag);
        }

        // Deserialised with PosJson.Options so property naming matches the other calls;
        // ReadFromJsonAsync can return null for a JSON null body.
        var snapshot = await response.Content.ReadFromJsonAsync<MenuSnapshotDto>(PosJson.Options, ct)
            .ConfigureAwait(false);
        // The new ETag comes from the response header and is null when the server sends none; that
        // null etag leads to an unconditional request next time.
        return new MenuFetchResult(NotModified: false, Snapshot: snapshot,
            ETag: response.Headers.ETag?.ToString());
    }

    /// <summary>
    /// The await is needed because Task&lt;List&lt;T&gt;&gt; does not convert to
    /// Task&lt;IReadOnlyList&lt;T&gt;&gt;, even though List&lt;T&gt; implements the interface.
    /// </summary>
    public async Task<IReadOnlyList<CategoryDto>> GetCategoriesAsync(CancellationToken ct = default)
        => await Get<List<CategoryDto>>(ClientRoutes.MenuCategories, ct).ConfigureAwait(false);

    /// <summary>
    /// A null id creates the category; a non-null id updates it (see Save).
    /// </summary>
    public Task<CategoryDto> SaveCategoryAsync(Guid? id, CategoryRequest request, CancellationToken ct = default)
        => Save<CategoryDto>(ClientRoutes.MenuCategories, id, request, ct);

    public async Task<IReadOnlyList<ProductDto>> GetProductsAsync(CancellationToken ct = default)
    {
        // Menu editing needs the full catalog, not just the first page.
        var all = new List<ProductDto>();
        // The loop is capped at 100 pages of 200, so at most 20,000 active products are returned
        // and anything beyond that is cut off without notice. For example, 450 products take pages
        // 1, 2 and 3, and the loop stops after page 3 reports no next page.
        for (var page = 1; page <= 100; page++)
        {
            // The isActive=true filter means inactive products never appear in this list.
            var result = await Get<PagedResult<ProductDto>>(
                ClientRoutes.MenuProducts
                    + Query(("isActive", "true"), ("page", page.ToString(CultureInfo.InvariantCulture)),
                        ("pageSize", 200.ToString(CultureInfo.InvariantCulture))), ct).ConfigureAwait(false);
            all.AddRange(result.Items);
            // Stopping on HasNext, not on an empty page, avoids one extra request after the last
            // page.
            if (!result.HasNext) break;
        }
        return all;
    }

    /// <summary>
    /// Product, tax-rate and modifier-group saves follow the same create-or-update rule as
    /// categories.
    /// </summary>
    public Task<ProductDto> SaveProductAsync(Guid? id, ProductRequest request, CancellationToken ct = default)
        => Save<ProductDto>(ClientRoutes.MenuProducts, id, request, ct);

    /// <summary>
    /// The await converts the list to IReadOnlyList, in the same way as GetCategoriesAsync.
    /// </summary>
    public async Task<IReadOnlyList<TaxRateDto>> GetTaxRatesAsync(CancellationToken ct = default)
        => await Get<List<TaxRateDto>>(ClientRoutes.MenuTaxRates, ct).ConfigureAwait(false);

    public Task<TaxRateDto> SaveTaxRateAsync(Guid? id, TaxRateRequest request, CancellationToken ct = default)
        => Save<TaxRateDto>(ClientRoutes.MenuTaxRates, id, request, ct);

    /// <summary>
    /// Modifier groups come back as a plain list, unlike products, which are paged.
    /// </summary>
    public async Task<IReadOnlyList<ModifierGroupDto>> GetModifierGroupsAsync(CancellationToken ct = default)
        => await Get<List<ModifierGroupDto>>(ClientRoutes.MenuModifierGroups, ct).ConfigureAwait(false);

    public Task<ModifierGroupDto> SaveModifierGroupAsync(Guid? id, ModifierGroupRequest request,
        CancellationToken ct = default)
        => Save<ModifierGroupDto>(ClientRoutes.MenuModifierGroups, id, request, ct);

    // ---- Floor ----

    public Task<FloorDto> GetFloorAsync(CancellationToken ct = default)
        => Get<FloorDto>(ClientRoutes.Floor, ct);

    /// <summary>
    /// Areas and tables are saved independently; a table's area link is whatever the request
    /// carries.
    /// </summary>
    public Task<AreaDto> SaveAreaAsync(Guid? id, AreaRequest request, CancellationToken ct = default)
        => Save<AreaDto>(ClientRoutes.FloorAreas, id, request, ct);

    /// <summary>
    /// A null id creates the table; otherwise the id is appended to the tables route and sent as a
    /// PUT.
    /// </summary>
    public Task<TableDto> SaveTableAsync(Guid? id, TableRequest request, CancellationToken ct = default)
        => Save<TableDto>(ClientRoutes.FloorTables, id, request, ct);

    /// <summary>
    /// SendAsync is called directly here, so the empty object stands in for the body that Post
    /// would otherwise substitute, and any response body is ignored.
    /// </summary>
    public Task CancelReservationAsync(Guid tableId, CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, ClientRoutes.TableCancelReservation(tableId), new { }, pin: null,
            authenticated: true, ct: ct);

    // ---- Orders ----

    public Task<PagedResult<OrderSummaryDto>> GetOrdersAsync(OrderQuery q, CancellationToken ct = default)
        => Get<PagedResult<OrderSummaryDto>>(
            ClientRoutes.Orders + Query(
                ("status", q.Status?.ToString()),
                ("type", q.Type?.ToString()),
                ("businessDate", q.BusinessDate.HasValue ? Day(q.BusinessDate.Value) : null),
                ("tableId", q.TableId?.ToString()),
                ("openOnly", q.OpenOnly?.ToString().ToLowerInvariant()),
                ("page", q.Page?.ToString(CultureInfo.InvariantCulture)),
                ("pageSize", q.PageSize?.ToString(CultureInfo.InvariantCulture))), ct);

    /// <summary>
    /// Fetches one order by id without the paging wrapper used by the order list.
    /// </summary>
    public Task<OrderDto> GetOrderAsync(Guid orderId, CancellationToken ct = default)
        => Get<OrderDto>(ClientRoutes.Order(orderId), ct);

    /// <summary>
    /// The optional idempotency token is forwarded so that a retried open can be recognised as the
    /// same request.
    /// </summary>
    public Task<OrderDto> OpenOrderAsync(OpenOrderRequest request, IdempotencyToken? idem = null,
        CancellationToken ct = default)
        => Post<OrderDto>(ClientRoutes.Orders,
            request, ct, idempotencyToken: idem);

    /// <summary>
    /// Adding lines accepts an idempotency token as well, so a repeated submission can carry the
    /// same token.
    /// </summary>
    public Task<OrderDto> AddLinesAsync(Guid orderId, AddLinesRequest request, IdempotencyToken? idem = null,
        CancellationToken ct = default)
        => Post<OrderDto>(ClientRoutes.OrderLines(orderId),
            request, ct, idempotencyToken: idem);

    /// <summary>
    /// PATCH is used with neither an approval PIN nor an idempotency token, unlike the void, comp
    /// and discount calls.
    /// </summary>
    public Task<OrderDto> UpdateLineAsync(Guid orderId, Guid lineId, UpdateLineRequest request,
        CancellationToken ct = default)
        => SendAsync<OrderDto>(HttpMethod.Patch, ClientRoutes.OrderLine(orderId, lineId), request,
            pin: null, authenticated: true, ct: ct);

    /// <summary>
    /// The approval PIN travels in Post's pin parameter, separate from the body, and an idempotency
    /// token may be attached too.
    /// </summary>
    public Task<OrderDto> VoidLineAsync(Guid orderId, Guid lineId, VoidLineRequest request,
        string? approvalPin, IdempotencyToken? idem = null, CancellationToken ct = default)
        => Post<OrderDto>(ClientRoutes.OrderLineVoid(orderId, lineId),
            request, ct, approvalPin, idempotencyToken: idem);

    /// <summary>
    /// Comping and discounting pass the approval PIN but take no idempotency token.
    /// </summary>
    public Task<OrderDto> CompLineAsync(Guid orderId, Guid lineId, CompRequest request,
        string? approvalPin, CancellationToken ct = default)
        => Post<OrderDto>(ClientRoutes.OrderLineComp(orderId, lineId),
            request, ct, approvalPin);

    public Task<OrderDto> DiscountLineAsync(Guid orderId, Guid lineId, DiscountRequest request,
        string? approvalPin, CancellationToken ct = default)
        => Post<OrderDto>(ClientRoutes.OrderLineDiscount(orderId, lineId),
            request, ct, approvalPin);

    public Task<OrderDto> DiscountOrderAsync(Guid orderId, DiscountRequest request,
        string? approvalPin, CancellationToken ct = default)
        => Post<OrderDto>(ClientRoutes.OrderDiscount(orderId),
            request, ct, approvalPin);

    /// <summary>
    /// Uncomp uses DELETE on the same route that CompLineAsync posts to, with no body.
    /// </summary>
    public Task<OrderDto> UncompLineAsync(Guid orderId, Guid lineId,
        string? approvalPin, CancellationToken ct = default)
        => SendAsync<OrderDto>(HttpMethod.Delete, ClientRoutes.OrderLineComp(orderId, lineId),
            body: null, pin: approvalPin, authenticated: true, ct: ct);

    /// <summary>
    /// Removing a discount likewise uses DELETE on the route the discount was posted to.
    /// </summary>
    public Task<OrderDto> RemoveLineDiscountAsync(Guid orderId, Guid lineId,
        string? approvalPin, CancellationToken ct = default)
        => SendAsync<OrderDto>(HttpMethod.Delete, ClientRoutes.OrderLineDiscount(orderId, lineId),
            body: null, pin: approvalPin, authenticated: true, ct: ct);

    /// <summary>
    /// The order-level discount is removed with DELETE on the order discount route, carrying the
    /// approval PIN and no body.
    /// </summary>
    public Task<OrderDto> RemoveOrderDiscountAsync(Guid orderId, string? approvalPin, CancellationToken ct = default)
        => SendAsync<OrderDto>(HttpMethod.Delete, ClientRoutes.OrderDiscount(orderId),
            body: null, pin: approvalPin, authenticated: true, ct: ct);

    /// <summary>
    /// The service-charge path is built by appending "/service-charge" to the order route rather
    /// than taken from ClientRoutes.
    /// </summary>
    public Task<OrderDto> SetServiceChargeAsync(Guid orderId, ServiceChargeRequest request,
        string? approvalPin, CancellationToken ct = default)
        => Put<OrderDto>(ClientRoutes.Order(orderId) + "/service-charge",
            request, ct, approvalPin);

    /// <summary>
    /// The null body is turned into an empty JSON object by Post.
    /// </summary>
    public Task<OrderDto> ReprintKitchenTicketsAsync(Guid orderId, CancellationToken ct = default)
        => Post<OrderDto>(ClientRoutes.Order(orderId) + "/kitchen-reprint",
            null, ct);

    /// <summary>
    /// Sending to the kitchen accepts an idempotency token so that a retry can carry the same
    /// token.
    /// </summary>
    public Task<OrderDto> SendToKitchenAsync(Guid orderId, IdempotencyToken? idem = null,
        CancellationToken ct = default)
        => Post<OrderDto>(ClientRoutes.OrderSend(orderId),
            null, ct, idempotencyToken: idem);

    /// <summary>
    /// Only the enabled flag is wrapped into a request; the server's returned settings are passed
    /// back.
    /// </summary>
    public Task<TableRentSettingsDto> SetTableRentAsync(bool enabled, CancellationToken ct = default)
        => Put<TableRentSettingsDto>(ClientRoutes.SettingsTableRent,
            new TableRentSettingsRequest { Enabled = enabled }, ct);

    /// <summary>
    /// The approval PIN defaults to null here, so a time charge can be sent without one.
    /// </summary>
    public Task<OrderDto> TimeChargeAsync(Guid orderId, TimeChargeRequest request,
        string? approvalPin = null, IdempotencyToken? idem = null, CancellationToken ct = default)
        => Post<OrderDto>(ClientRoutes.OrderTimeCharge(orderId),
            request, ct, approvalPin, idempotencyToken: idem);

    /// <summary>
    /// For move, merge, split and change-waiter the approval PIN is a non-nullable parameter, so
    /// callers must always supply one.
    /// </summary>
    public Task<OrderDto> MoveOrderAsync(Guid orderId, MoveOrderRequest request, string approvalPin,
        CancellationToken ct = default)
        => Post<OrderDto>(ClientRoutes.OrderMove(orderId),
            request, ct, approvalPin);

    public Task<OrderDto> MergeOrderAsync(Guid orderId, MergeOrderRequest request, string approvalPin,
        CancellationToken ct = default)
        => Post<OrderDto>(ClientRoutes.OrderMerge(orderId),
            request, ct, approvalPin);

    public Task<OrderDto> SplitToOrderAsync(Guid orderId, SplitToOrderRequest request, string approvalPin,
        CancellationToken ct = default)
        => Post<OrderDto>(ClientRoutes.OrderSplit(orderId),
            request, ct, approvalPin);

    /// <summary>
    /// The preview sends no approval PIN, unlike SplitToOrderAsync.
    /// </summary>
    public Task<SplitPreviewResponse> SplitPreviewAsync(Guid orderId, SplitPreviewRequest request,
        CancellationToken ct = default)
        => Post<SplitPreviewResponse>(ClientRoutes.OrderSplitPreview(orderId), request, ct);

    public Task<OrderDto> ChangeWaiterAsync(Guid orderId, ChangeWaiterRequest request, string approvalPin,
        CancellationToken ct = default)
        => Put<OrderDto>(ClientRoutes.OrderWaiter(orderId),
            request, ct, approvalPin);

    /// <summary>
    /// This overload adds no print flag.
    /// </summary>
    public Task<OrderDto> RequestBillAsync(Guid orderId, CancellationToken ct = default)
        => Post<OrderDto>(ClientRoutes.OrderRequestBill(orderId),
            null, ct);

    /// <summary>
    /// With print set to true, "?print=true" is appended; with false the request is the same as the
    /// other overload.
    /// </summary>
    public Task<OrderDto> RequestBillAsync(Guid orderId, bool print, CancellationToken ct = default)
        => Post<OrderDto>(
            ClientRoutes.OrderRequestBill(orderId) + (print ? "?print=true" : string.Empty),
            null, ct);

    // ---- Core plumbing ----

    private Task<T> Get<T>(string path, CancellationToken ct)
        => SendAsync<T>(HttpMethod.Get, path, null, null, authenticated: true, ct: ct);

    /// <summary>
    /// A null id means POST to path to create the item; otherwise PUT to path/id, for example
    /// "categories/3f2a…" when updating.
    /// </summary>
    private Task<T> Save<T>(string path, Guid? id, object request, CancellationToken ct)
        => id is null
            ? Post<T>(path, request, ct)
            : Put<T>($"{path}/{id}", request, ct);

    /// <summary>
    /// A null body is replaced with an empty object, so every POST carries a JSON body, while PUT
    /// and DELETE calls may have none.
    /// </summary>
    private Task<TResponse> Post<TResponse>(string path, object? body, CancellationToken ct,
        string? pin = null, TimeSpan? timeout = null, IdempotencyToken? idempotencyToken = null)
        => SendAsync<TResponse>(HttpMethod.Post, path, body ?? new { }, pin, authenticated: true,
            timeout: timeout, configure: null, ct: ct, idempotencyToken: idempotencyToken);

    /// <summary>
    /// Put keeps a null body as it is and offers neither a timeout nor an idempotency token.
    /// </summary>
    private Task<TResponse> Put<TResponse>(string path, object? body, CancellationToken ct, string? pin = null)
        => SendAsync<TResponse>(HttpMethod.Put, path, body, pin, authenticated: true, ct: ct);

    /// <summary>
    /// Pairs whose value is null or empty are skipped. For example, ("status", null) and ("page",
    /// "2") give "?page=2", and if every value is empty the result is "" so the path is unchanged.
    /// </summary>
    private static string Query(params (string Key, string? Value)[] pairs)
    {
        var sb = new StringBuilder();
        foreach (var (key, value) in pairs)
        {
            if (string.IsNullOrEmpty(value)) continue;
            // The first included pair gets '?' and later ones get '&'; only values are escaped, so
            // keys must already be safe for a URL.
            sb.Append(sb.Length == 0 ? '?' : '&').Append(key).Append('=').Append(Uri.EscapeDataString(value));
        }
        return sb.ToString();
    }

    // Invariant-culture formatting anywhere a localized format string could
    // silently turn this into an unparseable server query parameter.
    private static string Day(DateOnly d) => d.ToString(DateOnlyFormat, CultureInfo.InvariantCulture);
}
