using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Reports.Executive;

namespace CashReports;

/// <summary>
/// Cash-over/short and per-cashier accountability reports. Variance = counted − expected, so a positive sum is an
/// overage and a negative sum a shortage. OPEN sessions are listed too, but only CLOSED ones are rolled up.
/// </summary>
internal sealed partial class CashReportService
{
    /// <summary>Cash/float report. <paramref name="userId"/> narrows everything to one cashier. Sessions are listed
    /// newest→oldest; the per-cashier and timeline rollups only count CLOSED sessions. <paramref name="threshold"/> is the
    /// shortfall above which a session is flagged as over the threshold.</summary>
    public CashReportDto BuildCashReport(ExecReportFilter filter, Guid? userId, bool isDemo, decimal threshold)
    {
        var (from, to) = ResolveRange(filter, Today);
        // The resolved range and cashier are written back so the returned filter shows what was
        // actually queried.
        filter = filter with { From = from, To = to, UserId = userId };

        // Cash/float — `userId` narrows everything to one cashier; sessions are time-ordered (newest first).
        var sessions = Sessions
            .Where(s => s.BusinessDate >= from && s.BusinessDate <= to && (userId is null || s.OpenedByUserId == userId))
            .OrderByDescending(s => s.OpenedAtLocal)
            .Select(s => ToSessionRow(s, threshold))
            .ToList();

        // The per-cashier and the timeline only count CLOSED sessions.
        var closed = sessions.Where(r => r.Status == CashSessionStatus.Closed).ToList();

        var users = closed
            .GroupBy(r => r.OpenedByUserId)
            .Select(g =>
            {
                // A closed row without a Difference throws here.
                var diffs = g.Select(r => r.Difference!.Value).ToList();   // CLOSED ⇒ Difference is set
                var shortDiffs = diffs.Where(x => x < 0).ToList();
                // Shortages are reported as positive amounts. Diffs −5, +2, −1 give net −4,
                // overage 2, shortage 6, average −1.33, two shorts and a largest shortage of 5.
                return new CashUserRowDto(g.Key, g.First().OpenedByName, g.Count(),
                    diffs.Sum(), diffs.Where(x => x > 0).Sum(), -shortDiffs.Sum(),
                    RoundMoney(diffs.Sum() / g.Count()),
                    shortDiffs.Count, shortDiffs.Count == 0 ? 0m : -shortDiffs.Min());
            })
            .OrderByDescending(u => u.ShortageTotal)
            .ToList();

        // Timeline: by calendar day and by month.
        var byDay = closed.GroupBy(r => r.BusinessDate).OrderBy(g => g.Key)
                          .Select(g => BuildPeriodRow(g.Key.ToString("d MMM", _culture), g.Key, g)).ToList();
        var byPeriod = closed.GroupBy(r => ReportPeriods.BucketStart(r.BusinessDate, ChartGranularity.Month)).OrderBy(g => g.Key)
                          .Select(g => BuildPeriodRow(PeriodLabel(g.Key), g.Key, g)).ToList();

        // Totals cover closed sessions only, while the session count also includes open ones.
        var diffsAll = closed.Select(r => r.Difference!.Value).ToList();
        return new CashReportDto(
            Currency, filter, threshold, isDemo, sessions.Count, closed.Count,
            diffsAll.Sum(), diffsAll.Where(x => x > 0).Sum(), -diffsAll.Where(x => x < 0).Sum(),
            closed.Count(r => r.OverThreshold), sessions, users, byDay, byPeriod);
    }

    /// <summary>Session-detail view: the session row plus every cash movement oldest→newest and, for a closed
    /// session, its count lines.</summary>
    public CashSessionDetailDto? GetSessionDetail(Guid id, decimal threshold)
    {
        // An unknown id returns null.
        var s = Sessions.FirstOrDefault(x => x.Id == id);
        return s is null ? null
            : new CashSessionDetailDto(ToSessionRow(s, threshold),
                s.Movements.OrderBy(m => m.At).ToList(),
                s.Closed ? s.CountLines.ToList() : []);
    }

    /// <summary>Cash statement for one cashier: every closed session in the range oldest→newest, grouped by month.
    /// Each row carries the session's difference (counted − expected); a month's <c>Net</c> is the sum of them.</summary>
    public CashStatementDto BuildStatement(Guid userId, DateOnly from, DateOnly to)
    {
        // ThenBy keeps sessions on the same business date in opening order.
        var rows = Sessions
            .Where(s => s.Closed && s.OpenedByUserId == userId && s.BusinessDate >= from && s.BusinessDate <= to)
            .OrderBy(s => s.BusinessDate).ThenBy(s => s.OpenedAtLocal)
            .ToList();

        var months = rows
            .GroupBy(s => ReportPeriods.BucketStart(s.BusinessDate, ChartGranularity.Month))
            .OrderBy(g => g.Key)
            .Select(g =>
            {
                var month = g.Select(s => new CashStatementRowDto(
                    s.BusinessDate, RegisterName, s.Id, s.Expected, s.Counted!.Value, s.Difference, s.OpenerNote)).ToList();
                return new CashStatementMonthDto(PeriodLabel(g.Key), g.Key, month,
                    month.Where(r => r.Difference > 0).Sum(r => r.Difference),
                    -month.Where(r => r.Difference < 0).Sum(r => r.Difference),
                    month.Sum(r => r.Difference));
            })
            .ToList();

        // A cashier with no name on record is shown as "—".
        return new CashStatementDto(Currency, userId, Users.GetValueOrDefault(userId) ?? "—", from, to, BusinessName, months,
            rows.Count,
            months.Sum(u => u.Overage), months.Sum(v => v.Shortage), months.Sum(w => w.Net));
    }

