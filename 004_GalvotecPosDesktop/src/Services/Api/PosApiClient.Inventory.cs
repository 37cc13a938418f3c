/*
 * Wraps the server's inventory, supplier, recipe, report and branch endpoints in typed async
 * methods. Each method builds its route from StockRoutes or BranchRoutes and adds query pairs
 * through Query and QueryValue. It then hands off to one of the partial class's shared helpers:
 * GetAsync, PostJsonAsync, PutJsonAsync, UpsertAsync, SendAsync or SendJsonAsync. Methods that
 * create or change stock documents or payments can take an IdempotencyToken, an approval PIN, or
 * both, and pass them through unchanged as named arguments. The count methods share routes keyed
 * by one count id: StartCountAsync posts to Counts, and the read, set-lines, approve and cancel
 * calls address that count by id.
 */
using System.Net.Http;
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.MultiBranch;

namespace Galvotec.Pos.Desktop.Services.Api;

public sealed partial class PosApiClient : IMenuBoardApi, IPosApi
{
    /// <summary>
    /// The POST is passed to RunAsync as a delegate under the name "SetupMenu", so it runs only
    /// when RunAsync invokes it.
    /// </summary>
    public Task<SetupMenuResultDto> SetupMenuAsync(SetupMenuRequest request, CancellationToken ct = default)
        => RunAsync("SetupMenu", () => PostJsonAsync<SetupMenuResultDto>(StockRoutes.MenuSetup, request, ct));

    /// <summary>
    /// The result is awaited rather than returned directly because
    /// Task&lt;List&lt;WarehouseDto&gt;&gt; does not convert to
    /// Task&lt;IReadOnlyList&lt;WarehouseDto&gt;&gt;; the other List-returning methods here are
    /// awaited for the same reason.
    /// </summary>
    public async Task<IReadOnlyList<WarehouseDto>> GetWarehousesAsync(bool includeInactive = false, CancellationToken ct = default)
        => await GetAsync<List<WarehouseDto>>(StockRoutes.Warehouses + Query(("includeInactive", QueryValue(includeInactive))), ct).ConfigureAwait(false);

    /// <summary>
    /// The nullable id goes to UpsertAsync together with the collection route, and that helper
    /// decides what a null or set id means for the request.
    /// </summary>
    public Task<WarehouseDto> SaveWarehouseAsync(Guid? id, WarehouseRequest request, CancellationToken ct = default)
        => UpsertAsync<WarehouseDto>(StockRoutes.Warehouses, id, request, ct);

    public async Task<IReadOnlyList<SupplierDto>> GetSuppliersAsync(string? search = null, bool includeInactive = false, CancellationToken ct = default)
    {
        // search is trimmed so surrounding spaces don't change the filter, and a null search stays
        // null through the ?. chain.
        return await GetAsync<List<SupplierDto>>(StockRoutes.Suppliers + Query(("search", search?.Trim()), ("includeInactive", QueryValue(includeInactive))), ct).ConfigureAwait(false);
    }

    public Task<SupplierDto> SaveSupplierAsync(Guid? id, SupplierRequest request, CancellationToken ct = default)
        => UpsertAsync<SupplierDto>(StockRoutes.Suppliers, id, request, ct);

    /// <summary>
    /// Without a productId the query value is null, and Query receives the pair as it stands.
    /// </summary>
    public async Task<IReadOnlyList<RecipeDto>> GetRecipesAsync(Guid? productId = null, CancellationToken ct = default)
        => await GetAsync<List<RecipeDto>>(StockRoutes.Recipes + Query(("productId", productId?.ToString())), ct).ConfigureAwait(false);

    public Task<RecipeDto> GetRecipeAsync(Guid id, CancellationToken ct = default)
        => GetAsync<RecipeDto>(StockRoutes.Recipe(id), ct);

    /// <summary>
    /// The PUT goes to the collection route with no id in the URL, so any identity of the recipe
    /// must come from the request body.
    /// </summary>
    public Task<RecipeDto> SaveRecipeAsync(RecipeRequest request, CancellationToken ct = default)
        => PutJsonAsync<RecipeDto>(StockRoutes.Recipes, request, ct);

    /// <summary>
    /// DELETE with no body; the task completes when SendAsync does, and no result is read.
    /// </summary>
    public Task DeleteRecipeAsync(Guid id, CancellationToken ct = default)
        => SendAsync(HttpMethod.Delete, StockRoutes.Recipe(id), null, null, true, null, ct);

    public async Task<IReadOnlyList<ModifierStockEffectDto>> GetModifierEffectsAsync(Guid? modifierId = null, CancellationToken ct = default)
        => await GetAsync<List<ModifierStockEffectDto>>(StockRoutes.ModifierEffectsList + Query(("modifierId", modifierId?.ToString())), ct).ConfigureAwait(false);

