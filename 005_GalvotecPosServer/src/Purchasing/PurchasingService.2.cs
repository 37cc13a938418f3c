using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Core.Access;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Inventory.Forecast;
using Galvotec.Pos.Core.Inventory.Pricing;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Suppliers;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Inventory;
using Galvotec.Pos.Server.Security;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Purchasing;

/// <summary>
/// Tworzenie, aktualizacja i zarządzanie draftami zakupowymi.
/// Obsługuje cykl życia draftu i ustawienia asystenta zakupów.
/// </summary>
public sealed partial class PurchasingService
{
    public async Task<PurchaseDraftDto> UpdateDraftAsync(Guid id, UpdatePurchaseDraftRequest r, CancellationToken ct)
    {
        var ctx = await sfw.CreateAsync(OperationCodes.PurchaseUpdate, ct: ct);
        ctx.Require(Permission.PosManager);
        var draft = await LoadAsync(id, ct);
        await RequireWarehouseAsync(r.WarehouseId, ct);

        // Stock items are loaded in one query before any line is added, so an unknown item fails
        // the whole update before the draft is changed.
        var items = await LoadStockItemsAsync(r.Lines.Select(l => l.StockItemId), ct);
        string supplierName = r.SupplierName;
        // A given SupplierId overrides the supplied SupplierName with the stored name; an unknown
        // id throws. With no id the free-text name from the request is kept.
        if (r.SupplierId is { } sid)
            supplierName = (await LoadSupplierNamesAsync([sid], ct))
                           .GetValueOrDefault(sid) ?? throw new NotFoundException(OperationCodes.SupplierNotFound, sid);

        draft.SetHeader(r.WarehouseId, supplierId: r.SupplierId, supplierName: supplierName,
                        note: r.Note, expectedDate: r.ExpectedDate);
        // Lines are replaced wholesale rather than merged: every line missing from the request is
        // dropped, and an empty Lines list leaves the draft with no lines.
        draft.ClearLines();
        foreach (var l in r.Lines) AddLine(draft, items, l);

        await sfv.SaveChangesAsync(ct);
        // Each successful change calls Bump after saving, so it only runs once the write has gone
        // through.
        sga.Bump();
        return await GetDraftAsync(id, ct);
    }

    public async Task<PurchaseDraftDto> PostDraftAsync(Guid id, PostPurchaseDraftRequest r, CancellationToken ct)
    {
        var ctx = await sfw.CreateAsync(OperationCodes.PurchasePost, ct: ct);
        ctx.Require(Permission.PosManager);
        var draft = await LoadAsync(id, ct);

        // Zbieramy wszystkie błędy walidacji linii i zatwierdzamy całość,
        // zamiast wychodzić na pierwszej.
        var errors = new List<string>();
        // Every line is checked and all messages are gathered before throwing, so one
        // ConflictException reports every bad line at once; Distinct drops repeated messages.
        for (int i = 0; i < draft.Lines.Count; i++)
        {
            var line = draft.Lines[i];
            // Zero and negative quantities are both rejected; line numbers in the message are
            // 1-based, so the third line reads as (Linia 3).
            if (line.Quantity <= 0)
                errors.Add(OperationCodes.InventoryDocumentLineRequired +
                           (r.Language is null ? $" (Linia {i + 1})" : $" ({i + 1})"));
            if (line.UnitPrice <= 0)
                errors.Add(OperationCodes.InventoryDocumentLineRequired +
                           (r.Language is null ? $" (Linia {i + 1} - cło startowe 0)" : $" ({i + 1} - cło startowe 0)"));
        }
        // Nothing is marked or saved when any line fails, so a rejected post leaves the draft
        // untouched.
        if (errors.Count > 0)
            throw new ConflictException(OperationCodes.PurchasePost,
                string.Join("; ", errors.Distinct()));

        draft.MarkPosted(ctx);
        await sfv.SaveChangesAsync(ct);
        sga.Bump();
        return await GetDraftAsync(id, ct);
    }

