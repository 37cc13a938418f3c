/*
 * Serves two read-only executive report queries: finding stock items whose purchase cost rose and
 * loading the lists behind report filters. The cost query pulls matching purchase lines into
 * memory, groups them by stock item, compares each item's two latest costs, then fetches names for
 * the qualifying items in one query. The filter query reads the business date and settings first
 * and returns them with the lists.
 */
using System.Security.Claims;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Core.Inventory;
using Microsoft.EntityFrameworkCore;
namespace Galvotec.Pos.Server.Reporting;
public sealed partial class ExecReportService
{
    /// <summary>
    /// Maliyet artışı olan stok kalemleri. Son 180 gündeki onaylı, iptal edilmemiş stok giriş
    /// belgelerinde her kalemin son iki UnitCost kaydı karşılaştırılır; en yenisi son 60 gün içinde olmalı.
    /// Artış = en-yeni / önceki - 1; ≥%10 olanlar, artışa göre azalan sırada.
    /// </summary>
    public async Task<IReadOnlyList<(string Name, decimal Pct)>> GetCostIncreasesAsync(DateOnly today, CancellationToken ct)
    {
        var since = today.AddDays(-180);
        var rows = await _db.StockDocumentLines.AsNoTracking()
            .Join(_db.StockDocuments.AsNoTracking(), l => l.DocumentId, d => d.Id, (l, d) => new { l, d })
            .Where(x => x.d.Type == StockDocumentType.Purchase && x.d.Status == StockDocumentStatus.Posted
                && x.d.ReversalOfId == null
                && x.d.BusinessDate >= since)
            .Select(x => new { x.l.StockItemId, x.d.BusinessDate, x.d.CreatedAt, x.l.UnitCost })
            .ToListAsync(ct);

        var unit = new List<(Guid Id, decimal Pct)>();
        foreach (var grp in rows.GroupBy(r => r.StockItemId))
        {
            // Several purchases on one business date are ordered by creation time, so the later
            // entry counts as newest.
            var last2 = grp.OrderByDescending(r => r.BusinessDate).ThenByDescending(r => r.CreatedAt).Take(2).ToList();
            // Skips items with a single purchase, a newest purchase older than 60 days, or a
            // previous cost of zero or less, which would make the division fail or give a
            // meaningless result.
            if (last2.Count < 2 || last2[0].BusinessDate < today.AddDays(-60) || last2[1].UnitCost <= 0m)
                continue;
            // Example: a previous cost of 100 and a newest cost of 110 give (110 - 100) / 100 *
            // 100 = 10, which passes the 10 percent threshold.
            var pct = (last2[0].UnitCost - last2[1].UnitCost) / last2[1].UnitCost * 100m;
            if (pct >= 10m) unit.Add((grp.Key, Math.Round(pct, 1)));
        }
        // Returning early skips the name lookup when nothing qualifies.
        if (unit.Count == 0) return Array.Empty<(string, decimal)>();

        var ids = unit.Select(x => x.Id).ToList();
        var names = await _db.StockItems.AsNoTracking()
            .Where(i => ids.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, i => i.Name, ct);

        // Items whose name is not found in the lookup are listed as "?".
        return unit.OrderByDescending(x => x.Pct)
            .Select(x => (names.TryGetValue(x.Id, out var n) ? n : "?", x.Pct))
            .ToList();
    }

    /// <summary>Id↔ad-eslesmesi: filtre seçenekleri + isim eksikliği toplu doldurma.</summary>
    public async Task<ExecFilterOptionsDto> GetFilterOptionsAsync(ClaimsPrincipal user, CancellationToken ct)
    {
        var today = await _clock.GetBusinessDateAsync(_db, ct);
        var settings = await _settings.GetAsync(_db, ct);

        var stationList = await _db.Areas.AsNoTracking()
            .Where(a => a.IsActive)
            .OrderBy(a => a.SortOrder).ThenBy(a => a.Name)
            .Select(a => new FilterOptionDto(a.Id, a.Name))
            .ToListAsync(ct);

        var categoryList = await _db.Categories.AsNoTracking()
            .OrderBy(c => c.Name)
            .Select(c => new FilterOptionDto(c.Id, c.Name))
            .ToListAsync(ct);

        var waiterList = await _db.Users.AsNoTracking()
                .Where(w => w.IsActive)
                .OrderBy(w => w.Name)
                .Select(w => new FilterOptionDto(w.Id, w.Name))
                .ToListAsync(ct);

        // The last flag is computed from the calling user by HasCostAccess.
        return new ExecFilterOptionsDto(stationList, categoryList, waiterList, today,
            settings.BusinessDayStartHour, HasCostAccess(user));
    }
}