    /// <summary>
    /// Unlike the getter above, this sends a PUT with the modifier id in the route and returns the
    /// resulting list.
    /// </summary>
    public async Task<IReadOnlyList<ModifierStockEffectDto>> SetModifierEffectsAsync(Guid modifierId, ModifierStockEffectsRequest request, CancellationToken ct = default)
        => await PutJsonAsync<List<ModifierStockEffectDto>>(StockRoutes.ModifierEffects(modifierId), request, ct).ConfigureAwait(false);

    /// <summary>
    /// The named idem argument forwards the caller's token, or null, to PostJsonAsync; each stock
    /// document creator below follows the same pattern with its own route.
    /// </summary>
    public Task<StockDocumentDto> CreatePurchaseAsync(PurchaseRequest request, IdempotencyToken? idem = null, CancellationToken ct = default)
        => PostJsonAsync<StockDocumentDto>(StockRoutes.DocPurchase, request, ct, idem: idem);

    public Task<StockDocumentDto> CreateOpeningAsync(OpeningStockRequest request, IdempotencyToken? idem = null, CancellationToken ct = default)
        => PostJsonAsync<StockDocumentDto>(StockRoutes.DocOpening, request, ct, idem: idem);

    public Task<StockDocumentDto> CreateTransferAsync(TransferRequest request, IdempotencyToken? idem = null, CancellationToken ct = default)
        => PostJsonAsync<StockDocumentDto>(StockRoutes.DocTransfer, request, ct, idem: idem);

    public Task<StockDocumentDto> CreateWasteAsync(WasteRequest request, IdempotencyToken? idem = null, CancellationToken ct = default)
        => PostJsonAsync<StockDocumentDto>(StockRoutes.DocWaste, request, ct, idem: idem);

    public Task<StockDocumentDto> CreateSupplierReturnAsync(SupplierReturnRequest request, IdempotencyToken? idem = null, CancellationToken ct = default)
        => PostJsonAsync<StockDocumentDto>(StockRoutes.DocSupplierReturn, request, ct, idem: idem);

    /// <summary>
    /// outbound picks the route (true posts to DocBranchTransferOut, false to DocBranchTransferIn),
    /// and both directions use the same request type.
    /// </summary>
    public Task<StockDocumentDto> CreateBranchTransferAsync(BranchTransferRequest request, bool outbound, IdempotencyToken? idem = null, CancellationToken ct = default)
        => PostJsonAsync<StockDocumentDto>(outbound ? StockRoutes.DocBranchTransferOut : StockRoutes.DocBranchTransferIn, request, ct, idem: idem);

    /// <summary>
    /// PageSize is clamped to 1..200 before sending, so 0 becomes 1 and 500 becomes 200, while Page
    /// is sent unclamped. Unset Type, Status and SupplierId give null values, and From and To are
    /// formatted only when present.
    /// </summary>
    public Task<PagedResult<StockDocumentSummaryDto>> GetStockDocumentsAsync(StockDocumentQuery q, CancellationToken ct = default)
        => GetAsync<PagedResult<StockDocumentSummaryDto>>(StockRoutes.Documents + Query(("type", q.Type?.ToString()), ("status", q.Status?.ToString()), ("from", q.From is { } f ? QueryValue(f) : null), ("to", q.To is { } t ? QueryValue(t) : null), ("supplierId", q.SupplierId?.ToString()), ("page", QueryValue(q.Page)), ("pageSize", QueryValue(Math.Clamp(q.PageSize, 1, 200)))), ct);

    public Task<StockDocumentDto> GetStockDocumentAsync(Guid id, CancellationToken ct = default)
        => GetAsync<StockDocumentDto>(StockRoutes.Document(id), ct);

    /// <summary>
    /// The approval PIN may be null and is forwarded as the pin argument; how it reaches the
    /// request is decided in PostJsonAsync.
    /// </summary>
    public Task<StockDocumentDto> ReverseStockDocumentAsync(Guid id, ReverseDocumentRequest request, string? approvalPin, IdempotencyToken? idem = null, CancellationToken ct = default)
        => PostJsonAsync<StockDocumentDto>(StockRoutes.DocumentReverse(id), request, ct, pin: approvalPin, idem: idem);

    /// <summary>
    /// Starts a count that GetCountAsync, SetCountLinesAsync, ApproveCountAsync and
    /// CancelCountAsync then address by its id.
    /// </summary>
    public Task<StockDocumentDto> StartCountAsync(StartCountRequest request, CancellationToken ct = default)
        => PostJsonAsync<StockDocumentDto>(StockRoutes.Counts, request, ct);

    public Task<StockDocumentDto> GetCountAsync(Guid id, CancellationToken ct = default)
        => GetAsync<StockDocumentDto>(StockRoutes.Count(id), ct);

