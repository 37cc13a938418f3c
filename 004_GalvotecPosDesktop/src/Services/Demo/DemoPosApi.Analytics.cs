using CashReports;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.Services.Demo;

// The operations reports of the executive screen (tables, floor density, cash) over the demo's
// report history (ReportsDemoData), read the way the server reads its closed orders.
public sealed partial class DemoPosApi
{
    private DemoAnalytics Analytics() => new(ExecEngine());                                  // DemoPosApi.ExecReports.cs

    private sealed class DemoAnalytics(ReportsDemoData data)
    {
        private const int MaxPageSize = 200;

        private (DateOnly From, DateOnly To) Range(ExecReportFilter f)
            => (f.From == default ? data.Today : f.From, f.To == default ? data.Today : f.To);

        /// <summary>
        /// Tables report: one row per table with its closed orders (sessions), their sales and the
        /// minutes the table was taken; overlapping sessions count once. Occupancy is those minutes
        /// over the hours the restaurant was open (first opening to last closing of each day).
        /// </summary>
        public TableReportDto GetTables(ExecReportFilter filter, string sort, int page, int pageSize)
        {
            var (from, to) = Range(filter);
            var f = filter with { From = from, To = to };
            var orders = data.FilteredOrders(f, from, to).ToList();
            var openHours = orders.GroupBy(o => o.Date)
                .Sum(d => Math.Max(0d, (d.Max(o => o.ClosedAt) - d.Min(o => o.OpenedAt)).TotalHours));
            var sessions = orders.Where(o => o.TableId is not null).ToList();
            IReadOnlyDictionary<Guid, decimal>? prev = null;
            if (f.Compare != ComparisonMode.None && ReportPeriods.Comparison(from, to, f.Compare) is { } p)
                prev = data.FilteredOrders(f, p.From, p.To).Where(o => o.TableId is not null)
                    .GroupBy(o => o.TableId!.Value).ToDictionary(g => g.Key, g => g.Sum(o => o.Total));

            var byTable = sessions.ToLookup(o => o.TableId!.Value);
            var tables = data.Tables.Where(t => f.AreaId is null || t.AreaId == f.AreaId || byTable.Contains(t.Id)).ToList();
            var rows = tables.Select(t =>
            {
                var list = byTable[t.Id].ToList();
                var net = list.Sum(o => o.Total);
                var minutes = MergedMinutes(list.Select(o => (o.OpenedAt, o.ClosedAt)));
                var seat = list.Count == 0 ? 0d : list.Average(o => Math.Max(0d, (o.ClosedAt - o.OpenedAt).TotalMinutes));
                var occupancy = openHours <= 0d ? 0m
                    : Math.Min(100m, Math.Round((decimal)(minutes / (openHours * 60d) * 100d), 1, MidpointRounding.AwayFromZero));
                return new TableRowDto(t.Id, t.Name, t.AreaId, t.AreaName, t.Capacity, list.Count, net,
                    list.Count == 0 ? 0m : Money.Round(net / list.Count), list.Sum(o => o.Covers),
                    Math.Round(minutes, 1), Math.Round(seat, 1), occupancy,
                    minutes > 0 ? Money.Round(net / (decimal)(minutes / 60d)) : null,
                    t.X, t.Y, prev?.GetValueOrDefault(t.Id));
            }).ToList();

            var comparer = StringComparer.CurrentCulture;
            var ordered = (sort ?? "revenue").ToLowerInvariant() switch
            {
                "occupancy" => rows.OrderByDescending(r => r.OccupancyPercent).ThenByDescending(r => r.NetSales).ThenBy(r => r.Name, comparer),
                "sessions" => rows.OrderByDescending(r => r.SessionCount).ThenByDescending(r => r.NetSales).ThenBy(r => r.Name, comparer),
                "seat" => rows.OrderByDescending(r => r.AverageSeatMinutes).ThenBy(r => r.Name, comparer),
                "name" => rows.OrderBy(r => r.AreaName, comparer).ThenBy(r => r.Name, comparer),
                _ => rows.OrderByDescending(r => r.NetSales).ThenBy(r => r.Name, comparer),
            };
            var all = ordered.ToList();
            var size = Math.Clamp(pageSize, 1, MaxPageSize);
            var current = Math.Max(1, page);
            var areas = rows.GroupBy(r => r.AreaId).Select(g =>
            {
                var count = g.Sum(r => r.SessionCount);
                var net = g.Sum(r => r.NetSales);
                var occupancy = openHours <= 0d ? 0m
                    : Math.Min(100m, Math.Round((decimal)(g.Sum(r => r.OccupiedMinutes) / (g.Count() * openHours * 60d) * 100d), 1, MidpointRounding.AwayFromZero));
                return new AreaRowDto(g.Key, g.First().AreaName, g.Count(), count, net, count == 0 ? 0m : Money.Round(net / count),
                    count == 0 ? 0d : Math.Round(g.Sum(r => r.AverageSeatMinutes * r.SessionCount) / count, 1), occupancy,
                    prev is null ? null : g.Sum(r => r.PreviousNetSales ?? 0m));
            }).OrderByDescending(a => a.NetSales).ThenBy(a => a.Name, comparer).ToList();
            var seated = rows.Where(r => r.SessionCount > 0).ToList();
            return new TableReportDto(data.Currency, f, Math.Round(openHours, 2), tables.Count, sessions.Count,
                sessions.Count == 0 ? 0d : Math.Round(sessions.Average(o => Math.Max(0d, (o.ClosedAt - o.OpenedAt).TotalMinutes)), 1),
                all.Count, current, size, all.Skip((current - 1) * size).Take(size).ToList(),
                seated.OrderByDescending(r => r.NetSales).ThenBy(r => r.Name, comparer).Take(10).ToList(),
                seated.OrderByDescending(r => r.OccupancyPercent).ThenByDescending(r => r.NetSales).ThenBy(r => r.Name, comparer).Take(10).ToList(),
                areas, rows.OrderBy(r => r.AreaName, comparer).ThenBy(r => r.Name, comparer).ToList(),
                rows.Count == 0 ? 0m : rows.Max(r => r.NetSales));
        }