    public async Task<PurchaseDraftDto> CancelDraftAsync(Guid id, CancelPurchaseDraftRequest r, CancellationToken ct)
    {
        var ctx = await sfw.CreateAsync(OperationCodes.PurchaseCancel, ct: ct);
        ctx.Require(Permission.PosManager);
        var draft = await LoadAsync(id, ct);
        draft.Cancel(r.Reason, ctx);
        await sfv.SaveChangesAsync(ct);
        sga.Bump();
        return await GetDraftAsync(id, ct);
    }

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
    /// Shared path for send, receive and revert. Unlike the other mutations it does not require
    /// PosManager here, so any permission rule rests on the context or on the draft's own
    /// transition method.
    /// </summary>
    private async Task<PurchaseDraftDto> ChangeStatusAsync(Guid id, string operation,
        Action<PurchaseDraft, OpContext> apply, CancellationToken ct)
    {
        var ctx = await sfw.CreateAsync(operation, ct: ct);
        var draft = await LoadAsync(id, ct);
        apply(draft, ctx);
        await sfv.SaveChangesAsync(ct);
        sga.Bump();
        return await GetDraftAsync(id, ct);
    }

    private static void AddLine(PurchaseDraft draft, IReadOnlyDictionary<Guid, StockItem> items,
                                PurchaseDraftLineRequest l)
    {
        var item = items.GetValueOrDefault(l.StockItemId)
                   ?? throw new NotFoundException(OperationCodes.StockItemNotFound, l.StockItemId);
        draft.AddLine(item, l.Quantity, InventoryMapping.ToCore(l.Unit), l.ConversionId,
                      unitPrice: l.UnitPrice, vatRate: l.VatRate,
                      suggestedStockQuantity: l.SuggestedStockQuantity, reason: l.Reason);
    }

    private async Task<PurchaseDraft> LoadAsync(Guid id, CancellationToken ct)
    {
        // Only purchase-order documents are found, so an id of another document type reports
        // PurchaseNotFound. Lines come back ordered by LineNo with their conversions.
        var d = await sfv.PurchaseDrafts
            .Include(x => x.Lines.OrderBy(l => l.LineNo))
                .ThenInclude(l => l.Conversion)
            .FirstOrDefaultAsync(x => x.DocumentType == DocumentType.PurchaseOrder && x.Id == id, ct);
        return d ?? throw new NotFoundException(OperationCodes.PurchaseNotFound, id);
    }

    private async Task<Dictionary<Guid, StockItem>> LoadStockItemsAsync(IEnumerable<Guid> ids, CancellationToken ct)
    {
        // Duplicates are removed first so the count check compares distinct ids; two lines for the
        // same item still pass. Any missing id throws without saying which one.
        var arr = ids.Distinct().ToArray();
        var rows = await sfv.StockItems.AsNoTracking()
            .Include(i => i.Conversions)
            .Where(i => arr.Contains(i.Id)).ToListAsync(ct);
        var map = rows.ToDictionary(i => i.Id);
        if (map.Count != arr.Length) throw new NotFoundException(OperationCodes.StockItemNotFound);
        return map;
    }

    private async Task<Dictionary<Guid, string>> LoadSupplierNamesAsync(
        IEnumerable<Guid?> ids, CancellationToken ct)
    {
        // Null ids are skipped; an input of only nulls yields an empty dictionary.
        var arr = ids.Where(id => id.HasValue).Select(id => id!.Value).Distinct().ToArray();
        return await sfv.Suppliers.AsNoTracking()
            .Where(s => arr.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.Name, ct);
    }

    private async Task RequireWarehouseAsync(Guid id, CancellationToken ct)
    {
        bool exists = await sfv.Warehouses.AsNoTracking().AnyAsync(w => w.Id == id, ct);
        if (!exists) throw new NotFoundException(OperationCodes.WarehouseNotFound, id);
    }

    private async Task<Dictionary<Guid, string>> LoadWarehouseNamesAsync(CancellationToken ct)
        => await sfv.Warehouses.AsNoTracking()
            .ToDictionaryAsync(w => w.Id, w => w.Name, ct);

    /// <summary>
    /// Null and empty both become null; longer strings are cut to max characters, e.g.
    /// Trunc("abcdef", 4) gives "abcd".
    /// </summary>
    private static string? Trunc(string? s, int max)
        => string.IsNullOrEmpty(s) ? null : (s.Length <= max ? s : s[..max]);