    /// <summary>
    /// Count lines are sent with PUT, and the updated document comes back.
    /// </summary>
    public Task<StockDocumentDto> SetCountLinesAsync(Guid id, CountLinesRequest request, CancellationToken ct = default)
        => PutJsonAsync<StockDocumentDto>(StockRoutes.CountLines(id), request, ct);

    /// <summary>
    /// Approval posts a null body, so the count id in the route, the PIN and the optional token are
    /// its only inputs.
    /// </summary>
    public Task<StockDocumentDto> ApproveCountAsync(Guid id, string? approvalPin, IdempotencyToken? idem = null, CancellationToken ct = default)
        => PostJsonAsync<StockDocumentDto>(StockRoutes.CountApprove(id), null, ct, pin: approvalPin, idem: idem);

    /// <summary>
    /// Unlike approval, cancelling takes a request body and a PIN but no idempotency token.
    /// </summary>
    public Task<StockDocumentDto> CancelCountAsync(Guid id, CancelCountRequest request, string? approvalPin, CancellationToken ct = default)
        => PostJsonAsync<StockDocumentDto>(StockRoutes.CountCancel(id), request, ct, pin: approvalPin);

    public Task<StockItemCardDto> GetStockItemCardAsync(Guid id, CancellationToken ct = default)
        => GetAsync<StockItemCardDto>(StockRoutes.ItemCard(id), ct);

    public Task<StockDocumentDto> AdjustStockItemAsync(Guid id, StockItemAdjustRequest request, string? approvalPin, IdempotencyToken? idem = null, CancellationToken ct = default)
        => PostJsonAsync<StockDocumentDto>(StockRoutes.ItemAdjust(id), request, ct, pin: approvalPin, idem: idem);

    /// <summary>
    /// Cost correction uses PUT and carries neither a PIN nor an idempotency token, unlike
    /// AdjustStockItemAsync above.
    /// </summary>
    public Task<StockItemDto> CorrectStockItemCostAsync(Guid id, StockItemCostRequest request, CancellationToken ct = default)
        => PutJsonAsync<StockItemDto>(StockRoutes.ItemCost(id), request, ct);

    public Task<SupplierPaymentDto> PaySupplierAsync(SupplierPaymentRequest request, string? approvalPin, IdempotencyToken? idem = null, CancellationToken ct = default)
        => PostJsonAsync<SupplierPaymentDto>(StockRoutes.SupplierPayments, request, ct, pin: approvalPin, idem: idem);

    /// <summary>
    /// The response is deserialized straight to IReadOnlyList, so the task is returned without an
    /// await, unlike the methods that ask for List.
    /// </summary>
    public Task<IReadOnlyList<SupplierBalanceDto>> GetSupplierBalancesAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<SupplierBalanceDto>>(StockRoutes.SupplierBalances, ct);

    /// <summary>
    /// The query is built by hand instead of through Query. A set supplierId is appended as
    /// ?supplierId= in Guid's default hyphenated form, and a null one requests the bare route.
    /// </summary>
    public Task<IReadOnlyList<SupplierPaymentRowDto>> GetSupplierPaymentsAsync(Guid? supplierId, CancellationToken ct = default)
        => GetAsync<IReadOnlyList<SupplierPaymentRowDto>>(supplierId is Guid s ? $"{StockRoutes.SupplierPayments}?supplierId={s}" : StockRoutes.SupplierPayments, ct);

    /// <summary>
    /// The route is assembled inline from SupplierPayments, the payment id and /reverse. The body
    /// is an empty anonymous object, serialized as an empty JSON object rather than sent as no
    /// content.
    /// </summary>
    public Task<SupplierPaymentDto> ReverseSupplierPaymentAsync(Guid paymentId, string? approvalPin, CancellationToken ct = default)
        => PostJsonAsync<SupplierPaymentDto>($"{StockRoutes.SupplierPayments}/{paymentId}/reverse", new { }, ct, pin: approvalPin);

    /// <summary>
    /// search and group are both trimmed, and an absent warehouseId becomes a null value.
    /// </summary>
    public Task<StockLevelsDto> GetStockLevelsAsync(Guid? warehouseId = null, string? search = null, string? group = null, bool onlyCritical = false, CancellationToken ct = default)
        => GetAsync<StockLevelsDto>(StockRoutes.Levels + Query(("warehouseId", warehouseId?.ToString()), ("search", search?.Trim()), ("group", group?.Trim()), ("onlyCritical", QueryValue(onlyCritical))), ct);

    /// <summary>
    /// days defaults to 7 and is sent without any range check.
    /// </summary>
    public Task<StockAlertsDto> GetStockAlertsAsync(int days = 7, CancellationToken ct = default)
        => GetAsync<StockAlertsDto>(StockRoutes.Alerts + Query(("days", QueryValue(days))), ct);

