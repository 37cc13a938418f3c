/*
 * Maps promotion, coupon, QR menu, QR table request, fiscal close, backup passphrase, courier and
 * import operations onto HTTP calls to the POS server. Each method builds a route from
 * ClientRoutes or a small route helper and hands it to the partial class's shared GetAsync,
 * PostAsync, PutAsync, SendJsonAsync, SendAsync or FetchBinaryAsync helpers. Order changes that
 * need a manager pass an approval PIN, and slow operations such as coupon generation, image
 * uploads and imports pass a longer timeout. Closing an order is the only call here that inspects
 * the status code itself: it sends a static wait setting as a Prefer header and reads the reply as
 * either a fiscal job or the closed order.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Backup;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Import;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Contracts.QrMenu;

namespace Galvotec.Pos.Desktop.Services.Api;

public sealed partial class PosApiClient : IMenuBoardApi, IPosApi
{
    /// <summary>
    /// Each bound is formatted only when it has a value; a missing bound is passed to Query as a
    /// null value rather than as a formatted date.
    /// </summary>
    public Task<PromotionReportDto> GetPromotionReportAsync(DateOnly? from, DateOnly? to, CancellationToken ct = default)
        => GetAsync<PromotionReportDto>(ClientRoutes.PromotionsReport + Query(
            (QueryKeys.From, from.HasValue ? FormatDate(from.Value) : null), (QueryKeys.To, to.HasValue ? FormatDate(to.Value) : null)), ct);

    /// <summary>
    /// Generating a batch of coupons can be slow on the server, so this call gets a 60 second
    /// timeout instead of the default.
    /// </summary>
    public Task<IReadOnlyList<CouponDto>> GenerateCouponsAsync(Guid promotionId, GenerateCouponsRequest request, CancellationToken ct = default)
        => PostAsync<IReadOnlyList<CouponDto>>(RouteOf(ClientRoutes.PromotionCouponsGenerate, promotionId), request, ct,
            timeout: TimeSpan.FromSeconds(60));

    public Task<IReadOnlyList<CouponDto>> GetCouponsAsync(Guid promotionId, CancellationToken ct = default)
        => GetAsync<IReadOnlyList<CouponDto>>(RouteOf(ClientRoutes.PromotionCoupons, promotionId), ct);

    /// <summary>
    /// Returns the CSV export as raw bytes without parsing it. The using disposes the response only
    /// after the body has been fully read.
    /// </summary>
    public async Task<byte[]> GetCouponsCsvAsync(Guid promotionId, CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, RouteOf(ClientRoutes.PromotionCouponsCsv, promotionId), null, null, isStaff: true, ct: ct).ConfigureAwait(false);
        return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The code travels in a JSON body, not in the route or query string.
    /// </summary>
    public Task<CouponValidationDto> ValidateCouponAsync(string code, CancellationToken ct = default)
        => PostAsync<CouponValidationDto>(ClientRoutes.PromotionsValidate, new CouponValidateRequest { Code = code }, ct);

    public Task<OrderPromotionsDto> GetOrderPromotionsAsync(Guid orderId, CancellationToken ct = default)
        => GetAsync<OrderPromotionsDto>(RouteOf(ClientRoutes.PromotionsOrder, orderId), ct);

    /// <summary>
    /// Uses PUT on the same coupon route that RemoveOrderCouponAsync deletes. Each of these order
    /// calls returns the recalculated promotions for the order.
    /// </summary>
    public Task<OrderPromotionsDto> SetOrderCouponAsync(Guid orderId, string code, CancellationToken ct = default)
        => PutAsync<OrderPromotionsDto>(RouteOf(ClientRoutes.PromotionsOrderCoupon, orderId), new OrderCouponRequest { Code = code }, ct);

    /// <summary>
    /// DELETE with no body goes through SendJsonAsync directly, because these helpers only cover
    /// GET, POST and PUT.
    /// </summary>
    public Task<OrderPromotionsDto> RemoveOrderCouponAsync(Guid orderId, CancellationToken ct = default)
        => SendJsonAsync<OrderPromotionsDto>(HttpMethod.Delete, RouteOf(ClientRoutes.PromotionsOrderCoupon, orderId), null, null, isStaff: true, ct: ct);

    /// <summary>
    /// Both promotion ids go into the route. The approval PIN is handed to PostAsync separately
    /// from the body, and the reason may be null.
    /// </summary>
    public Task<OrderPromotionsDto> RemoveOrderPromotionAsync(Guid orderId, Guid promotionId, string? reason, string approvalPin, CancellationToken ct = default)
        => PostAsync<OrderPromotionsDto>(RouteOf(ClientRoutes.PromotionsOrderSuppress, orderId, promotionId),
            new SuppressPromotionRequest { Reason = reason }, ct, approvalPin);

    /// <summary>
    /// The body is null because the route alone identifies what to restore, but the approval PIN is
    /// still required.
    /// </summary>
    public Task<OrderPromotionsDto> RestoreOrderPromotionAsync(Guid orderId, Guid promotionId, string approvalPin, CancellationToken ct = default)
        => PostAsync<OrderPromotionsDto>(RouteOf(ClientRoutes.PromotionsOrderRestore, orderId, promotionId), null, ct, approvalPin);

    /// <summary>
    /// Applying a staff discount needs an approval PIN, while ClearStaffDiscountAsync below sends
    /// none.
    /// </summary>
    public Task<OrderPromotionsDto> SetStaffDiscountAsync(Guid orderId, Guid staffUserId, string approvalPin, CancellationToken ct = default)
        => PutAsync<OrderPromotionsDto>(RouteOf(ClientRoutes.PromotionsOrderStaffDiscount, orderId),
            new StaffDiscountRequest { StaffUserId = staffUserId }, ct, approvalPin);

    public Task<OrderPromotionsDto> ClearStaffDiscountAsync(Guid orderId, CancellationToken ct = default)
        => SendJsonAsync<OrderPromotionsDto>(HttpMethod.Delete, RouteOf(ClientRoutes.PromotionsOrderStaffDiscount, orderId),
            null, null, isStaff: true, ct: ct);

    /// <summary>
    /// Gets a 30 second timeout, longer than most calls here, while the server resolves the scanned
    /// QR token into a member.
    /// </summary>
    public Task<OrderPromotionsDto> SetLoyaltyMemberAsync(Guid orderId, string qrToken, CancellationToken ct = default)
        => PostAsync<OrderPromotionsDto>(RouteOf(ClientRoutes.PromotionsOrderLoyaltyMember, orderId),
            new LoyaltyMemberPromotionRequest { QrToken = qrToken }, ct,
            timeout: TimeSpan.FromSeconds(30));

    public Task<OrderPromotionsDto> ClearLoyaltyMemberAsync(Guid orderId, CancellationToken ct = default)
        => SendJsonAsync<OrderPromotionsDto>(HttpMethod.Delete, RouteOf(ClientRoutes.PromotionsOrderLoyaltyMember, orderId),
            null, null, isStaff: true, ct: ct);

    public Task<OrderPromotionsDto> RecalculateOrderPromotionsAsync(Guid orderId, CancellationToken ct = default)
        => PostAsync<OrderPromotionsDto>(RouteOf(ClientRoutes.PromotionsOrderRecalculate, orderId), null, ct);

    public Task<QrMenuStatusDto> GetQrMenuStatusAsync(CancellationToken ct = default)
        => GetAsync<QrMenuStatusDto>(ClientRoutes.QrMenuStatus, ct);

    /// <summary>
    /// Sends an empty JSON object as the body and uses BinaryTimeout, the same timeout the image
    /// uploads use.
    /// </summary>
    public Task<QrMenuStatusDto> PublishQrMenuAsync(CancellationToken ct = default)
        => PostAsync<QrMenuStatusDto>(ClientRoutes.QrMenuPublish, new { }, ct, timeout: BinaryTimeout);

    public Task<QrMenuSettingsDto> GetQrMenuSettingsAsync(CancellationToken ct = default)
        => GetAsync<QrMenuSettingsDto>(ClientRoutes.QrMenuSettings, ct);

    public Task<QrMenuSettingsDto> SaveQrMenuSettingsAsync(QrMenuSettingsRequest request, CancellationToken ct = default)
        => PutAsync<QrMenuSettingsDto>(ClientRoutes.QrMenuSettings, request, ct);

    /// <summary>
    /// The slug is sent as a query parameter, so availability can be checked before the settings
    /// are saved.
    /// </summary>
    public Task<QrMenuSlugCheckDto> CheckQrMenuSlugAsync(string slug, CancellationToken ct = default)
        => GetAsync<QrMenuSlugCheckDto>(ClientRoutes.QrMenuSlugCheck + Query((QueryKeys.Slug, slug)), ct);

    public Task<QrMenuSettingsDto> UploadQrMenuLogoAsync(QrMenuImageUploadRequest request, CancellationToken ct = default)
        => SendJsonAsync<QrMenuSettingsDto>(HttpMethod.Put, ClientRoutes.QrMenuLogo, request, null, isStaff: true, timeout: BinaryTimeout, ct: ct);

    public Task DeleteQrMenuLogoAsync(CancellationToken ct = default)
        => SendJsonAsync(HttpMethod.Delete, ClientRoutes.QrMenuLogo, null, null, isStaff: true, ct: ct);

    public Task<byte[]> GetQrMenuLogoAsync(CancellationToken ct = default)
        => FetchBinaryAsync(ClientRoutes.QrMenuLogo, ct);

    /// <summary>
    /// The method is async because Task&lt;List&lt;T&gt;&gt; cannot be returned as
    /// Task&lt;IReadOnlyList&lt;T&gt;&gt;. Awaiting the list and returning it lets the implicit
    /// conversion apply.
    /// </summary>
    public async Task<IReadOnlyList<QrMenuProductDto>> GetQrMenuProductsAsync(CancellationToken ct = default)
        => await GetAsync<List<QrMenuProductDto>>(ClientRoutes.QrMenuProducts, ct).ConfigureAwait(false);

    public Task<QrMenuProductDto> SaveQrMenuProductAsync(Guid productId, QrMenuProductRequest request, CancellationToken ct = default)
        => PutAsync<QrMenuProductDto>(QrMenuRoutes.Product(productId), request, ct);

    public Task<QrMenuProductDto> SetQrMenuSoldOutAsync(Guid productId, bool soldOut, CancellationToken ct = default)
        => PostAsync<QrMenuProductDto>(QrMenuRoutes.ProductSoldOut(productId), new QrMenuSoldOutRequest { SoldOut = soldOut }, ct);

    /// <summary>
    /// Image uploads send the image inside a JSON request, so they use BinaryTimeout to allow for
    /// the larger body.
    /// </summary>
    public Task<QrMenuProductDto> UploadQrMenuImageAsync(Guid productId, QrMenuImageUploadRequest request, CancellationToken ct = default)
        => SendJsonAsync<QrMenuProductDto>(HttpMethod.Put, QrMenuRoutes.ProductImage(productId), request, null, isStaff: true, timeout: BinaryTimeout, ct: ct);

    public Task DeleteQrMenuImageAsync(Guid productId, CancellationToken ct = default)
        => SendJsonAsync(HttpMethod.Delete, QrMenuRoutes.ProductImage(productId), null, null, isStaff: true, ct: ct);

    /// <summary>
    /// Image downloads go through FetchBinaryAsync rather than JSON deserialization.
    /// </summary>
    public Task<byte[]> GetQrMenuImageAsync(Guid productId, CancellationToken ct = default)
        => FetchBinaryAsync(QrMenuRoutes.ProductImage(productId), ct);

    public async Task<IReadOnlyList<QrMenuTableQrDto>> GetQrMenuTablesAsync(CancellationToken ct = default)
        => await GetAsync<List<QrMenuTableQrDto>>(ClientRoutes.QrMenuTables, ct).ConfigureAwait(false);

    public async Task<IReadOnlyList<QrTableRequestDto>> GetQrRequestsAsync(CancellationToken ct = default)
        => await GetAsync<List<QrTableRequestDto>>(ClientRoutes.QrRequests, ct).ConfigureAwait(false);

    public Task<QrTableRequestDto> AcceptQrRequestAsync(Guid id, QrRequestAcceptRequest request, CancellationToken ct = default)
        => PostAsync<QrTableRequestDto>(QrRequestRoutes.Accept(id), request, ct);

    public Task<QrTableRequestDto> RejectQrRequestAsync(Guid id, QrRequestRejectRequest request, CancellationToken ct = default)
        => PostAsync<QrTableRequestDto>(QrRequestRoutes.Reject(id), request, ct);

    /// <summary>
    /// Posts an empty object; the route alone carries the id of the request being marked.
    /// </summary>
    public Task<QrTableRequestDto> MarkQrRequestSeenAsync(Guid id, CancellationToken ct = default)
        => PostAsync<QrTableRequestDto>(QrRequestRoutes.Seen(id), new { }, ct);

    public Task<QrRequestSettingsDto> GetQrRequestSettingsAsync(CancellationToken ct = default)
        => GetAsync<QrRequestSettingsDto>(ClientRoutes.QrRequestSettings, ct);

    public Task<QrRequestSettingsDto> SaveQrRequestSettingsAsync(QrRequestSettingsRequest request, CancellationToken ct = default)
        => PutAsync<QrRequestSettingsDto>(ClientRoutes.QrRequestSettings, request, ct);

    public async Task<IReadOnlyList<QrMenuCategoryDto>> GetQrMenuCategoriesAsync(CancellationToken ct = default)
        => await GetAsync<List<QrMenuCategoryDto>>(ClientRoutes.QrMenuCategories, ct).ConfigureAwait(false);

    /// <summary>
    /// The category image route comes from QrRequestRoutes, and the same route serves upload,
    /// delete and download.
    /// </summary>
    public Task<QrMenuCategoryDto> UploadQrMenuCategoryImageAsync(Guid categoryId, QrMenuCategoryImageRequest request, CancellationToken ct = default)
        => SendJsonAsync<QrMenuCategoryDto>(HttpMethod.Put, QrRequestRoutes.CategoryImage(categoryId), request, null,
            isStaff: true, timeout: BinaryTimeout, ct: ct);

    public Task DeleteQrMenuCategoryImageAsync(Guid categoryId, CancellationToken ct = default)
        => SendJsonAsync(HttpMethod.Delete, QrRequestRoutes.CategoryImage(categoryId), null, null, isStaff: true, ct: ct);

    public Task<byte[]> GetQrMenuCategoryImageAsync(Guid categoryId, CancellationToken ct = default)
        => FetchBinaryAsync(QrRequestRoutes.CategoryImage(categoryId), ct);

    /// <summary>
    /// From and To are always sent, formatted with DateFormat. Category and hour filters use ?. and
    /// become null when they are not set, for example a query with no FromHour passes null for that
    /// key.
    /// </summary>
    public Task<QrMenuStatsDto> GetQrMenuStatsAsync(QrMenuStatsQuery query, CancellationToken ct = default)
        => GetAsync<QrMenuStatsDto>(ClientRoutes.QrMenuStats + Query(
            (QueryKeys.From, query.From.ToString(DateFormat)),
            (QueryKeys.To, query.To.ToString(DateFormat)),
            (QueryKeys.CategoryId, query.CategoryId?.ToString()),
            (QueryKeys.FromHour, query.FromHour?.ToString()),
            (QueryKeys.ToHour, query.ToHour?.ToString())), ct);

    /// <summary>
    /// The typed result of PostAsync&lt;object&gt; is discarded, and callers only see whether the
    /// call completed.
    /// </summary>
    public Task ApplyQrMenuOrderAsync(QrMenuApplyOrderRequest request, CancellationToken ct = default)
        => PostAsync<object>(ClientRoutes.QrMenuApplyOrder, request, ct);

    /// <summary>
    /// Static, so one value is shared by every PosApiClient instance, and a change applies to all
    /// later closes. The setter stores any value, including a negative one, and the clamping
    /// happens only when the header is built.
    /// </summary>
    public static int FiscalPreferWaitSeconds
    {
        get => _fiscalPreferWaitSeconds;
        set => _fiscalPreferWaitSeconds = value;
    }

    /// <summary>
    /// This builds the Prefer header as "wait=" followed by the preferred wait in
    /// seconds, formatted with the invariant culture so the digits never depend on the locale.
    /// Negative settings are clamped, so a value of -5 sends 0. TryAddWithoutValidation is used
    /// because the value is a custom string.
    /// </summary>
    private static void AddFiscalWaitPreference(HttpRequestMessage r)
        => r.Headers.TryAddWithoutValidation(HeaderKeys.Prefer, PreferWaitPrefix + Math.Max(0, FiscalPreferWaitSeconds)
            .ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// The route template is filled with the order id through string.Format using the invariant
    /// culture. The 15 second timeout keeps status polling short.
    /// </summary>
    public Task<OrderFiscalStatusDto> GetOrderFiscalStatusAsync(Guid orderId, CancellationToken ct = default)
        => SendJsonAsync<OrderFiscalStatusDto>(HttpMethod.Get,
            string.Format(CultureInfo.InvariantCulture, ClientRoutes.OrderFiscalStatus, orderId), null, null,
            isStaff: true, timeout: TimeSpan.FromSeconds(15), ct: ct);

    /// <summary>
    /// Uses PaymentTimeout rather than the default timeout, since the close may wait on the fiscal
    /// device before replying.
    /// </summary>
    public async Task<CloseOrderOutcome> CloseOrderWithJobAsync(Guid orderId, IdempotencyToken? idem = null, CancellationToken ct = default)
    {
        // The request goes through AddFiscalWaitPreference to ask the server to wait for the fiscal device. The
        // idempotency token is passed through so that a retried close can be matched with the
        // first attempt.
        using var response = await SendAsync(HttpMethod.Post, ClientRoutes.OrderClose(orderId),
            new { }, null, isStaff: true, timeout: PaymentTimeout, configure: AddFiscalWaitPreference, ct: ct, idem: idem).ConfigureAwait(false);
        // A 202 Accepted reply means fiscalization is still running and the body is a
        // FiscalJobDto. For example, a 202 gives CloseOrderOutcome(null, job), while any other
        // status that reaches this point is read as the closed OrderDto.
        if (response.StatusCode == HttpStatusCode.Accepted)
        {
            // Both reads use PosJson.Options so the body is deserialized with the same settings as
            // the other calls.
            var job = await response.Content.ReadFromJsonAsync<FiscalJobDto>(PosJson.Options, ct).ConfigureAwait(false);
            return new CloseOrderOutcome(null, job!);
        }
        var order = await response.Content.ReadFromJsonAsync<OrderDto>(PosJson.Options, ct).ConfigureAwait(false);
        return new CloseOrderOutcome(order!, null);
    }

    /// <summary>
    /// Changing the backup passphrase needs an approval PIN and gets a 60 second timeout.
    /// </summary>
    public Task<BackupSettingsDto> ChangeBackupPassphraseAsync(
        ChangeBackupPassphraseRequest request, string approvalPin, CancellationToken ct = default)
        => PostAsync<BackupSettingsDto>(ClientRoutes.BackupsPassphrase, request, ct, approvalPin,
            timeout: TimeSpan.FromSeconds(60));

    /// <summary>
    /// Fills the courier template with the id using the invariant culture. Get, update and
    /// deactivate all share this route, and create posts to the root instead.
    /// </summary>
    private static string ById(Guid id) => string.Format(CultureInfo.InvariantCulture, ClientRoutes.DeliveryCourierById, id);

    public Task<DeliveryCourierDetailDto> GetCourierAsync(Guid id, CancellationToken ct = default)
        => GetAsync<DeliveryCourierDetailDto>(ById(id), ct);

    public Task<DeliveryCourierDetailDto> CreateCourierAsync(CourierRequest request, CancellationToken ct = default)
        => PostAsync<DeliveryCourierDetailDto>(ClientRoutes.DeliveryCouriersRoot, request, ct);

    public Task<DeliveryCourierDetailDto> UpdateCourierAsync(Guid id, CourierRequest request, CancellationToken ct = default)
        => PutAsync<DeliveryCourierDetailDto>(ById(id), request, ct);

    /// <summary>
    /// Deactivation is sent as an HTTP DELETE on the courier's own route.
    /// </summary>
    public Task DeactivateCourierAsync(Guid id, CancellationToken ct = default)
        => SendJsonAsync(HttpMethod.Delete, ById(id), null, null, isStaff: true, ct: ct);

    /// <summary>
    /// Fills a route template with the URL segment that ImportKinds.Segment gives for the kind, so
    /// one template serves every import kind.
    /// </summary>
    private static string Kind(string template, ImportKind kind)
        => string.Format(CultureInfo.InvariantCulture, template, ImportKinds.Segment(kind));

    /// <summary>
    /// The template file is returned as raw bytes, read before the response is disposed.
    /// </summary>
    public async Task<byte[]> GetImportTemplateAsync(ImportKind kind, CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, Kind(ClientRoutes.ImportTemplateKind, kind), null, null, isStaff: true, ct: ct).ConfigureAwait(false);
        return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Preview has a 120 second timeout so large files can be parsed on the server.
    /// </summary>
    public Task<ImportPreviewDto> PreviewImportAsync(ImportKind kind, ImportFileRequest request, CancellationToken ct = default)
        => PostAsync<ImportPreviewDto>(Kind(ClientRoutes.ImportPreviewKind, kind), request, ct, timeout: TimeSpan.FromSeconds(120));

    /// <summary>
    /// Apply has a 180 second timeout, longer than preview's 120 seconds.
    /// </summary>
    public Task<ImportResultDto> ApplyImportAsync(ImportKind kind, ImportFileRequest request, CancellationToken ct = default)
        => PostAsync<ImportResultDto>(Kind(ClientRoutes.ImportApplyKind, kind), request, ct, timeout: TimeSpan.FromSeconds(180));
}
