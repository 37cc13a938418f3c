/*
 * Builds a weekday by half-hour density grid from the closed orders in the normalized filter
 * range. ReportAsync loads closed orders, their sent non-voided lines and their non-voided
 * payments. It buckets each of these per business date into 48 slots by closing, sending or
 * payment time, and merges each table's seating intervals into a per-minute difference array. The
 * per-day buckets are then averaged into 7x48 cells over the number of business dates seen for
 * each weekday, with staffing recommendations and rankings from StaffingPlanner. ReportState holds
 * the filter, time zone and day map that the bucketing steps share.
 */
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Reporting;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Reporting.Exec;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Reporting.Ops;

// Kati yogunlugu: kapanan siparislerden gun x yarim saat (7x48) grid.
// Masa dolulugu gercek oturma araliklarindan (OpenedAt→ClosedAt) dakika
// bazinda hesaplanir; ayni masada ust uste binen araliklar birlestirilir.
public sealed class ExecDensityReportService(
    PosDbContext db, BusinessClock clock, SettingsCache settings,
    ServerLicense license, ExecReportSettingsService reportSettings,
    TimeProvider time)
{
    // Is gunu basina kovalar.
    private sealed class DayBuckets
    {
        /// <summary>
        /// Has 1441 entries so Mark can decrement index 1440 when an interval reaches the 1440
        /// clamp of MinutesSince. Only indices 0 to 1439 are summed later.
        /// </summary>
        public readonly int[] Occupancy = new int[1441];       // dakika fark dizisi (+1 acilis / -1 kapanis)
        public readonly int[] ClosedOrders = new int[48];
        public readonly decimal[] Revenue = new decimal[48];
        public readonly int[] SentLines = new int[48];         // mutfaga gonderilen satirlar
        public readonly int[] DeliveryOrders = new int[48];
        public readonly int[] TakeAwayOrders = new int[48];
        // Distinct personel (siparis acan/kapatan + odeme alan)
        public readonly HashSet<Guid>[] Staff = Enumerable.Range(0, 48).Select(static _ => new HashSet<Guid>()).ToArray();
    }

    private sealed class ReportState
    {
        public ExecReportFilter filter = null!;
        public Dictionary<DateOnly, DayBuckets> days = null!;
        public TimeZoneInfo zone = null!;

        /// <summary>
        /// Creates a day's buckets on first access, so days holds only business dates that had an
        /// order, sent line or payment. Its keys later decide how many days each weekday is
        /// averaged over.
        /// </summary>
        public DayBuckets DayOf(DateOnly d) => days.TryGetValue(d, out var x) ? x : days[d] = new DayBuckets();
        public int SlotOf(DateTimeOffset at) => ExecReportFilters.HalfHourSlot(ExecReportFilters.ToLocal(at, zone));
    }

    public async Task<DensityReportDto> ReportAsync(ExecReportFilter requested, CancellationToken ct)
    {
        var state = new ReportState();
        var today = await clock.GetBusinessDateAsync(db, ct);
        // Normalizes the request against the current business date, and every later query and hour
        // check uses the normalized filter.
        state.filter = ExecReportFilters.Normalize(requested, today);
        var restaurant = await settings.GetAsync(db, ct);
        var savedSettings = await reportSettings.GetAsync(ct);
        var rules = ExecReportSettingsService.Rules(savedSettings);

        state.zone = time.LocalTimeZone;
        var blockStartHour = restaurant.BusinessDayStartHour;
        // This query is reused three times below. Each ToListAsync runs it again as a separate
        // database query.
        var orders = ExecOrderFilter.ClosedOrders(db, state.filter, state.filter.From, state.filter.To, license.IsTrial)
            .Where(static o => o.ClosedAt != null);
        var closedOrders = await orders
            .Select(static o => new
            {
                o.Id, o.BusinessDate, o.TableId, o.OpenedAt, ClosedAt = o.ClosedAt!.Value,
                o.TotalAmount, o.Type, o.OpenedByUserId, o.ClosedByUserId
            })
            .ToListAsync(ct);

        var sentLines = await orders
            .SelectMany(static o => o.Lines, static (o, l) => new { o, l })
            .Where(static x => x.l.SentAt != null && x.l.Status != LineStatus.Voided)
            .Select(static x => new { x.o.BusinessDate, At = x.l.SentAt!.Value })
            .ToListAsync(ct);
        var payments = await orders
            .SelectMany(static o => o.Payments,
                static (o, p) => new { o, p })
            .Where(static x => !x.p.IsVoided)
            .Select(static x => new { x.o.BusinessDate, x.p.UserId, x.p.CreatedAt })
            .ToListAsync(ct);
        // Counts active tables, limited to the filtered area when one is set. This is the
        // denominator for the occupancy percentage, and zero yields 0% instead of a division.
        var tableCount = await db.Tables.AsNoTracking()
            .CountAsync(t => t.IsActive && (state.filter.AreaId == null || t.AreaId == state.filter.AreaId), ct);

        state.days = new Dictionary<DateOnly, DayBuckets>();

        foreach (var o in closedOrders)
        {
            var day = state.DayOf(o.BusinessDate);
            var closedSlot = state.SlotOf(o.ClosedAt);
            day.ClosedOrders[closedSlot]++;
            day.Revenue[closedSlot] += o.TotalAmount;
            if (o.Type == OrderType.Delivery) day.DeliveryOrders[closedSlot]++;
            else if (o.Type is OrderType.TakeAway) day.TakeAwayOrders[closedSlot]++;
            // The opener is recorded in the opening slot, while counts and revenue use the closing
            // slot. The sets keep a user from being counted twice in one slot.
            day.Staff[state.SlotOf(o.OpenedAt)].Add(o.OpenedByUserId);
            if (o.ClosedByUserId is { } c) day.Staff[closedSlot].Add(c);
        }
        foreach (var line in sentLines)
            state.DayOf(line.BusinessDate).SentLines[state.SlotOf(line.At)]++;
        foreach (var t in payments)
            state.DayOf(t.BusinessDate).Staff[state.SlotOf(t.CreatedAt)].Add(t.UserId);

        // Masa oturma araliklari is gunu baslangicindan itibaren dakikaya cevrilir;
        // ayni masada cakisan veya bitisik araliklar tek aralik sayilir.
        foreach (var table in closedOrders
                     .Where(static r => r.TableId != null)
                     .GroupBy(static r => (r.BusinessDate, TableId: r.TableId!.Value)))
        {
            var day = state.DayOf(table.Key.BusinessDate);
            var date = table.Key.BusinessDate;
            // Minute 0 of Occupancy is this local start of the business day. With start hour 6, an
            // open at 05:30 clamps to 0, and a close at 07:00 the next day (1500 minutes) clamps
            // to 1440.
            var t0 = new DateTime(date.Year, date.Month, date.Day, blockStartHour, 0, 0, DateTimeKind.Unspecified);
            var intervals = table
                .Select(r => (Open: MinutesSince(ExecReportFilters.ToLocal(r.OpenedAt, state.zone), t0),
                    Close: MinutesSince(ExecReportFilters.ToLocal(r.ClosedAt, state.zone), t0)))
                .Where(static i => i.Close > i.Open)
                .OrderBy(static i => i.Open)
                .ToList();
            int? pendingOpen = null, pendingClose = null;
            foreach (var (open, close) in intervals)
            {
                // Uses <= so that touching intervals also merge: (60,120) and (120,180) become
                // (60,180), and a table is never counted twice in the same minute.
                if (pendingClose is not null && open <= pendingClose)
                {
                    if (close > pendingClose) pendingClose = close;
                    continue;
                }
                // A gap was found, so the previous merged interval is written before a new one
                // starts.
                if (pendingClose is not null) Mark(day, pendingOpen!.Value, pendingClose.Value);
                pendingOpen = open;
                pendingClose = close;
            }
            // Writes the last merged interval, which the loop leaves pending.
            if (pendingClose is not null) Mark(day, pendingOpen!.Value, pendingClose.Value);
        }

        // Counts distinct business dates per weekday. These counts are the divisor for every
        // average below.
        var weekdayDays = new int[7];
        foreach (var dateKey in state.days.Keys) weekdayDays[ReportPeriods.Weekday(dateKey)]++;

        var cells = new double[7, 48];
        var maxOccupied = new int[7, 48];
        foreach (var (date, day) in state.days)
        {
            var weekday = ReportPeriods.Weekday(date);
            // Dakika 0 = is gunu baslangici; yarim saatlik saat slotuna kaydirilir.
            var running = 0;
            // The prefix sum makes running equal to the number of occupied tables in this minute.
            // Adding running/30 per minute gives the slot's mean occupied tables, so 2 tables held
            // for all 30 minutes add 2.0.
            for (var minute = 0; minute < 1440; minute++)
            {
                running += day.Occupancy[minute];
                // Maps the business-day minute back to a wall-clock slot. With start hour 6,
                // minute 0 gives 360/30 = slot 12, and minute 1439 wraps to 359/30 = slot 11.
                var slot = (blockStartHour * 60 + minute) % 1440 / 30;
                cells[weekday, slot] += running / 30.0;
                if (running > maxOccupied[weekday, slot]) maxOccupied[weekday, slot] = running;
            }
        }

        var list = new List<DensityCellDto>();
        for (var d = 0; d < 7; d++)
        {
            // Weekdays with no data produce no cells at all.
            if (weekdayDays[d] == 0) continue;
            var dayCount = weekdayDays[d];
            var days = state.days.Where(kv => ReportPeriods.Weekday(kv.Key) == d).Select(static kv => kv.Value).ToList();
            for (var slot = 0; slot < 48; slot++)
            {
                // Slots outside the filter's hour range are skipped, and slot/2 is the slot's
                // hour.
                if (!ReportPeriods.HourInRange(slot / 2, state.filter.FromHour, state.filter.ToHour)) continue;
                var avgOccupied = Math.Round(cells[d, slot] / dayCount, 2);
                // Doubles the half-hour count into an hourly rate. For example, 3 orders over 2
                // days gives 3*2/2 = 3.0.
                var avgOrderCount = Math.Round(days.Sum(a => a.ClosedOrders[slot]) * 2.0 / dayCount, 2);
                var avg = MoneyMath.Round(days.Sum(a => a.Revenue[slot]) / dayCount);
                var avgSentLines = Math.Round((double)days.Sum(a => a.SentLines[slot]) / dayCount, 2);
                // The average number of distinct staff seen in this slot per day.
                var cashier = Math.Round((double)days.Sum(a => a.Staff[slot].Count) / dayCount, 2);
                var (recReception, recKitchen) = StaffingPlanner.Recommend(avgOccupied, avgOrderCount, rules);
                // Recommended staff minus observed staff rounded away from zero. The result can be
                // negative.
                var recStaff = (StaffingPlanner.RecommendedStaff(recReception, recKitchen) - (int)Math.Round(cashier, MidpointRounding.AwayFromZero));
                // When neither role is recommended, the difference is forced to 0 instead of
                // reporting the observed staff as a surplus.
                if (recReception == 0 && recKitchen == 0) recStaff = 0;
                // Converts mean occupied tables to a percentage of tableCount with one decimal,
                // capped at 100.
                var occupancy = tableCount == 0 ? 0m
                    : Math.Min(100, Math.Round((decimal)(avgOccupied / tableCount * 100), 1, MidpointRounding.AwayFromZero));
                list.Add(new DensityCellDto(
                    d, slot, dayCount, avgOccupied, maxOccupied[d, slot], occupancy, avgOrderCount, avg,
                    avgSentLines, days.Sum(a => a.DeliveryOrders[slot]), days.Sum(a => a.TakeAwayOrders[slot]), null,
                    recReception, recKitchen, cashier, recStaff));
            }
        }

        // Picks the top 5 cells on each side from the finished cell list.
        var (underStaffed, overStaffed) = StaffingPlanner.Rank(list, 5);
        // On an empty cell list both maxima fall back to 0 instead of throwing from Max.
        return new DensityReportDto(restaurant.CurrencyCode, state.filter, tableCount, false, rules,
            list.Count == 0 ? 0 : list.Max(static c => c.AvgOccupiedTables),
            list.Count == 0 ? 0 : list.Max(static c => c.MaxOccupiedTables),
            list.Sum(static c => c.TakeAwayOrders), list.Sum(static c => c.DeliveryOrders),
            list, underStaffed, overStaffed, StaffingPlanner.BuildGaps(list, 1));
    }

    // Baslangictan gecen tam dakika, [0, 1440] araligina sikistirilir.
    private static int MinutesSince(DateTime at, DateTime start) =>
        (int)Math.Clamp(Math.Floor((at - start).TotalMinutes), 0d, 1440d);

    // [from, to) araligini fark dizisine isler.
    private static void Mark(DayBuckets day, int from, int to)
    {
        // A +1 at from and a -1 at to keep minute to itself unoccupied. The prefix sum over the
        // minutes then rebuilds the count of occupied tables.
        day.Occupancy[from]++;
        day.Occupancy[to]--;
    }
}
