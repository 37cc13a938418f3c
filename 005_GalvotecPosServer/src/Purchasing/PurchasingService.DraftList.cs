/*
 * Lists up to 200 purchase drafts, newest first, optionally filtered by status, as summary DTOs.
 * Warehouse names are loaded once and looked up per draft, with "?" when a warehouse is unknown;
 * the gross total is net plus VAT, rounded.
 */
using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Core.Inventory.Forecast;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Purchasing;

public sealed partial class PurchasingService
{
    /// <summary>Satın alma taslaklarını listeler — isteğe bağlı durum filtresi, en yeni 200 kayıt.</summary>
    public async Task<IReadOnlyList<PurchaseDraftSummaryDto>> ListDraftsAsync(
        Galvotec.Pos.Contracts.Purchasing.PurchaseDraftStatus? status,
        CancellationToken ct)
    {
        // Lines are included because the summary reports their count; entities are untracked, so
        // changes to them are not saved.
        IQueryable<PurchaseDraft> query = db.Set<PurchaseDraft>()
            .AsNoTracking()
            .Include(d => d.Lines);

        if (status.HasValue)
        {
            var s = status.Value;
            query = query.Where(d => d.Status == s);
        }

        // Sorting before Take keeps the 200 latest by CreatedAt; AsSplitQuery loads lines in a
        // separate query instead of repeating draft rows per line.
        var drafts = await query
            .OrderByDescending(d => d.CreatedAt)
            .Take(200)
            .AsSplitQuery()
            .ToListAsync(ct);

        var names = await LoadWarehouseNamesAsync(ct);

        return drafts.Select(d => MapDraftSummary(d, names)).ToList();
    }

    /// <summary>Liste satırı; depo adı toplu çözülmüş adlardan gelir.</summary>
    private static PurchaseDraftSummaryDto MapDraftSummary(PurchaseDraft d, IReadOnlyDictionary<Guid, string> warehouses)
        => new(d.Id, d.Code, d.Status, d.BusinessDate, d.CreatedAt, d.CreatedByName, d.SupplierName ?? string.Empty,
            warehouses.GetValueOrDefault(d.WarehouseId, "?"), d.Lines.Count, d.NetTotal, d.PostedDocumentCode ?? string.Empty,
            d.SlipNo, d.SentAt, d.ReceivedAt, d.ExpectedDate, Galvotec.Pos.Core.Common.MoneyMath.Round(d.NetTotal + d.VatTotal));
}