    /// <summary>
    /// This culture formats the "d MMM" day labels.
    /// </summary>
    private static readonly System.Globalization.CultureInfo _culture = System.Globalization.CultureInfo.GetCultureInfo("sr-Latn-RS");

    /// <summary>A product: price, VAT rate and an optional unit cost.</summary>
    public sealed partial record Product(Guid Id, string Name, Guid CategoryId, decimal Price, decimal Vat, decimal? UnitCost);

    /// <summary>Weighted pick: each product's chance of being picked is proportional to its weight.</summary>
    private static Product PickWeighted(ref WeightedPicker picker)
    {
        // d lies in [0, weightSum). With weights 1 and 3 and d = 2.5, the first step leaves 1.5
        // and the second leaves −1.5, so index 1 is picked. weights and sellable must have the
        // same length.
        var d = picker.Rng.NextDouble() * picker.weightSum;
        for (var i = 0; i < picker.weights.Length; i++)
        {
            d -= picker.weights[i];
            if (d <= 0) return picker.sellable[i];
        }
        // If rounding leaves d slightly above zero, the last item is returned. An empty sellable
        // throws here.
        return picker.sellable[^1];                                                          // float-rounding guard
    }

    /// <summary>Logs one cash movement on a session at the given hour and adds it to the matching running total.</summary>
    private static void AddMovement(CashMovementType type, decimal amount, string note, int hour, bool isFloat, ref DateHolder day, ref SessionHolder holder)
    {
        // Movements are stamped at quarter past the given hour, which must be 0–23.
        holder.Session.Movements.Add(new CashMovementRowDto(
            new DateTimeOffset(day.Date.ToDateTime(new TimeOnly(hour, 15))), type, amount, note, holder.Session.OpenedByName, isFloat));
        if (isFloat)
        {
            // Any type other than In counts as an outflow.
            if (type == CashMovementType.In) holder.Session.FloatIn += amount; else holder.Session.FloatOut += amount;
        }
        else
        {
            if (type == CashMovementType.In) holder.Session.PaidIn += amount; else holder.Session.PaidOut += amount;
        }
    }

    /// <summary>Share of the first count in the sum of both — <c>part · 100 / (part + other)</c>.</summary>
    internal static decimal ComputePercent(int part, int other) => part + other == 0 ? 0m : RoundPercent(part * 100m / (part + other));
    /// <summary>Lost value as a share of gross sales plus voids — <c>LossTotal · 100 / (GrossSales + VoidTotal)</c>.</summary>
    internal static decimal ComputeLossPercent(PeriodKpisDto kpis) => kpis.GrossSales + kpis.VoidTotal <= 0m ? 0m : RoundPercent(kpis.LossTotal * 100m / (kpis.GrossSales + kpis.VoidTotal));

    /// <summary>Index of the half-hour slot of the day (0–47) that a time falls into.</summary>
    internal static int ToHalfHourSlot(DateTime time) => time.Hour * 2 + (time.Minute >= 30 ? 1 : 0);

    private static void AddInterval(DateTime start, DateTime end, ref MinuteTally tally)
    {
        // Minutes from t0 are clamped to one day (0–1440), and the cast drops any partial minute.
        var f = (int)Math.Clamp((start - tally.Start).TotalMinutes, 0, 1440);
        var t = (int)Math.Clamp((end - tally.Start).TotalMinutes, 0, 1440);
        // Difference array: +1 at the start minute and −1 at the end minute, so a running sum
        // later gives how many intervals cover each minute. Since t can reach 1440, diff needs at
        // least 1441 entries. Empty or reversed intervals add nothing.
        if (t > f) { tally.diff[f]++; tally.diff[t]--; }
    }

    /// <summary>Rolls one timeline bucket (a day or a month) of closed sessions into a report row.</summary>
    internal static CashPeriodRowDto BuildPeriodRow(string label, DateOnly start, IEnumerable<CashSessionRowDto> rows)
    {
        var diffs = rows.Select(r => r.Difference!.Value).ToList();            // CLOSED ⇒ Difference is set
        return new CashPeriodRowDto(label, start, diffs.Count, diffs.Sum(), diffs.Where(x => x > 0).Sum(), -diffs.Where(x => x < 0).Sum());
    }
}