    /// <summary>
    /// Marks every unused, unexpired code as used in one bulk update that bypasses change tracking,
    /// and returns how many rows changed. Codes expiring exactly now are not consumed.
    /// </summary>
    private async Task<int> ConsumeReceivingSourceCodesAsync(CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        return await sfv.PurchaseReceivingSourceCodes
            .Where(x => x.UsedAt == null && x.ExpiresAt > now)
            .ExecuteUpdateAsync(x => x.SetProperty(y => y.UsedAt, now), ct);
    }

    private async Task<PurchaseDraftDto> ToDto(PurchaseDraft d, IReadOnlyDictionary<Guid, string> warehouses,
                                               IReadOnlyDictionary<Guid, StockItem> items,
                                               bool fullPhone, CancellationToken ct)
    {
        // A GL activation is looked up only for posted drafts that have no posting receipt yet;
        // otherwise the posted flag below already follows from PostingReceiptId.
        var existingActivation = d.Status == PurchaseDraftStatus.Posted && d.PostingReceiptId == null
            ? await sfv.GLActivations.AsNoTracking().FirstOrDefaultAsync(a => a.SourceDraftId == d.Id, ct)
            : null;
        var activationView = await GLPosting.LoadDraftActivationViewAsync(sfv, d, ct);

        string messengerName = (await OperatorContextResolver.ResolveManySafeAsync(
            sfv, [d.SentToMessengerById], ct))[d.SentToMessengerById];

        return new PurchaseDraftDto(d.Id, d.DocumentNo, d.DocumentType, d.Status, d.WarehouseId,
            warehouses.GetValueOrDefault(d.WarehouseId, "?"), d.SupplierId, d.SupplierName, d.Note, d.CreatedAt,
            d.ExpectedDate, d.CreationMode, d.RecommendationId, d.IssuedAt, d.ReceivedAt, d.CompletedAt,
            d.Lines.OrderBy(l => l.LineNo).Select(l => new PurchaseDraftLineDto(l.Id, l.LineNo, l.StockItemId, l.Item.Name, l.Quantity,
                    InventoryMapping.FromCore(l.Unit), l.Conversion?.Id, l.Conversion?.Name, l.Conversion?.Factor,
                    l.UnitPrice, l.VatRate, l.SuggestedStockQuantity, l.Reason, l.SourceSupplierId,
                    l.ProcessingRecipeId, l.ProcessingRecipe is { } r
                        ? new ProcessingRecipeReferenceDto(r.Id, r.Code, r.Name) : null)).ToList(),
            d.CreatedById, ProjectName(d.CreatedById, d.CreatedByName),
            PhoneDto.FromRequired(d.CreatedByPhonePrefix, d.CreatedByPhone, fullPhone),
            d.SentToMessengerAt, ProjectName(d.SentToMessengerById, messengerName), d.MessengerNote, d.CancellationReason,
            d.UpdatedAt, d.PostingReceiptId != null || (d.Status == PurchaseDraftStatus.Posted
                && existingActivation is not null && existingActivation.SeedingStatus is GLSeedingStatus.Posted or GLSeedingStatus.Superseded or GLSeedingStatus.ReversedBySale),
            PostingDecisionGate.Supports(d),
            activationView.HasOpeningItems && existingActivation is not null,
            activationView.HasOpeningItems,
            activationView.CanAmend,
            activationView.AmendmentBlocker);
    }

    private async Task<PurchaseAssistantSettingsDto> ToSettingsDto(
        PurchaseAssistantSettings s, CancellationToken ct)
    {
        // When several warehouses are flagged as default freezer, the first by name is shown. The
        // third value is true when none is flagged.
        var freezer = await sfv.Warehouses.AsNoTracking()
            .Where(w => w.IsDefaultFreezeWarehouse)
            .OrderBy(w => w.Name)
            .Select(w => new { w.Id, w.Name })
            .FirstOrDefaultAsync(ct);

        return new PurchaseAssistantSettingsDto(
            s.DefaultFreezeWarehouseId,
            freezer?.Name,
            freezer is null,
            s.ThawingShare,
            s.SafetyStockMultiplier,
            s.ProductionForecastMode,
            s.PackageSizeMultiple,
            s.OrderAlignment,
            s.SearchWindowDays,
            s.CumulativeWindowDays,
            s.FallbackLeadTimeDays,
            s.LeadTimeTargetQuantile,
            s.AdaptLeadTimeToSeason,
            s.RespectMinimumQuantities,
            s.ApplyMultiplePackaging,
            (int)s.AdviceHorizon,
            s.WeekendMultiplier,
            s.SupplierDayPolicy,
            s.MinOrderValueForSupply,
            s.DeliveryReliabilityThreshold,
            s.ConfidenceThreshold,
            s.TrendThreshold,
            s.SeasonalThreshold,
            s.SupportedWeekdays.ToIsoChars(),
            s.UpdatedAt);
    }

