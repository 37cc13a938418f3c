/*
 * Builds a per-table report from closed orders over a normalized date range. Each closed order
 * with a table becomes a session, and sessions are grouped by table into rows with sales, guest,
 * seat-time and occupancy figures. Occupancy divides a table's merged occupied minutes by the
 * venue's open hours, which are summed per business day. An optional comparison period adds each
 * table's previous net sales. Rows are then sorted by the requested key, paged, rolled up by area
 * and cut into top-ten lists.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Galvotec.Pos.Data;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Licensing;

namespace Galvotec.Pos.Server.Reporting.Ops
{
    // Masalar raporunun hesap katmanı: sadece KAPANMIŞ (ClosedAt != null) siparişler.
    // Bir masada birden çok sipariş olabilir. Bu rapor ciro özeti değil, masa
    // bazlı gelir/oturma ölçümü.
    public sealed class ExecTableReportService
    {
        /// <summary>
        /// Requested page sizes are clamped to 1..MaxPageSize, with 50 used when none is given.
        /// </summary>
        public const int MaxPageSize = 200;

        private readonly PosDbContext          _db;
        private readonly BusinessClock         _clock;
        private readonly SettingsCache         _settings;
        private readonly ServerLicense         _license;

        public ExecTableReportService(PosDbContext db, BusinessClock clock, SettingsCache settings, ServerLicense license)
        {
            _db = db;
            _clock = clock;
            _settings = settings;
            _license = license;
        }

        // Masası olan kapanmış siparişleri ve iş günlerine göre toplam açık saati okur.
        private async System.Threading.Tasks.Task<(List<ExecTableReportService.TableSession> List, double OpenHours)> LoadSessionsAsync(
            ExecReportFilter f, DateOnly from, DateOnly to, System.Threading.CancellationToken ct)
        {
            // Both reads below use this one filtered query, built with the license's trial flag.
            var orders = ExecOrderFilter.ClosedOrders(_db, f, from, to, _license.IsTrial);
            var result = await orders
                .Where(o => o.TableId != null && o.ClosedAt != null)
                .Select(o => new ExecTableReportService.TableSession(o.TableId!.Value, o.OpenedAt, o.ClosedAt!.Value, o.TotalAmount, o.GuestCount))
                .ToListAsync(ct);

            // Açık saat iş günlerine göre toplanır: her gün ilk açılıştan son kapanışa.
            var openHours = (await orders
                .Where(o => o.ClosedAt != null)
                .GroupBy(o => o.BusinessDate)
                .Select(g => new { First = g.Min(o => o.OpenedAt), Last = g.Max(o => o.ClosedAt!.Value) })
                .ToListAsync(ct))
                .Sum(d => Math.Max(0d, (d.Last - d.First).TotalHours));

            // openHours counts every closed order in the filter, including orders without a table.
            // For example, a day whose first opening is 10:00 and last closing is 22:30 adds 12.5
            // hours, and a negative span adds 0.
            return (result, openHours);
        }

        // Birleşmiş oturma uzunluğu (dakika): çakışan aralıklar tek kez sayılır,
        // aralıklar arasındaki boşluk toplanmaz.
        internal static double MergedMinutes(IEnumerable<(DateTimeOffset Start, DateTimeOffset End)> intervals)
        {
            // Intervals with End <= Start are dropped, and empty input returns 0. Example:
            // 10:00-11:00, 10:30-12:00 and 13:00-13:30 merge into 120 minutes, then a new run of
            // 30 minutes starts, for a total of 150.
            var total = 0d;
            DateTimeOffset? start = null;
            DateTimeOffset? end = null;
            foreach (var i in intervals.Where(i => i.End > i.Start).OrderBy(i => i.Start))
            {
                // A new run starts only when the start is strictly after the current end, so
                // touching intervals join one run.
                if (end is null || i.Start > end)
                {
                    if (end is not null) total += (end.Value - start!.Value).TotalMinutes;
                    start = i.Start;
                    end = i.End;
                }
                else if (i.End > end)
                {
                    end = i.End;
                }
            }
            // Adds the last open run, because the loop only adds a run when the next one begins.
            if (end is not null) total += (end.Value - start!.Value).TotalMinutes;
            return total;
        }

        public async System.Threading.Tasks.Task<TableReportDto> ReportAsync(
            ExecReportFilter requested, string? sort, int? page, int? pageSize, System.Threading.CancellationToken ct)
        {
            var businessDate = await _clock.GetBusinessDateAsync(_db, ct);
            // Only the normalized filter is used from here on, and it is the one returned in the
            // DTO.
            var f = Galvotec.Pos.Server.Reporting.Exec.ExecReportFilters.Normalize(requested, businessDate);
            var settings = await _settings.GetAsync(_db, ct);

            var (sessions, openHours) = await LoadSessionsAsync(f, f.From, f.To, ct);

            IReadOnlyDictionary<Guid, decimal>? prev = null;
            if (f.Compare != ComparisonMode.None)
            {
                // If no comparison period comes back, prev stays null and every PreviousNetSales
                // is null. Otherwise a table with no earlier orders gets 0 through
                // GetValueOrDefault.
                var periods = ReportPeriods.Comparison(f.From, f.To, f.Compare);
                if (periods is not null)
                {
                    var prevOrders = ExecOrderFilter.ClosedOrders(_db, f, periods.Value.Item1, periods.Value.Item2, _license.IsTrial)
                        .Where(o => o.TableId != null);
                    prev = await prevOrders
                        .GroupBy(o => o.TableId!.Value)
                        .Select(x => new { x.Key, Net = x.Sum(o => o.TotalAmount) })
                        .ToDictionaryAsync(x => x.Key, x => x.Net, ct);
                }
            }

            var areas = await _db.Areas.AsNoTracking().ToDictionaryAsync(a => a.Id, ct);
            var sessionTables = sessions.Select(s => s.TableId).Distinct().ToList();
            // Because && binds tighter than ||, the query keeps active tables in the chosen area
            // plus any table that had a session, so an inactive table with sales still gets a row.
            var tables = await _db.Tables.AsNoTracking()
                .Where(t => t.IsActive && (f.AreaId == null || t.AreaId == f.AreaId) || sessionTables.Contains(t.Id))
                .ToListAsync(ct);
            var activeTableCount = tables.Count(t => t.IsActive);

            // A lookup returns an empty sequence for a missing key, so a table without sessions
            // gets zero counts, 0 minutes and no revenue per hour.
            var byTable = sessions.ToLookup(s => s.TableId);
            var rows = tables.Select(t =>
            {
                var list = byTable[t.Id].ToList();
                var net = list.Sum(s => s.Net);
                var minutes = MergedMinutes(list.Select(s => (s.OpenedAt, s.ClosedAt)));
                // Seat time is the plain per-session mean, without merging overlaps, and each
                // negative span counts as 0.
                var seat = list.Count == 0 ? 0d : list.Average(s => Math.Max(0d, (s.ClosedAt - s.OpenedAt).TotalMinutes));
                // Example: 300 merged minutes over 12.5 open hours gives 300 / 750 * 100 = 40.0.
                // The result is rounded to one decimal away from zero and capped at 100.
                var occupancy = openHours <= 0d ? 0m : Math.Min(100m, Math.Round((decimal)(minutes / (openHours * 60d) * 100d), 1, MidpointRounding.AwayFromZero));
                areas.TryGetValue(t.AreaId, out var area);
                // Revenue per hour is null when there are no occupied minutes. For example, net
                // 600 over 150 minutes gives 240.
                return new TableRowDto(
                    t.Id, t.Name, t.AreaId, area?.Name ?? Msg.S(16991), t.Capacity,
                    list.Count, net, list.Count == 0 ? 0m : MoneyMath.Round(net / list.Count),
                    list.Sum(s => s.Guests),
                    Math.Round(minutes, 1), Math.Round(seat, 1), occupancy,
                    minutes > 0 ? MoneyMath.Round(net / (decimal)(minutes / 60d)) : null,
                    t.PosX, t.PosY,
                    prev is null ? null : prev.GetValueOrDefault(t.Id));
            }).ToList();

            var comparer = StringComparer.CurrentCulture;
            // The key is lowercased with the invariant culture, and any unmatched key falls to the
            // net-sales order. Every order ends with a name tiebreak under the current culture.
            var ordered = (sort ?? Msg.S(16992)).ToLowerInvariant() switch
            {
                var k when k == Msg.S(16993) => rows.OrderByDescending(r => r.OccupancyPercent).ThenByDescending(r => r.NetSales).ThenBy(r => r.Name, comparer),
                var k when k == Msg.S(16994) => rows.OrderByDescending(r => r.SessionCount).ThenByDescending(r => r.NetSales).ThenBy(r => r.Name, comparer),
                var k when k == Msg.S(16995) => rows.OrderByDescending(r => r.AverageSeatMinutes).ThenBy(r => r.Name, comparer),
                var k when k == Msg.S(16996) => rows.OrderBy(r => r.AreaName, comparer).ThenBy(r => r.Name, comparer),
                _ => rows.OrderByDescending(r => r.NetSales).ThenBy(r => r.Name, comparer)
            };
            var list = ordered.ToList();
            var safePageSize = Math.Clamp(pageSize ?? 50, 1, MaxPageSize);
            // A page past the end yields an empty item list, while the total count still reflects
            // every row.
            var safePage = Math.Max(1, page ?? 1);

            var areaRows = rows.GroupBy(r => r.AreaId).Select(g =>
                {
                    var sessionCount = g.Sum(r => r.SessionCount);
                    var net = g.Sum(r => r.NetSales);
                    // Counts a group's active tables by looking each row up in the loaded table
                    // list.
                    var activeCount = g.Count(r => tables.First(t => t.Id == r.TableId).IsActive);
                    // The denominator counts only active tables, but the numerator sums minutes
                    // from every row in the area. Example: 600 minutes, 2 active tables and 10
                    // open hours give 50.0.
                    var occupancy = openHours <= 0d || activeCount == 0 ? 0m : Math.Min(100m, Math.Round((decimal)(g.Sum(r => r.OccupiedMinutes) / (activeCount * openHours * 60d) * 100d), 1, MidpointRounding.AwayFromZero));
                    // The area's seat average is weighted by session count, so a table with many
                    // sessions counts more.
                    return new AreaRowDto(
                        g.Key, areas.TryGetValue(g.Key, out var a) ? a.Name : Msg.S(16991),
                        activeCount, sessionCount, net,
                        sessionCount == 0 ? 0m : MoneyMath.Round(net / sessionCount),
                        sessionCount == 0 ? 0d : Math.Round(g.Sum(r => r.AverageSeatMinutes * r.SessionCount) / sessionCount, 1),
                        occupancy,
                        prev is null ? null : g.Sum(r => r.PreviousNetSales ?? 0m));
                })
                .OrderByDescending(a => a.NetSales).ThenBy(a => a.Name, comparer)
                .ToList();

            // Averages over all sessions directly, not over the per-table averages.
            var overallAverage = sessions.Count == 0 ? 0d : Math.Round(sessions.Average(s => Math.Max(0d, (s.ClosedAt - s.OpenedAt).TotalMinutes)), 1);

            // Keeps every active table's row, ordered by area name and then table name.
            var idle = rows.Where(r => tables.First(t => t.Id == r.TableId).IsActive)
                .OrderBy(r => r.AreaName, comparer).ThenBy(r => r.Name, comparer).ToList();

            // Both top-ten lists skip rows without sessions, and the final value is the highest
            // table net, or 0 when there are no rows.
            return new TableReportDto(
                settings.CurrencyCode, f, Math.Round(openHours, 2),
                activeTableCount, sessions.Count, overallAverage, list.Count, safePage, safePageSize,
                list.Skip((safePage - 1) * safePageSize).Take(safePageSize).ToList(),
                rows.Where(r => r.SessionCount > 0).OrderByDescending(r => r.NetSales).ThenBy(r => r.Name, comparer).Take(10).ToList(),
                rows.Where(r => r.SessionCount > 0).OrderByDescending(r => r.OccupancyPercent).ThenByDescending(r => r.NetSales).ThenBy(r => r.Name, comparer).Take(10).ToList(),
                areaRows, idle,
                rows.Count == 0 ? 0m : rows.Max(r => r.NetSales));
        }

        /// <summary>
        /// Holds one closed order tied to a table, as loaded by LoadSessionsAsync.
        /// </summary>
        private sealed record TableSession(Guid TableId, DateTimeOffset OpenedAt, DateTimeOffset ClosedAt, decimal Net, int Guests);
    }
}
