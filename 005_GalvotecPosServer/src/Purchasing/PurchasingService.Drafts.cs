/*
 * Runs the lifecycle of purchase drafts: replacing the header and lines, posting a draft as a
 * stock purchase document, cancelling it, and the send, receive and revert status changes. Each
 * public operation creates an operation context and loads the draft through DraftGetAsync. It then
 * changes the draft through the draft's own methods, saves, bumps the shared cache version and
 * returns a fresh DTO from GetDraftAsync. Lookup helpers read stock items, supplier names and
 * warehouses without tracking and turn missing rows into NotFoundException. The class also exposes
 * the assistant settings and the snapshot records used for purchase suggestions.
 */
using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Inventory.Forecast;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Inventory;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Server.Security;
using StockItem = Galvotec.Pos.Core.Inventory.StockItem;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Purchasing;

/// <summary>
/// Tworzenie, aktualizacja i zarządzanie draftami zakupowymi.
/// Obsługuje cykl życia draftu i ustawienia asystenta zakupów.
/// </summary>
public sealed partial class PurchasingService
{
    /// <summary>
    /// Replaces the draft's header and all of its lines with the request's contents. All lookups
    /// (draft, warehouse, stock items, supplier) run before SetHeader and ClearLines, so an unknown
    /// id throws before the tracked draft is altered.
    /// </summary>
    public async Task<PurchaseDraftDto> UpdateDraftAsync(Guid id, UpdatePurchaseDraftRequest r, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(OperationCodes.PurchaseUpdate, ct: ct);
        ctx.Require(Permission.StockManage);
        var draft = await DraftGetAsync(id, ct);
        await RequireWarehouseAsync(r.WarehouseId, ct);

        var items = await LoadStockItemsAsync(r.Lines.Select(l => l.StockItemId), ct);
        // The request's supplier name is used only when no SupplierId is given. With an id, the
        // stored supplier name replaces it, and an unknown id throws SupplierNotFound.
        string supplierName = r.SupplierName;
        if (r.SupplierId is { } sid)
            supplierName = (await LoadSupplierNamesAsync([sid], ct))
                           .GetValueOrDefault(sid) ?? throw new NotFoundException(OperationCodes.SupplierNotFound, sid);

        draft.SetHeader(r.WarehouseId, supplierId: r.SupplierId, supplierName: supplierName,
                        note: r.Note, expectedDate: r.ExpectedDate);
        // Lines are not merged: the old ones are dropped and each request line is added again in
        // request order, so an empty Lines list leaves the draft with no lines.
        draft.ClearLines();
        foreach (var l in r.Lines) AddLine(draft, items, l);

        // The cache version is bumped only after the save succeeds. The returned DTO is read back
        // through GetDraftAsync rather than built from the in-memory draft.
        await db.SaveChangesAsync(ct);
        cacheVersion.Bump();
        return await GetDraftAsync(id, ct);
    }

