/*
 * Exposes the delivery, license, loyalty, product-image, executive-report and stock endpoints of
 * PosApiClient as typed async calls. Each method builds a relative path from path constants, the
 * ClientRoutes, ExecRoutes and StockRoutes helpers, and query strings from AppendQuery or
 * ExecQuery.Build. It then hands that path to one of the class's shared senders: GetAsync,
 * PutAsync, SendCoreAsync, SaveCoreAsync, SendRawAsync, or SendWrappedAsync with an
 * OperationRuleCode. Most methods are single expressions that differ only in route, body, approval
 * PIN and per-call timeout. GetAllStockItemsAsync is the only method that loops, paging through
 * GetStockItemsAsync until the server reports no next page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Contracts.Inventory;

namespace Galvotec.Pos.Desktop.Services.Api;

public sealed partial class PosApiClient : IMenuBoardApi, IPosApi
{
    /// <summary>
    /// The orderId Guid is formatted into the DeliveryTicketReprintPath template with the invariant
    /// culture, and the request is run inside SendWrappedAsync under
    /// OperationRuleCode.DeliveryPrint rather than sent directly; null is passed as the body.
    /// </summary>
    public Task<DeliveryTicketPrintDto> ReprintDeliveryTicketAsync(Guid orderId, CancellationToken ct = default) =>
        SendWrappedAsync(OperationRuleCode.DeliveryPrint,
            () => SendCoreAsync<DeliveryTicketPrintDto>(
                string.Format(CultureInfo.InvariantCulture, DeliveryTicketReprintPath, orderId), null, ct));

    /// <summary>
    /// Same wrapping pattern as the reprint call, but under OperationRuleCode.DeliveryTicketStatus,
    /// with a plain GET on the formatted status path.
    /// </summary>
    public Task<DeliveryTicketStatusDto> GetDeliveryTicketStatusAsync(Guid orderId, CancellationToken ct = default) =>
        SendWrappedAsync(OperationRuleCode.DeliveryTicketStatus,
            () => GetAsync<DeliveryTicketStatusDto>(
                string.Format(CultureInfo.InvariantCulture, DeliveryTicketStatusPath, orderId), ct));

    public Task<LicenseStatusDto> GetLicenseStatusAsync(CancellationToken ct = default) =>
        GetAsync<LicenseStatusDto>(LicenseStatusPath, ct);

    /// <summary>
    /// Activation and the refresh below pass an explicit 60-second timeout; the offline challenge
    /// and apply calls pass none.
    /// </summary>
    public Task<LicenseStatusDto> ActivateLicenseAsync(ActivateLicenseRequest request, CancellationToken ct = default) =>
        SendCoreAsync<LicenseStatusDto>(LicenseActivatePath, request, ct, timeout: TimeSpan.FromSeconds(60));

    public Task<LicenseStatusDto> RefreshLicenseAsync(CancellationToken ct = default) =>
        SendCoreAsync<LicenseStatusDto>(LicenseRefreshPath, null, ct, timeout: TimeSpan.FromSeconds(60));

    /// <summary>
    /// The offline pair takes request bodies of its own types: CreateOfflineChallengeAsync returns
    /// an OfflineChallengeDto, and ApplyOfflineResponseAsync returns the same LicenseStatusDto
    /// shape as activation.
    /// </summary>
    public Task<OfflineChallengeDto> CreateOfflineChallengeAsync(OfflineChallengeRequest request, CancellationToken ct = default) =>
        SendCoreAsync<OfflineChallengeDto>(LicenseOfflineChallengePath, request, ct);

    public Task<LicenseStatusDto> ApplyOfflineResponseAsync(ApplyOfflineResponseRequest request, CancellationToken ct = default) =>
        SendCoreAsync<LicenseStatusDto>(LicenseApplyOfflinePath, request, ct);

    // ── Delivery ───────────────────────────────────────────────

    public Task<DeliveryStatusDto> GetDeliveryStatusAsync(CancellationToken ct = default) =>
        GetAsync<DeliveryStatusDto>(DeliveryStatusPath, ct);

    /// <summary>
    /// Makes a single request with no paging, so the caller gets at most what the server returns
    /// under the fixed limit of 100.
    /// </summary>
    public async Task<IReadOnlyList<DeliveryOrderDto>> GetDeliveryOrdersAsync(
        bool activeOnly = true, CancellationToken ct = default)
    {
        // The activeOnly flag is sent as a lowercase literal "true" or "false", so inactive orders
        // are requested explicitly when it is false.
        var path = DeliveryOrdersPath + AppendQuery(
            ("activeOnly", activeOnly ? "true" : "false"),
            ("limit", "100"));
        // The deserialized List is returned as it is, and it satisfies the IReadOnlyList return
        // type.
        var page = await GetAsync<List<DeliveryOrderDto>>(path, ct).ConfigureAwait(false);
        return page;
    }

    public Task<DeliveryOrderDto> GetDeliveryOrderAsync(Guid id, CancellationToken ct = default) =>
        GetAsync<DeliveryOrderDto>(ClientRoutes.DeliveryOrder(id), ct);

    /// <summary>
    /// Accept, reject and cancel all append a suffix to the same per-order route and pass a
    /// 30-second timeout.
    /// </summary>
    public Task<DeliveryOrderDto> AcceptDeliveryOrderAsync(Guid id, AcceptDeliveryOrderRequest request,
        CancellationToken ct = default) =>
        SendCoreAsync<DeliveryOrderDto>(ClientRoutes.DeliveryOrder(id) + DeliveryAcceptSuffix, request, ct,
            timeout: TimeSpan.FromSeconds(30));

    public Task<DeliveryOrderDto> RejectDeliveryOrderAsync(Guid id, RejectDeliveryOrderRequest request,
        CancellationToken ct = default) =>
        SendCoreAsync<DeliveryOrderDto>(ClientRoutes.DeliveryOrder(id) + DeliveryRejectSuffix, request, ct,
            timeout: TimeSpan.FromSeconds(30));

    /// <summary>
    /// Cancel reuses RejectDeliveryOrderRequest as its body and adds approvalPin as the positional
    /// argument after ct; VoidLoyaltyTransactionAsync uses the same argument shape.
    /// </summary>
    public Task<DeliveryOrderDto> CancelDeliveryOrderAsync(Guid id, RejectDeliveryOrderRequest request,
        string approvalPin, CancellationToken ct = default) =>
        SendCoreAsync<DeliveryOrderDto>(ClientRoutes.DeliveryOrder(id) + DeliveryCancelSuffix, request, ct,
            approvalPin, timeout: TimeSpan.FromSeconds(30));

    /// <summary>
    /// Moving to OnTheWay uses the timeout g instead of the 30-second default given to every
    /// other status change.
    /// </summary>
    public Task<DeliveryOrderDto> AdvanceDeliveryOrderAsync(Guid id, DeliveryOrderStatus status,
        CancellationToken ct = default) =>
        SendCoreAsync<DeliveryOrderDto>(ClientRoutes.DeliveryAdvance(id, status), null, ct,
            timeout: status == DeliveryOrderStatus.OnTheWay ? PaymentTimeout : TimeSpan.FromSeconds(30));

    public Task<DeliveryOrderDto> AssignCourierAsync(Guid id, AssignCourierRequest request,
        CancellationToken ct = default) =>
        SendCoreAsync<DeliveryOrderDto>(ClientRoutes.DeliveryOrder(id) + DeliveryAssignCourierSuffix, request, ct);

    /// <summary>
    /// Reading and saving settings share DeliverySettingsPath: GET reads it, PUT replaces it and
    /// returns the stored DeliveryAutoAcceptDto.
    /// </summary>
    public Task<DeliveryAutoAcceptDto> GetDeliverySettingsAsync(CancellationToken ct = default) =>
        GetAsync<DeliveryAutoAcceptDto>(DeliverySettingsPath, ct);

    public Task<DeliveryAutoAcceptDto> SaveDeliverySettingsAsync(
        DeliveryAutoAcceptDto settings, CancellationToken ct = default) =>
        PutAsync<DeliveryAutoAcceptDto>(DeliverySettingsPath, settings, ct);

    public async Task<IReadOnlyList<ChannelMenuMappingDto>> GetMenuMappingsAsync(
        DeliveryChannel? channel = null, CancellationToken ct = default)
    {
        // With no channel, channel?.ToString() yields null instead of a value; a given channel is
        // sent under its enum member name, for example the name of the member passed.
        var path = DeliveryMappingsPath + AppendQuery((QueryChannelParam, channel?.ToString()));
        return await GetAsync<List<ChannelMenuMappingDto>>(path, ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<ChannelMenuMappingDto>> UpsertMenuMappingsAsync(
        UpsertChannelMenuMappingsRequest request, CancellationToken ct = default) =>
        await PutAsync<List<ChannelMenuMappingDto>>(DeliveryMappingsPath, request, ct).ConfigureAwait(false);

    /// <summary>
    /// Deletes return a bare Task; the ct: named argument is needed because the ct parameter does
    /// not sit right after the null body in this overload.
    /// </summary>
    public Task DeleteMenuMappingAsync(Guid id, CancellationToken ct = default) =>
        SendCoreAsync(HttpMethod.Delete, ClientRoutes.DeliveryMapping(id), null, ct: ct);

    /// <summary>
    /// Posts an empty anonymous object as the body instead of null, with a 60-second timeout.
    /// </summary>
    public Task SyncDeliveryMenuAsync(CancellationToken ct = default) =>
        SendCoreAsync(HttpMethod.Post, DeliverySyncMenuPath, new { }, ct: ct,
            timeout: TimeSpan.FromSeconds(60));

    public Task SetStoreStatusAsync(DeliveryStoreStatusRequest request, CancellationToken ct = default) =>
        SendCoreAsync(HttpMethod.Post, DeliveryStoreStatusPath, request, ct: ct,
            timeout: TimeSpan.FromSeconds(30));

    // ── Loyalty ───────────────────────────────────────────────

    public Task<LoyaltyStatusDto> GetLoyaltyStatusAsync(CancellationToken ct = default) =>
        GetAsync<LoyaltyStatusDto>(LoyaltyStatusPath, ct);

    /// <summary>
    /// Member lookup, earn, single-transaction read, void and reward redemption use LoyaltyTimeout,
    /// while ChargeLoyaltyAsync alone uses PaymentTimeout.
    /// </summary>
    public Task<LoyaltyMemberDto> LookupLoyaltyMemberAsync(LoyaltyMemberLookupRequest request,
        CancellationToken ct = default) =>
        SendCoreAsync<LoyaltyMemberDto>(LoyaltyMembersLookupPath, request, ct, timeout: LoyaltyTimeout);

    public Task<LoyaltyChargeResponse> ChargeLoyaltyAsync(Guid orderId, LoyaltyChargeRequest request,
        CancellationToken ct = default) =>
        SendCoreAsync<LoyaltyChargeResponse>(ClientRoutes.LoyaltyCharge(orderId), request, ct,
            timeout: PaymentTimeout);

    public Task<LoyaltyTransactionDto> EarnLoyaltyAsync(Guid orderId, LoyaltyEarnRequest request,
        CancellationToken ct = default) =>
        SendCoreAsync<LoyaltyTransactionDto>(ClientRoutes.LoyaltyEarn(orderId), request, ct, timeout: LoyaltyTimeout);

    /// <summary>
    /// Listing transactions goes through GetAsync with no timeout argument, unlike the
    /// single-transaction read below.
    /// </summary>
    public async Task<IReadOnlyList<LoyaltyTransactionDto>> GetLoyaltyTransactionsAsync(
        Guid orderId, CancellationToken ct = default) =>
        await GetAsync<List<LoyaltyTransactionDto>>(ClientRoutes.LoyaltyTransactions(orderId), ct)
            .ConfigureAwait(false);

    /// <summary>
    /// Calls the SendCoreAsync overload with an explicit HttpMethod.Get so that LoyaltyTimeout is
    /// passed; the named arguments put timeout before ct.
    /// </summary>
    public Task<LoyaltyTransactionDto> GetLoyaltyTransactionAsync(
        Guid orderId, Guid transactionId, CancellationToken ct = default) =>
        SendCoreAsync<LoyaltyTransactionDto>(HttpMethod.Get,
            ClientRoutes.LoyaltyTransaction(orderId, transactionId), null, timeout: LoyaltyTimeout, ct: ct);

    public Task<LoyaltyTransactionDto> VoidLoyaltyTransactionAsync(Guid orderId, Guid transactionId,
        LoyaltyVoidRequest request, string approvalPin, CancellationToken ct = default) =>
        SendCoreAsync<LoyaltyTransactionDto>(
            ClientRoutes.LoyaltyTransactionVoid(orderId, transactionId), request, ct, approvalPin,
            timeout: LoyaltyTimeout);

    public Task<LoyaltyRewardDto> RedeemRewardAsync(LoyaltyRedeemRewardRequest request,
        CancellationToken ct = default) =>
        SendCoreAsync<LoyaltyRewardDto>(LoyaltyRedeemRewardPath, request, ct, timeout: LoyaltyTimeout);

    // ---------- Ürün görseli ----------

    public Task<ProductDto> UploadProductImageAsync(Guid productId, ProductImageUploadRequest request, CancellationToken ct = default)
        => PutAsync<ProductDto>(ClientRoutes.ProductImage(productId), request, ct);

    public Task DeleteProductImageAsync(Guid productId, CancellationToken ct = default)
        => SendCoreAsync(HttpMethod.Delete, ClientRoutes.ProductImage(productId), null, ct: ct);

    // Görsel yoksa sunucu 404 döndürür — "henüz yok" tüketicisi için nullable sayıyoruz.
    public async Task<byte[]?> GetProductImageAsync(Guid productId, CancellationToken ct = default)
    {
        try
        {
            using var response = await SendRawAsync(
                HttpMethod.Get,
                ClientRoutes.ProductImage(productId),
                null, null, requiresSucceeded: true, timeout: null,
                configure: req => req.Headers.Accept.Add(
                    new MediaTypeWithQualityHeaderValue("image/*")),
                ct: ct,
                trackOperation: true).ConfigureAwait(false);
            // The bytes are read before the using declaration disposes the response at the end of
            // the try block.
            return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        }
        catch (ApiException ex) when (ex.IsNotFound)
        {
            // Only an ApiException whose IsNotFound is true becomes null; any other failure still
            // propagates to the caller.
            return null;
        }
    }

    /// <summary>
    /// Dates are formatted with DateOnlyFormat and the invariant culture, so the query text does
    /// not depend on the machine's regional settings.
    /// </summary>
    private static string FormatDate(DateOnly date) => date.ToString(DateOnlyFormat, CultureInfo.InvariantCulture);

    // ── Yönetici raporları ─────────────────────

    public Task<TableReportDto> GetExecTablesAsync(ExecReportFilter filter, string sort = "revenue", int page = 1, int pageSize = 50, CancellationToken ct = default)
    {
        // Sayfalama filter query'sine dahil değil — yalnız bu endpoint'e özel param'lar.
        var path = ExecRoutes.Tables + ExecQuery.Build(filter, (ExecRoutes.SortParam, sort), (ExecRoutes.PageParam, page.ToString(CultureInfo.InvariantCulture)), (ExecRoutes.PageSizeParam, pageSize.ToString(CultureInfo.InvariantCulture)));
        // Sort, page and pageSize are passed as extra pairs to ExecQuery.Build next to the filter;
        // unlike the stock listing, pageSize is sent without clamping.
        return GetAsync<TableReportDto>(path, ct);
    }

    /// <summary>
    /// Density, cash, summary, staff and stock cover append only the filter's query, with no extra
    /// parameters.
    /// </summary>
    public Task<DensityReportDto> GetExecDensityAsync(ExecReportFilter filter, CancellationToken ct = default) =>
        GetAsync<DensityReportDto>(ExecRoutes.Density + ExecQuery.Build(filter), ct);

    public Task<CashReportDto> GetExecCashAsync(ExecReportFilter filter, CancellationToken ct = default) =>
        GetAsync<CashReportDto>(ExecRoutes.Cash + ExecQuery.Build(filter), ct);

    /// <summary>
    /// The session Guid is substituted into the CashSessionFormat template with the invariant
    /// culture.
    /// </summary>
    public Task<CashSessionDetailDto> GetExecCashSessionAsync(Guid id, CancellationToken ct = default) =>
        GetAsync<CashSessionDetailDto>(string.Format(CultureInfo.InvariantCulture, ExecRoutes.CashSessionFormat, id), ct);

    /// <summary>
    /// The path is concatenated from route constants, the userId's default Guid text and both dates
    /// through FormatDate; from and to are sent as given, with no order check.
    /// </summary>
    public Task<CashStatementDto> GetExecCashStatementAsync(Guid userId, DateOnly from, DateOnly to, CancellationToken ct = default) =>
        GetAsync<CashStatementDto>(
            $"{ExecRoutes.CashStatement}{ExecRoutes.CashStatementUserParam}{userId}{ExecRoutes.CashStatementFromParam}{FormatDate(from)}{ExecRoutes.CashStatementToParam}{FormatDate(to)}", ct);

    // ── Yönetici rapor filtresi — ayarlar + filtre seçenekleri ──

    public Task<ExecReportSettingsDto> GetExecReportSettingsAsync(CancellationToken ct = default) =>
        GetAsync<ExecReportSettingsDto>(ExecRoutes.Settings, ct);

    public Task<ExecReportSettingsDto> SaveExecReportSettingsAsync(ExecReportSettingsRequest request, CancellationToken ct = default) =>
        PutAsync<ExecReportSettingsDto>(ExecRoutes.Settings, request, ct);

    public Task<ExecFilterOptionsDto> GetExecFilterOptionsAsync(CancellationToken ct = default) =>
        GetAsync<ExecFilterOptionsDto>(ExecRoutes.FilterOptions, ct);

    public Task<ExecSummaryDto> GetExecSummaryAsync(ExecReportFilter filter, CancellationToken ct = default) =>
        GetAsync<ExecSummaryDto>(ExecRoutes.Summary + ExecQuery.Build(filter), ct);

    /// <summary>
    /// The ProductSort value is sent as its enum member name through ToString, for example
    /// ProductSort.Revenue becomes "Revenue"; the default pageSize here is 25, against 50 for
    /// tables.
    /// </summary>
    public Task<ProductPerformanceDto> GetExecProductsAsync(ExecReportFilter filter, ProductSort sort = ProductSort.Revenue, int page = 1, int pageSize = 25, CancellationToken ct = default) =>
        GetAsync<ProductPerformanceDto>(ExecRoutes.Products + ExecQuery.Build(filter, (ExecRoutes.SortParam, sort.ToString()), (ExecRoutes.PageParam, page.ToString(CultureInfo.InvariantCulture)), (ExecRoutes.PageSizeParam, pageSize.ToString(CultureInfo.InvariantCulture))), ct);

    public Task<StaffReportDto> GetExecStaffAsync(ExecReportFilter filter, CancellationToken ct = default) =>
        GetAsync<StaffReportDto>(ExecRoutes.Staff + ExecQuery.Build(filter), ct);

    public Task<StockCoverReportDto> GetExecStockCoverAsync(ExecReportFilter filter, CancellationToken ct = default) =>
        GetAsync<StockCoverReportDto>(ExecRoutes.StockCover + ExecQuery.Build(filter), ct);

    // ── Stok ──────────────────────────────────────────────

    private static string FormatInt(int value) => value.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// A false value maps to null rather than to any "false" text, so the include-inactive pair
    /// carries BoolTrue only when the flag is set.
    /// </summary>
    private static string? FormatBool(bool value) => value ? BoolTrue : null;

    /// <summary>
    /// Search and group are trimmed before sending, and pageSize is clamped to 1..200, so 500 is
    /// sent as 200 and 0 as 1.
    /// </summary>
    public Task<PagedResult<StockItemDto>> GetStockItemsAsync(
        string? search = null, string? group = null, bool includeInactive = false,
        int page = 1, int pageSize = 200, CancellationToken ct = default)
        => GetAsync<PagedResult<StockItemDto>>(
            StockItemsPath + AppendQuery(
                (StockItemSearchParam, search?.Trim()), (QueryGroupParam, group?.Trim()),
                (StockItemIncludeInactiveParam, FormatBool(includeInactive)),
                (QueryPageParam, FormatInt(page)), (QueryPageSizeParam, FormatInt(Math.Clamp(pageSize, 1, 200)))), ct);

    /// <summary>
    /// Collects every stock item by requesting pages of 200, starting at page 1.
    /// </summary>
    public async Task<IReadOnlyList<StockItemDto>> GetAllStockItemsAsync(
        bool includeInactive = false, CancellationToken ct = default)
    {
        var all = new List<StockItemDto>();
        var page = 1;
        // The loop stops after page 100 even if more pages remain, which caps the result at 100 ×
        // 200 = 20,000 items.
        while (page <= 100)
        {
            var result = await GetStockItemsAsync(null, null, includeInactive, page,
                200, ct).ConfigureAwait(false);
            all.AddRange(result.Items);
            // HasNext from each page decides whether to go on; for example, 450 items give pages
            // of 200, 200 and 50, and the third page ends the loop.
            if (!result.HasNext) break;
            page++;
        }
        return all;
    }

    public Task<StockItemDto> GetStockItemAsync(Guid id, CancellationToken ct = default)
        => GetAsync<StockItemDto>(StockRoutes.Item(id), ct);

    /// <summary>
    /// The nullable id goes to SaveCoreAsync together with the collection path, so creating and
    /// updating a stock item share one entry point.
    /// </summary>
    public Task<StockItemDto> SaveStockItemAsync(Guid? id, StockItemRequest request, CancellationToken ct = default)
        => SaveCoreAsync<StockItemDto>(StockItemsPath, id, request, ct);

    /// <summary>
    /// DeactivateStockItemAsync sends DELETE on the item route and expects no body back.
    /// </summary>
    public Task DeactivateStockItemAsync(Guid id, CancellationToken ct = default)
        => SendCoreAsync(HttpMethod.Delete, StockRoutes.Item(id), null, ct: ct);

    public Task<StockItemMenuLinkDto> SetStockItemMenuLinkAsync(
        Guid itemId, StockItemMenuLinkRequest request, CancellationToken ct = default)
        => PutAsync<StockItemMenuLinkDto>(StockRoutes.ItemMenuLink(itemId), request, ct);

    /// <summary>
    /// Removing the menu link sends DELETE on the link route and returns the updated StockItemDto,
    /// while setting it uses PUT and returns the link DTO.
    /// </summary>
    public Task<StockItemDto> RemoveStockItemMenuLinkAsync(Guid itemId, CancellationToken ct = default)
        => SendCoreAsync<StockItemDto>(HttpMethod.Delete, StockRoutes.ItemMenuLink(itemId), null, ct: ct);

    public Task<SetupResaleResultDto> SetupResaleAsync(SetupResaleRequest request, CancellationToken ct = default)
        => SendCoreAsync<SetupResaleResultDto>(StockSetupResalePath, request, ct);

    public Task<SetupRecipesResultDto> SetupRecipesAsync(SetupRecipesRequest request, CancellationToken ct = default)
        => SendCoreAsync<SetupRecipesResultDto>(StockSetupRecipesPath, request, ct);

    /// <summary>
    /// Only the setup-state read is wrapped in SendWrappedAsync, under
    /// OperationRuleCode.StockSetupState; the resale and recipe setup posts above are sent
    /// directly.
    /// </summary>
    public Task<StockSetupStateDto> GetStockSetupStateAsync(CancellationToken ct = default)
        => SendWrappedAsync(OperationRuleCode.StockSetupState,
            () => GetAsync<StockSetupStateDto>(StockSetupStatePath, ct));

}