    /// <summary>
    /// Same 1..200 page-size clamp as GetStockDocumentsAsync, with item, warehouse, document and
    /// order filters sent as null when unset.
    /// </summary>
    public Task<PagedResult<StockMovementDto>> GetStockMovementsAsync(StockMovementQuery q, CancellationToken ct = default)
        => GetAsync<PagedResult<StockMovementDto>>(StockRoutes.Movements + Query(("itemId", q.ItemId?.ToString()), ("warehouseId", q.WarehouseId?.ToString()), ("type", q.Type?.ToString()), ("from", q.From is { } f ? QueryValue(f) : null), ("to", q.To is { } t ? QueryValue(t) : null), ("documentId", q.DocumentId?.ToString()), ("orderId", q.OrderId?.ToString()), ("page", QueryValue(q.Page)), ("pageSize", QueryValue(Math.Clamp(q.PageSize, 1, 200)))), ct);

    /// <summary>
    /// Uses SendJsonAsync with GET and a null body instead of GetAsync so it can set a 60-second
    /// timeout.
    /// </summary>
    public Task<StockChainVerifyDto> VerifyStockChainAsync(CancellationToken ct = default)
        => SendJsonAsync<StockChainVerifyDto>(HttpMethod.Get, StockRoutes.ChainVerify, null, timeout: TimeSpan.FromSeconds(60), ct: ct);

    /// <summary>
    /// from and to are both required and formatted by QueryValue; nothing here checks that from is
    /// not after to.
    /// </summary>
    public Task<VarianceReportDto> GetVarianceReportAsync(DateOnly from, DateOnly to, Guid? warehouseId = null, CancellationToken ct = default)
        => GetAsync<VarianceReportDto>(StockRoutes.VarianceReport + Query(("from", QueryValue(from)), ("to", QueryValue(to)), ("warehouseId", warehouseId?.ToString())), ct);

    public Task<RecipeCostReportDto> GetRecipeCostReportAsync(CancellationToken ct = default)
        => GetAsync<RecipeCostReportDto>(StockRoutes.RecipeCostReport, ct);

    /// <summary>
    /// Like chain verification, this goes through SendJsonAsync to get a 60-second timeout on a
    /// GET.
    /// </summary>
    public Task<ProfitabilityReportDto> GetProfitabilityReportAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
        => SendJsonAsync<ProfitabilityReportDto>(HttpMethod.Get, StockRoutes.ProfitabilityReport + Query(("from", QueryValue(from)), ("to", QueryValue(to))), null, timeout: TimeSpan.FromSeconds(60), ct: ct);

    public Task<SupplierPurchaseReportDto> GetPurchaseReportAsync(DateOnly from, DateOnly to, Guid? supplierId = null, CancellationToken ct = default)
        => GetAsync<SupplierPurchaseReportDto>(StockRoutes.PurchaseReport + Query(("from", QueryValue(from)), ("to", QueryValue(to)), ("supplierId", supplierId?.ToString())), ct);

    public Task<BranchProfileDto> GetBranchProfileAsync(CancellationToken ct = default)
        => GetAsync<BranchProfileDto>(BranchRoutes.Profile, ct);

    public Task<BranchProfileDto> SaveBranchProfileAsync(BranchProfileRequest request, CancellationToken ct = default)
        => PutJsonAsync<BranchProfileDto>(BranchRoutes.Profile, request, ct);

    /// <summary>
    /// take defaults to 20 and, unlike page sizes, is not clamped.
    /// </summary>
    public async Task<IReadOnlyList<MenuPackageImportDto>> GetMenuPackageImportsAsync(int take = 20, CancellationToken ct = default)
        => await GetAsync<List<MenuPackageImportDto>>(BranchRoutes.MenuPackageImports + Query(("take", QueryValue(take))), ct).ConfigureAwait(false);

    /// <summary>
    /// A 120-second timeout, the longest in the file, is set for the import POST.
    /// </summary>
    public Task<MenuPackageImportResultDto> ImportMenuPackageAsync(ImportMenuPackageRequest request, CancellationToken ct = default)
        => PostJsonAsync<MenuPackageImportResultDto>(BranchRoutes.MenuPackageImport, request, ct, timeout: TimeSpan.FromSeconds(120));

    /// <summary>
    /// Report export posts with a 60-second timeout.
    /// </summary>
    public Task<BranchReportPackageDto> CreateBranchReportPackageAsync(ExportBranchReportRequest request, CancellationToken ct = default)
        => PostJsonAsync<BranchReportPackageDto>(BranchRoutes.ReportExport, request, ct, timeout: TimeSpan.FromSeconds(60));
}