    /// <summary>
    /// Validates every line, hands the draft to the stock module as a purchase carrying the
    /// request's invoice data, then records the produced document on the draft.
    /// </summary>
    public async Task<PurchaseDraftDto> PostDraftAsync(Guid id, PostPurchaseDraftRequest r, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(OperationCodes.PurchasePost, ct: ct);
        ctx.Require(Permission.StockManage);
        var draft = await DraftGetAsync(id, ct);

        // Zbieramy wszystkie błędy walidacji linii i zatwierdzamy całość,
        // zamiast wychodzić na pierwszej.
        var errors = new List<string>();
        // Line numbers in the messages are 1-based positions in draft.Lines. For example, a second
        // line with quantity 0 and price 0 yields two messages, both naming Linia 2.
        for (int i = 0; i < draft.Lines.Count; i++)
        {
            var line = draft.Lines[i];
            if (line.Quantity <= 0)
                errors.Add(OperationCodes.InventoryDocumentLineRequired + $" (Linia {i + 1})");
            if (line.UnitPrice <= 0)
                errors.Add(OperationCodes.InventoryDocumentLineRequired + $" (Linia {i + 1} - cło startowe 0)");
        }
        if (errors.Count > 0)
            throw DomainException.WithMessage(OperationCodes.PurchasePost,
                string.Join("; ", errors.Distinct()));

        // The draft becomes a purchase document through the stock module, which posts the stock
        // movements; the draft then records the document it produced.
        var document = await inventory.PurchaseAsync(new PurchaseRequest
        {
            WarehouseId = draft.WarehouseId,
            SupplierId = draft.SupplierId,
            SupplierName = draft.SupplierName,
            InvoiceNo = r.InvoiceNo,
            InvoiceDate = r.InvoiceDate,
            Note = r.Note ?? draft.Note,
            Lines = draft.Lines.OrderBy(l => l.LineNo).Select(l => new StockDocumentLineRequest
            {
                StockItemId = l.StockItemId,
                Quantity = l.Quantity,
                Unit = InventoryMapping.ToDto(l.Unit),
                ConversionId = l.ConversionId,
                UnitPrice = l.UnitPrice,
                VatRate = l.VatRate
            }).ToList()
        }, ct);
        // MarkPosted runs only after PurchaseAsync returns, so an exception from the stock module
        // leaves the draft unposted and unsaved. A null request Note falls back to the draft's own
        // note, and lines are sent ordered by LineNo.
        draft.MarkPosted(document.Id, document.Code, ctx);
        await db.SaveChangesAsync(ct);
        cacheVersion.Bump();
        return await GetDraftAsync(id, ct);
    }

    /// <summary>
    /// Cancels the draft with the request's reason after checking the StockManage permission.
    /// </summary>
    public async Task<PurchaseDraftDto> CancelDraftAsync(Guid id, CancelPurchaseDraftRequest r, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(OperationCodes.PurchaseCancel, ct: ct);
        ctx.Require(Permission.StockManage);
        var draft = await DraftGetAsync(id, ct);
        draft.Cancel(r.Reason, ctx);
        await db.SaveChangesAsync(ct);
        cacheVersion.Bump();
        return await GetDraftAsync(id, ct);
    }

    /// <summary>
    /// Send, receive and revert share ChangeStatusAsync and differ only in the operation code and
    /// the PurchaseDraft method applied.
    /// </summary>
    public Task<PurchaseDraftDto> SendDraftAsync(Guid id, CancellationToken ct) =>
        ChangeStatusAsync(id, OperationCodes.PurchaseSend,
            (PurchaseDraft d, OpContext ctx) => d.MarkSent(ctx), ct);

    public Task<PurchaseDraftDto> ReceiveDraftAsync(Guid id, CancellationToken ct) =>
        ChangeStatusAsync(id, OperationCodes.PurchaseReceive,
            (PurchaseDraft d, OpContext ctx) => d.MarkReceived(ctx), ct);

    public Task<PurchaseDraftDto> RevertDraftAsync(Guid id, CancellationToken ct) =>
        ChangeStatusAsync(id, OperationCodes.PurchaseRevert,
            (PurchaseDraft d, OpContext ctx) => d.Revert(ctx), ct);

    /// <summary>
    /// Shared load, apply, save, bump and reload sequence. The apply callback receives the context
    /// created for the given operation code.
    /// </summary>
    private async Task<PurchaseDraftDto> ChangeStatusAsync(Guid id, string operation,
        Action<PurchaseDraft, OpContext> apply, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(operation, ct: ct);
        var draft = await DraftGetAsync(id, ct);
        apply(draft, ctx);
        await db.SaveChangesAsync(ct);
        cacheVersion.Bump();
        return await GetDraftAsync(id, ct);
    }

    /// <summary>
    /// Looks up the line's stock item in the preloaded map and converts the contract unit to the
    /// core unit before adding the line. An id absent from the map throws StockItemNotFound.
    /// </summary>
    private static void AddLine(PurchaseDraft draft, IReadOnlyDictionary<Guid, StockItem> items,
                                PurchaseDraftLineRequest l)
    {
        var item = items.GetValueOrDefault(l.StockItemId)
                   ?? throw new NotFoundException(OperationCodes.StockItemNotFound, l.StockItemId);
        draft.AddLine(item, l.Quantity, InventoryMapping.ToCore(l.Unit), l.ConversionId,
                      unitPrice: l.UnitPrice, vatRate: l.VatRate,
                      suggestedStockQuantity: l.SuggestedStockQuantity, reason: l.Reason);
    }

