/*
 * Saves the purchase assistant settings after a permission check and supplier validation, and
 * provides read helpers for settings, supplier names and purchase draft DTOs. SaveSettingsAsync
 * writes the single settings row through the shared db context and bumps cacheVersion only once
 * the save succeeds. LoadSettingsAsync reads that same row untracked and falls back to defaults.
 * ToDraftDtoAsync combines a draft with caller-supplied item and warehouse maps plus its own
 * supplier and restaurant lookups.
 */
using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Inventory.Forecast;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Server.Inventory;
using Galvotec.Pos.Server.Services;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Purchasing;

public sealed partial class PurchasingService
{
    /// <summary>
    /// Satın alma asistanı ayarlarını kaydeder. Yalnızca Yönetici (settings_manage).
    /// Tedarikçi teslim süreleri tek istekte eksiksiz gönderilmeli (liste belgesidir).
    /// </summary>
    public async Task<PurchaseAssistantSettingsDto> SaveSettingsAsync(
        PurchaseAssistantSettingsRequest r, CancellationToken ct)
    {
        (await contexts.CreateAsync(aua.ezu.aHy(), ct: ct)).Require(Permission.ManageSettings);

        // Tedarikçi bütünlüğü: her istekteki SupplierId gerçek bir tedarikçi olmalı.
        var ids = r.SupplierLeadTimes.Select(s => s.SupplierId).Distinct().ToList();
        // Distinct shrinks the count when a supplier repeats, so [A, B, A] gives 2 against 3 and
        // is rejected; ToDictionary below would otherwise throw on the duplicate key.
        if (ids.Count != r.SupplierLeadTimes.Count)
            throw new DomainException(aua.ezu.gZ());
        // One query returns the ids that exist; an empty request gives zero against zero and
        // passes.
        var existing = await db.Suppliers.Where(s => ids.Contains(s.Id))
            .Select(s => s.Id).ToListAsync(ct);
        // Only the first missing id is reported, even if several are unknown.
        if (existing.Count != ids.Count)
            throw new NotFoundException(aua.ezu.aaj(), ids.Except(existing).First());

        // Only the first settings row is used; when none exists a default is added, so this save
        // inserts instead of updating.
        var s = await db.Set<PurchaseAssistantSettings>().FirstOrDefaultAsync(ct);
        if (s is null)
        {
            s = PurchaseAssistantSettings.CreateDefault();
            db.Add(s);
        }

        var leadTimes = r.SupplierLeadTimes.ToDictionary(x => x.SupplierId, x => x.LeadTimeDays);
        s.Update(r.DefaultLeadTimeDays, r.DefaultCoverageDays, r.ServiceLevelPercent,
                 r.IncludeWasteInDemand, leadTimes);
        await db.SaveChangesAsync(ct);
        // Runs only after SaveChangesAsync completes, so a failed save leaves the version
        // unchanged.
        cacheVersion.Bump();
        return await ToSettingsDtoAsync(s, ct);
    }

    // Kayıt yoksa varsayılan ayarlar döner (salt okunur).
    private async Task<PurchaseAssistantSettings> LoadSettingsAsync(CancellationToken ct)
    {
        // The untracked row or unsaved default is read-only here; edits to it are never persisted
        // by this context.
        return await db.Set<PurchaseAssistantSettings>().AsNoTracking().FirstOrDefaultAsync(ct)
            ?? PurchaseAssistantSettings.CreateDefault();
    }

    /// <summary>
    /// Bir dizi supplier id'si için tek round trip'te adlarını resolve eder. NULL id'ler
    /// dictionary'ye konulmaz.
    /// </summary>
    private async Task<Dictionary<Guid, string>> ResolveSupplierNamesAsync(
        IEnumerable<Guid?> ids,
        CancellationToken ct)
    {
        // Nulls and duplicates are dropped first; an empty result skips the database entirely.
        var list = ids.Where(x => x.HasValue).Select(x => x!.Value).Distinct().ToList();
        if (list.Count == 0)
            return new Dictionary<Guid, string>();

        // Ids with no matching supplier are simply absent from the dictionary.
        return await db.Suppliers.AsNoTracking()
            .Where(x => list.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.Name, ct);
    }

    /// <summary>
    /// The supplier is looked up per call, so mapping many drafts costs one query each for supplier
    /// and restaurant name.
    /// </summary>
    private async Task<PurchaseDraftDto> ToDraftDtoAsync(
        PurchaseDraft draft,
        IReadOnlyDictionary<Guid, StockItem> items,
        IReadOnlyDictionary<Guid, string> warehouses,
        bool fullPhone,
        CancellationToken ct)
    {
        string? supplierTax = null;
        string? supplierPhone = null;
        if (draft.SupplierId.HasValue)
        {
            var supplier = await db.Suppliers.AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == draft.SupplierId.Value, ct);
            // A missing supplier leaves both tax number and phone null; the phone is masked unless
            // fullPhone is set.
            if (supplier is not null)
            {
                supplierTax = supplier.TaxNumber;
                supplierPhone = fullPhone ? supplier.Phone : Mapping.MaskPhone(supplier.Phone);
            }
        }

        // Null when no settings row exists.
        var restaurantName = await db.Settings.AsNoTracking()
            .Select(x => x.RestaurantName)
            .FirstOrDefaultAsync(ct);

        // Gross is rounded net plus VAT; lines follow LineNo order, the base unit falls back to
        // Piece for items not in the map, and a null Reason becomes empty.
        return new PurchaseDraftDto(
            draft.Id, draft.Code, draft.No, draft.Status, draft.BusinessDate, draft.CreatedAt, draft.CreatedByName,
            draft.WarehouseId, warehouses.GetValueOrDefault(draft.WarehouseId), draft.SupplierId, draft.SupplierName,
            draft.Note, draft.ExpectedDate, draft.NetTotal, draft.VatTotal, MoneyMath.Round(draft.NetTotal + draft.VatTotal),
            draft.PostedDocumentId, draft.PostedDocumentCode, draft.PostedAt, draft.CancelReason,
            draft.Lines.OrderBy(x => x.LineNo).Select(x => new PurchaseDraftLineDto(
                x.Id, x.LineNo, x.StockItemId, x.StockItemName, x.Quantity, InventoryMapping.ToDto(x.Unit), x.ConversionId,
                x.UnitLabel, x.StockQuantity,
                InventoryMapping.ToDto(items.GetValueOrDefault(x.StockItemId)?.Unit ?? Galvotec.Pos.Core.Inventory.StockUnit.Piece),
                x.UnitPrice, x.VatRate, x.NetAmount, x.VatAmount, x.SuggestedStockQuantity, x.Reason ?? string.Empty)).ToList(),
            draft.SlipNo, draft.SentAt, draft.ReceivedAt,
            supplierTax, supplierPhone, null, restaurantName);
    }
}
