/*
 * Builds the purchasing service's helper results: a settings DTO with supplier names and a
 * z-score, a permission-checked draft edit that saves, bumps the shared cache version and re-reads
 * the draft, and a warehouse id-to-name map.
 */
using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Inventory.Forecast;
using Galvotec.Pos.Core.Security;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Purchasing;

public sealed partial class PurchasingService
{
    private async Task<PurchaseAssistantSettingsDto> ToSettingsDtoAsync(
        PurchaseAssistantSettings s, CancellationToken ct)
    {
        var leadTimes = s.SupplierLeadTimes;
        var names = await this.LoadSupplierNamesAsync(leadTimes.Keys.Select(k => (Guid?)k), ct);
        return new PurchaseAssistantSettingsDto(s.DefaultLeadTimeDays, s.DefaultCoverageDays,
            s.ServiceLevelPercent, s.IncludeWasteInDemand, ForecastMath.ZScore(s.ServiceLevelPercent),
            leadTimes.Select(kv => new SupplierLeadTimeDto(
                kv.Key, names.GetValueOrDefault(kv.Key, string.Empty), kv.Value))
                .OrderBy(x => x.SupplierName).ToList());
    }

    private async Task<PurchaseDraftDto> MutateDraftAsync(
        Guid id, string operation, Action<PurchaseDraft, OpContext> apply, CancellationToken ct)
    {
        var op = await this.contexts.CreateAsync(operation, false, ct);
        // The permission check runs before the draft is loaded or apply is called.
        op.Require(Permission.StockManage);
        var draft = await this.DraftGetAsync(id, ct);
        apply(draft, op);
        await this.db.SaveChangesAsync(ct);
        // The version is bumped only after SaveChangesAsync completes, so a failed save leaves it
        // unchanged.
        this.cacheVersion.Bump();
        return await this.GetDraftAsync(id, ct);
    }

    private async Task<Dictionary<Guid, string>> LoadWarehouseNamesAsync(CancellationToken ct)
    {
        return await this.db.Warehouses.AsNoTracking()
            .ToDictionaryAsync(w => w.Id, w => w.Name, ct);
    }
}