    private async Task<Dictionary<Guid, StockItem>> LoadStockItemsAsync(IEnumerable<Guid> ids, CancellationToken ct)
    {
        // Duplicate ids are removed first, so a request that repeats an item does not trip the
        // count check. For example, ids A, A, B give arr [A, B]; if only A exists, map.Count is 1,
        // not 2, and the exception names B.
        var arr = ids.Distinct().ToArray();
        var rows = await db.StockItems.AsNoTracking()
            .Include(i => i.Conversions)
            .Where(i => arr.Contains(i.Id)).ToListAsync(ct);
        var map = rows.ToDictionary(i => i.Id);
        if (map.Count != arr.Length) throw new NotFoundException(OperationCodes.StockItemNotFound, arr.Except(map.Keys).First());
        return map;
    }

    private async Task<Dictionary<Guid, string>> LoadSupplierNamesAsync(
        IEnumerable<Guid?> ids, CancellationToken ct)
    {
        // Null ids are dropped and the rest deduplicated. Suppliers that are not found are simply
        // absent from the result, so the caller decides whether that is an error.
        var arr = ids.Where(id => id.HasValue).Select(id => id!.Value).Distinct().ToArray();
        return await db.Suppliers.AsNoTracking()
            .Where(s => arr.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.Name, ct);
    }

    private async Task RequireWarehouseAsync(Guid id, CancellationToken ct)
    {
        // Only existence is checked; no warehouse row is loaded.
        bool exists = await db.Warehouses.AsNoTracking().AnyAsync(w => w.Id == id, ct);
        if (!exists) throw new NotFoundException(OperationCodes.WarehouseNotFound, id);
    }

    /// <summary>
    /// Returns null for null or empty input and otherwise at most max characters; for example,
    /// "abcdef" with max 4 gives "abcd".
    /// </summary>
    private static string? Trunc(string? s, int max)
        => string.IsNullOrEmpty(s) ? null : (s.Length <= max ? s : s[..max]);

    /// <summary>
    /// Loads the stored assistant settings and maps them to the DTO.
    /// </summary>
    public async Task<PurchaseAssistantSettingsDto> GetSettingsAsync(CancellationToken ct)
    {
        var settings = await LoadSettingsAsync(ct);
        return await ToSettingsDtoAsync(settings, ct);
    }

    /// <summary>
    /// Per-item inputs: stock on hand and in transit, daily consumption with an optional history
    /// start, yearly demand and past purchases.
    /// </summary>
    private sealed record GoodsSnapshot(StockItem Item, decimal OnHand, decimal InTransit,
        DateOnly? HistoryStart, List<DailyConsumption> Daily, decimal YearDemand,
        List<PurchaseRecord> Purchases);

    /// <summary>
    /// Groups item snapshots taken as of one date with the settings used and a sequence number.
    /// </summary>
    private sealed record GoodsSnapshotSet(DateOnly AsOf, long Sequence,
        PurchaseAssistantSettings Settings, IReadOnlyList<GoodsSnapshot> Items);

    private sealed partial record ctw(PurchaseSuggestionLineDto Line, Guid? DefaultWarehouseId,
        Guid? LastWarehouseId);

    /// <summary>
    /// Cached suggestion lists are kept for 60 seconds.
    /// </summary>
    private static readonly TimeSpan SuggestionCacheTtl = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Copies each window field into the DTO by position, so the argument order must match the DTO
    /// constructor's parameters.
    /// </summary>
    internal static ConsumptionWindowDto ToConsumptionWindowDto(ConsumptionWindow w)
        => new(w.Days, w.ObservedDays, w.Sales, w.Comp, w.Waste, w.Demand, w.DailyAverage);
}