        /// <summary>Minutes covered by the intervals; overlapping ones count once, gaps not at all.</summary>
        private static double MergedMinutes(IEnumerable<(DateTime Start, DateTime End)> intervals)
        {
            var total = 0d;
            DateTime? start = null, end = null;
            foreach (var i in intervals.Where(i => i.End > i.Start).OrderBy(i => i.Start))
            {
                if (end is null || i.Start > end)
                {
                    if (end is not null) total += (end.Value - start!.Value).TotalMinutes;
                    (start, end) = (i.Start, i.End);
                }
                else if (i.End > end) end = i.End;
            }
            if (end is not null) total += (end.Value - start!.Value).TotalMinutes;
            return total;
        }

        /// <summary>
        /// Floor density: weekday × half-hour grid of the closed orders — tables taken (seated
        /// minutes, overlaps on a table merged), hourly order rate, sales, kitchen lines, take-away
        /// and delivery counts — with the staffing the rules recommend for each slot.
        /// </summary>
        public DensityReportDto GetDensity(ExecReportFilter filter, StaffingRulesDto rules)
        {
            var (from, to) = Range(filter);
            var f = filter with { From = from, To = to };
            var orders = data.FilteredOrders(f, from, to).ToList();
            var tableCount = data.Tables.Count(t => f.AreaId is null || t.AreaId == f.AreaId);
            var occupancy = new Dictionary<DateOnly, int[]>();
            foreach (var g in orders.Where(o => o.TableId is not null).GroupBy(o => (o.Date, o.TableId)))
            {
                var diff = occupancy.TryGetValue(g.Key.Date, out var d) ? d : occupancy[g.Key.Date] = new int[1441];
                var t0 = g.Key.Date.ToDateTime(new TimeOnly(data.DayStartHour, 0));
                int Minute(DateTime at) => (int)Math.Clamp(Math.Floor((at - t0).TotalMinutes), 0d, 1440d);
                int? open = null, close = null;
                foreach (var (o, c) in g.Select(x => (Minute(x.OpenedAt), Minute(x.ClosedAt))).Where(x => x.Item2 > x.Item1).OrderBy(x => x.Item1))
                {
                    if (close is not null && o <= close) { if (c > close) close = c; continue; }
                    if (close is not null) { diff[open!.Value]++; diff[close.Value]--; }
                    (open, close) = (o, c);
                }
                if (close is not null) { diff[open!.Value]++; diff[close.Value]--; }
            }

            var days = orders.Select(o => o.Date).Concat(occupancy.Keys).Distinct().ToList();
            var cells = new List<DensityCellDto>();
            for (var weekday = 0; weekday < 7; weekday++)
            {
                var dates = days.Where(x => ReportPeriods.Weekday(x) == weekday).ToList();
                if (dates.Count == 0) continue;
                var seated = new double[48];
                var peak = new int[48];
                foreach (var date in dates.Where(occupancy.ContainsKey))
                {
                    var running = 0;
                    for (var minute = 0; minute < 1440; minute++)
                    {
                        running += occupancy[date][minute];
                        var slot = (data.DayStartHour * 60 + minute) % 1440 / 30;
                        seated[slot] += running / 30.0;
                        peak[slot] = Math.Max(peak[slot], running);
                    }
                }
                var inDay = orders.Where(o => ReportPeriods.Weekday(o.Date) == weekday).ToList();
                for (var slot = 0; slot < 48; slot++)
                {
                    if (!ReportPeriods.HourInRange(slot / 2, f.FromHour, f.ToHour)) continue;
                    var closed = inDay.Where(o => o.ClosedAt.Hour * 2 + (o.ClosedAt.Minute >= 30 ? 1 : 0) == slot).ToList();
                    var avgOccupied = Math.Round(seated[slot] / dates.Count, 2);
                    var perHour = Math.Round(closed.Count * 2.0 / dates.Count, 2);
                    var staff = Math.Round((double)closed.Select(o => o.UserId).Concat(closed.Select(o => o.CashierId))
                        .Distinct().Count() / dates.Count, 2);
                    var (waiters, cashiers) = StaffingPlanner.Recommend(avgOccupied, perHour, rules);
                    var gap = waiters == 0 && cashiers == 0 ? 0
                        : StaffingPlanner.RecommendedStaff(waiters, cashiers) - (int)Math.Round(staff, MidpointRounding.AwayFromZero);
                    cells.Add(new DensityCellDto(weekday, slot, dates.Count, avgOccupied, peak[slot],
                        tableCount == 0 ? 0m : Math.Min(100m, Math.Round((decimal)(avgOccupied / tableCount * 100), 1, MidpointRounding.AwayFromZero)),
                        perHour, Money.Round(closed.Sum(o => o.Total) / dates.Count),
                        Math.Round((double)closed.Sum(o => o.SentItems) / dates.Count, 2),
                        closed.Count(o => o.Type == OrderType.TakeAway), closed.Count(o => o.Type == OrderType.Delivery), null,
                        waiters, cashiers, staff, gap));
                }
            }

            var (busiest, quietest) = StaffingPlanner.Rank(cells, 5);
            return new DensityReportDto(data.Currency, f, tableCount, false, rules,
                cells.Count == 0 ? 0 : cells.Max(c => c.AvgOccupiedTables), cells.Count == 0 ? 0 : cells.Max(c => c.MaxOccupiedTables),
                cells.Sum(c => c.TakeAwayOrders), cells.Sum(c => c.DeliveryOrders), cells, busiest, quietest,
                StaffingPlanner.BuildGaps(cells, 1));
        }

        public CashReportDto GetCash(ExecReportFilter filter, Guid? userId, bool canSeeOthers, decimal threshold)
            => new CashReportService(data).BuildCashReport(filter, userId, canSeeOthers, threshold);

        public CashSessionDetailDto? GetCashSession(Guid id, decimal threshold)
            => new CashReportService(data).GetSessionDetail(id, threshold);

        public CashStatementDto GetCashStatement(Guid userId, DateOnly from, DateOnly to)
            => new CashReportService(data).BuildStatement(userId, from, to);
    }
}