    public async Task<PurchaseAssistantSettingsDto> SaveSettingsAsync(
        PurchaseAssistantSettingsRequest r, CancellationToken ct)
    {
        var ctx = await sfw.CreateAsync(OperationCodes.PurchaseAssistantSettings, ct: ct);
        ctx.Require(Permission.PosManager);

        // Settings live in a single row; when it is missing, defaults are created and added so the
        // save below inserts it.
        var s = await sfv.PurchaseAssistantSettings
            .FirstOrDefaultAsync(x => x.Id == PurchaseAssistantSettings.SingletonId, ct);
        if (s is null)
        {
            s = DefaultSettings();
            sfv.PurchaseAssistantSettings.Add(s);
        }

        // A chosen freezer warehouse must exist and carry the default-freezer flag; a null id
        // skips the check and is passed on to Apply as is.
        if (r.DefaultFreezeWarehouseId is { } id)
        {
            var freezer = await sfv.Warehouses.AsNoTracking()
                .FirstOrDefaultAsync(w => w.Id == id, ct)
                ?? throw new NotFoundException(OperationCodes.WarehouseNotFound, id);

            if (!freezer.IsDefaultFreezeWarehouse)
                throw new ConflictException(OperationCodes.WarehouseNotDefaultFreezer,
                    $"Magazyn {id} nie jest oznaczony jako domyślny magazyn mrożenia.");
        }

        s.Apply(
            r.DefaultFreezeWarehouseId,
            r.ThawingShare,
            r.SafetyStockMultiplier,
            r.ProductionForecastMode,
            r.PackageSizeMultiple,
            r.OrderAlignment,
            r.SearchWindowDays,
            r.CumulativeWindowDays,
            r.FallbackLeadTimeDays,
            r.LeadTimeTargetQuantile,
            r.AdaptLeadTimeToSeason,
            r.RespectMinimumQuantities,
            r.ApplyMultiplePackaging,
            (ForecastHorizon)r.DefaultForecastHorizonDays,
            r.WeekendMultiplier,
            r.SupplierDayPolicy,
            r.MinOrderValueForSupply,
            r.DeliveryReliabilityThreshold,
            r.ConfidenceThreshold,
            r.TrendThreshold,
            r.SeasonalThreshold,
            r.SupportedWeekdaysIso ?? s.SupportedWeekdays.ToIsoChars());

        await sfv.SaveChangesAsync(ct);
        sga.Bump();

        return await ToSettingsDto(s, ct);
    }

    public async Task<PurchaseAssistantSettingsDto> GetSettingsAsync(CancellationToken ct)
    {
        var settings = await LoadSettingsAsync(ct);
        return await ToSettingsDto(settings, ct);
    }

    private sealed record GoodsSnapshot(StockItem Item, decimal OnHand, decimal InTransit,
        DateOnly? HistoryStart, List<DailyConsumption> Daily, decimal YearDemand,
        List<PurchaseRecord> Purchases);

    private sealed record GoodsSnapshotKey(DateOnly AsOf, long Sequence,
        PurchaseAssistantSettings Settings, IReadOnlyList<GoodsSnapshot> Items);

    private sealed partial record ctw(PurchaseSuggestionLineDto Line, Guid? DefaultWarehouseId,
        Guid? LastWarehouseId);

    /// <summary>
    /// Market projections are kept for 60 seconds.
    /// </summary>
    private static readonly TimeSpan MarketProjectionTtl = TimeSpan.FromSeconds(60);

    internal static ConsumptionWindowDto ToConsumptionWindowDto(ConsumptionWindow w)
        => new(w.Days, w.ObservedDays, w.Sales, w.Comp, w.Waste, w.Demand, w.DailyAverage);
}
