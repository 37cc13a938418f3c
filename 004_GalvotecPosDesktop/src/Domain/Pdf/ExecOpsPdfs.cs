/*
 * Turns executive report data objects into PdfReportBuilder instances, one public method per
 * report. Each method starts a builder, either through B or directly with its own header lines,
 * and then calls the builder's section methods. The order of those calls is the order the sections
 * appear on the page. Every method returns the builder without rendering it, so the caller decides
 * when to produce the document. The static helpers share one culture (_inv) for numbers, money and
 * most dates, and Diff gives a signed amount both its text and a tone.
 */
using System.Collections.Generic;
using System.Linq;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Desktop.ViewModels.Reports;

namespace Galvotec.Pos.Desktop.Domain.Pdf;

/// <summary>
/// The executive operations PDFs: tables &amp; resources, waiter density, the
/// cash period report, a single cash session slip and a cash statement.
///
/// Each takes the service's DTO plus the PDF context from
/// <see cref="ExecPdfContext"/>.
///
/// Money is formatted with the report currency.
/// </summary>
public static class ExecOpsPdfs
{
    /// <summary>
    /// Passes the value and the report's currency straight to Money.Format, so every amount in
    /// these reports uses one currency taken from the DTO or argument.
    /// </summary>
    private static string FmtMoney(decimal v, string c) => Money.Format(v, c);

    /// <summary>
    /// Formats decimals with the culture in _inv so numbers look the same whatever the machine's
    /// culture is; the overload below does the same for doubles.
    /// </summary>
    private static string Num(decimal v) => v.ToString(baa.gaz.tz(), _inv);

    private static string Num(double v) => v.ToString(baa.gaz.ajE(), _inv);

    private static readonly System.Globalization.CultureInfo _inv =
        System.Globalization.CultureInfo.GetCultureInfo(baa.gaz.SN());

    /// <summary>
    /// Adds a fixed prefix before the number and formats it with _inv; it does no scaling, so the
    /// value must already be on the scale the report prints.
    /// </summary>
    private static string Pct(decimal v) =>
        baa.gaz.aje() + v.ToString(baa.gaz.Vr(), _inv);

    /// <summary>
    /// Splits durations of 60 minutes or more into whole hours plus rounded remaining minutes, e.g.
    /// 135 gives 2 and 15; shorter durations are just rounded, e.g. 45.6 gives 46.
    /// </summary>
    private static string Mins(double m) => m >= 60
        ? $"{(int)(m / 60)}{baa.gaz.aic()}{(int)System.Math.Round(m % 60)}{baa.gaz.aCv()}"
        : $"{System.Math.Round(m).ToString(baa.gaz.d())}{baa.gaz.aCv()}";

    private static string Int(int v) => v.ToString(baa.gaz.aCt(), _inv);

    /// <summary>
    /// Picks a tone from the sign: positive is Good, negative is Bad and zero is Neutral. For
    /// negatives it formats the magnitude, e.g. -12.5 prints 12.5 between its own prefix and
    /// suffix. Zero prints a plain formatted 0 with no wrapping.
    /// </summary>
    public static PdfCell Diff(decimal diff, string c)
    {
        if (diff > 0) return new PdfCell(baa.gaz.ajf() + FmtMoney(diff, c) + baa.gaz.ajG(), PdfTone.Good);
        if (diff < 0) return new PdfCell(baa.gaz.Xt() + FmtMoney(-diff, c) + baa.gaz.ajF(), PdfTone.Bad);
        return new PdfCell(FmtMoney(0m, c), PdfTone.Neutral);
    }

    /// <summary>
    /// Shared start for the reports that print the context's filter lines under the title; portrait
    /// unless landscape is set. SessionSlip and Statement build their own header lines instead.
    /// </summary>
    private static PdfReportBuilder B(ExecPdfContext ctx, string title, bool landscape = false) =>
        new(ctx.Brand, title, ctx.FilterLines, ctx.GeneratedAt, landscape,
            baa.gaz.ajg());

    // =========================================================================
    // 1) Tables & resources
    // =========================================================================

    public static PdfReportBuilder Tables(TableReportDto d, ExecPdfContext ctx)
    {
        var b = B(ctx, baa.gaz.ajH());
        var c = d.Currency;

        // Takes the first entry of each ranking as delivered; when a list is empty the card shows
        // a placeholder name and a null subtitle.
        var topRev = d.TopRevenue.FirstOrDefault();
        var topOcc = d.TopOccupancy.FirstOrDefault();

        b.Cards([
            new PdfCard(baa.gaz.ajh(), Int(d.TotalSessions),
                d.TableCount + baa.gaz.ajI() + Num(d.OpenHours) + baa.gaz.aji()),
            new PdfCard(baa.gaz.ajJ(), Mins(d.AverageSeatMinutes)),
            new PdfCard(baa.gaz.ajj(), topRev?.Name ?? baa.gaz.ajK(), topRev == null ? null : FmtMoney(topRev.NetSales, c)),
            new PdfCard(baa.gaz.ajk(), topOcc?.Name ?? baa.gaz.ajK(), topOcc == null ? null : Pct(topOcc.OccupancyPercent)),
        ], 4);

        // Each layout table goes in as its coordinates, its name, its formatted net sales and the
        // raw NetSales value, which is passed alongside the formatted text.
        b.FloorLayout(baa.gaz.ajL(), d.Layout
            .Select(t => ((double)t.LayoutX, (double)t.LayoutY, t.Name, FmtMoney(t.NetSales, c), t.NetSales)).ToList(), 300);

        b.Heading(baa.gaz.ajl());
        b.Table([
            new PdfColumn(baa.gaz.ajM(), 3), new(baa.gaz.ajm(), 1, PdfAlign.Right),
            new(baa.gaz.ajN(), 1, PdfAlign.Right), new(baa.gaz.ajn(), 2, PdfAlign.Right),
            new(baa.gaz.ajO(), 2, PdfAlign.Right), new(baa.gaz.ajo(), 2, PdfAlign.Right),
            new(baa.gaz.ajP(), 1.5, PdfAlign.Right),
        ], d.Areas.Select(a => new[]
        {
            a.Name, Int(a.TableCount), Int(a.SessionCount), FmtMoney(a.NetSales, c),
            FmtMoney(a.AverageTicket, c), Mins(a.AverageSeatMinutes), Pct(a.OccupancyPercent),
        }), baa.gaz.ajp(), 17);

        // Unlike the area table, this one is re-sorted here by net sales, highest first, and
        // limited to 30 tables, so a larger floor shows only its top earners.
        b.Heading(baa.gaz.ajQ());
        b.Table([
            new PdfColumn(baa.gaz.ajm(), 2), new(baa.gaz.ajM(), 2),
            new(baa.gaz.ajN(), 1, PdfAlign.Right),
            new(baa.gaz.ajn(), 2, PdfAlign.Right),
            new(baa.gaz.ajO(), 2, PdfAlign.Right),
            new(baa.gaz.ajq(), 2, PdfAlign.Right),
            new(baa.gaz.ajo(), 2, PdfAlign.Right),
            new(baa.gaz.ajP(), 1.5, PdfAlign.Right),
        ], d.Layout.OrderByDescending(t => t.NetSales).Take(30).Select(t => new[]
        {
            t.Name, t.AreaName, Int(t.SessionCount), FmtMoney(t.NetSales, c),
            FmtMoney(t.AverageTicket, c), Mins(t.OccupiedMinutes), Mins(t.AverageSeatMinutes),
            Pct(t.OccupancyPercent),
        }), baa.gaz.ajp(), 17);

        return b;
    }

    // =========================================================================
    // 2) Waiter density + staffing
    // =========================================================================

    public static PdfReportBuilder Density(DensityReportDto d, ExecPdfContext ctx)
    {
        var b = B(ctx, baa.gaz.ajR(), landscape: true);
        var c = d.Currency;

        b.Cards([
            new PdfCard(baa.gaz.ajr(), Num(d.PeakAvgOccupiedTables),
                baa.gaz.ajS() + d.PeakOccupiedTables + baa.gaz.ajs() + d.TotalTables),
            new PdfCard(baa.gaz.aFV(), Int(d.TotalTakeAway), baa.gaz.ajT()),
            new PdfCard(baa.gaz.aEr(), Int(d.TotalDelivery), baa.gaz.ajT()),
            new PdfCard(baa.gaz.ajt(), d.HasKitchenTiming ? baa.gaz.ajU() : baa.gaz.ajK(),
                d.HasKitchenTiming ? null : baa.gaz.aju()),
        ], 4);

        // Only slots with orders or occupied tables count as active; if none are active the
        // heatmap is left out completely.
        var cells = d.Cells.Where(x => x.OrdersPerHour > 0 || x.AvgOccupiedTables > 0).ToList();
        if (cells.Count > 0)
        {
            // The column range runs from the first to the last active slot, which trims empty
            // slots at both ends; quiet slots in between still get a column.
            int first = cells.Min(x => x.Slot), last = cells.Max(x => x.Slot);
            // Rows come from every cell, not only the active ones, so a weekday with no activity
            // still gets a row of zeros; each Weekday must be a valid index into WeekdayShort.
            var rows = d.Cells.Select(x => x.Weekday).Distinct().OrderBy(x => x).ToList();
            var matrix = new decimal[rows.Count, last - first + 1];
            // Cells outside the trimmed range are skipped. If two cells share a weekday and slot,
            // the later one overwrites the earlier.
            foreach (var x in d.Cells.Where(x => x.Slot >= first && x.Slot <= last))
                matrix[rows.IndexOf(x.Weekday), x.Slot - first] = (decimal)x.AvgOccupiedTables;
            b.Heatmap(baa.gaz.ajV(),
                rows.Select(w => ExecSummaryTabViewModel.WeekdayShort[w]).ToList(),
                Enumerable.Range(first, last - first + 1)
                    .Select(s => s % 2 == 0 ? (s / 2).ToString(baa.gaz.Zc()) : baa.gaz.pX()).ToList(),
                matrix, baa.gaz.UD(), baa.gaz.ajv());
        }

        // The busiest and quietest tables sit next to each other with no heading between them and
        // use the same columns.
        b.Table([
            new PdfColumn(baa.gaz.ajW(), 4), new(baa.gaz.ajw(), 1.5, PdfAlign.Right),
            new(baa.gaz.ajX(), 1.5, PdfAlign.Right), new(baa.gaz.ajn(), 2, PdfAlign.Right),
        ], d.Busiest.Select(x => new[]
        {
            x.Label, Num(x.AvgOccupiedTables), Num(x.OrdersPerHour), FmtMoney(x.NetSales, c),
        }), baa.gaz.ajp(), 17);
        b.Table([
            new PdfColumn(baa.gaz.ajx(), 4), new(baa.gaz.ajw(), 1.5, PdfAlign.Right),
            new(baa.gaz.ajX(), 1.5, PdfAlign.Right), new(baa.gaz.ajn(), 2, PdfAlign.Right),
        ], d.Quietest.Select(x => new[]
        {
            x.Label, Num(x.AvgOccupiedTables), Num(x.OrdersPerHour), FmtMoney(x.NetSales, c),
        }), baa.gaz.ajp(), 17);

        b.Heading(baa.gaz.ajY());
        // With no gaps a single paragraph is printed. Otherwise at most the first 12 gaps are
        // shown, marked Bad when something is missing and Good when nothing is.
        if (d.Gaps.Count == 0)
            b.Paragraph(baa.gaz.ajy(), true, 9.5);
        else
            b.Notes(d.Gaps.Take(12).Select(g => new PdfNote(g.Text,
                g.Missing > 0 ? PdfTone.Bad : PdfTone.Good)).ToList());

        b.Heading(baa.gaz.ajZ());
        // The staffing rules are formatted with _inv like the other numbers.
        b.KeyValues([
            (baa.gaz.ajz(), d.Rules.MaxTablesPerWaiter.ToString(_inv)),
            (baa.gaz.aKA(), d.Rules.MaxOrdersPerCashierHour.ToString(_inv)),
            (baa.gaz.aKa(), d.Rules.MinWaiters.ToString(_inv)),
            (baa.gaz.aKB(), d.Rules.MinCashiers.ToString(_inv)),
        ], 2);

        return b;
    }

    // =========================================================================
    // 3) Cash — period report
    // =========================================================================

    public static PdfReportBuilder CashPeriod(CashReportDto d, ExecPdfContext ctx)
    {
        var b = B(ctx, baa.gaz.aKb(), landscape: true);
        var c = d.Currency;

        // The net-difference card keeps only Diff's text and drops its tone; only the
        // over-threshold card turns Bad, and only when the count is above zero.
        b.Cards([
            new PdfCard(baa.gaz.aKC(), Diff(d.NetDifference, c).Text,
                d.ClosedSessionCount + baa.gaz.aKc()),
            new PdfCard(baa.gaz.aKD(), FmtMoney(d.OverageTotal, c)),
            new PdfCard(baa.gaz.aKd(), FmtMoney(d.ShortageTotal, c)),
            new PdfCard(baa.gaz.aKE(), Int(d.OverThresholdCount),
                baa.gaz.aKe() + FmtMoney(d.ThresholdAmount, c), null, false,
                d.OverThresholdCount > 0 ? PdfTone.Bad : PdfTone.Neutral),
        ], 4);

        // Periods longer than 62 days switch to monthly points, and the label lambda below repeats
        // the same test so labels match the chosen series. The chart needs at least two points to
        // be drawn.
        var series = d.Days.Count > 62 ? d.Months : d.Days;
        if (series.Count > 1)
        {
            b.LineChart(baa.gaz.aKF(),
                series.Select(x => d.Days.Count > 62 ? x.Label : x.Start.ToString(baa.gaz.aCR(), _inv)).ToList(),
                [new PdfSeries(baa.gaz.aKC(), series.Select(x => x.NetDifference).ToList())],
                v => FmtMoney(v, c), 120);
        }

        b.Heading(baa.gaz.aKf());
        // Each session row is cast to a list of cells so plain strings and toned Diff cells can
        // share one row.
        b.Table([
            new PdfColumn(baa.gaz.aKG(), 1.6), new(baa.gaz.QE(), 1.2),
            new(baa.gaz.aKg(), 3), new(baa.gaz.aKH(), 1.5, PdfAlign.Right),
            new(baa.gaz.XY(), 1.8, PdfAlign.Right), new(baa.gaz.aKh(), 2.2, PdfAlign.Right),
            new(baa.gaz.aKI(), 1.4, PdfAlign.Right), new(baa.gaz.aKi(), 1.8, PdfAlign.Right),
            new(baa.gaz.aKJ(), 1.8, PdfAlign.Right), new(baa.gaz.aKj(), 2.4, PdfAlign.Right),
        ], d.Sessions.Select(s => (IReadOnlyList<PdfCell>)new PdfCell[]
        {
            s.BusinessDate.ToString(baa.gaz.TT(), _inv),
            s.RegisterName,
            s.OpenedByName + (s.ClosedByName != null && s.ClosedByName != s.OpenedByName
                ? baa.gaz.ajs() + s.ClosedByName : baa.gaz.pX()),
            FmtMoney(s.OpeningCash, c),
            FmtMoney(s.CashSales, c),
            baa.gaz.alD() + FmtMoney(s.MovementsIn, c) + baa.gaz.Bbd() + FmtMoney(s.MovementsOut, c),
            s.TopUpCashIn == 0 ? baa.gaz.ajK() : FmtMoney(s.TopUpCashIn, c),
            s.ExpectedCash is { } exp ? FmtMoney(exp, c) : baa.gaz.BbE(),
            s.CountedCash is { } cou ? FmtMoney(cou, c) : baa.gaz.ajK(),
            s.Difference is { } dif
                ? (s.OverThreshold ? new PdfCell(Diff(dif, c).Text + baa.gaz.Bbe(), PdfTone.Bad) : Diff(dif, c))
                : new PdfCell(baa.gaz.ajK(), PdfTone.Neutral),
        }), baa.gaz.ajp(), 17);

        // Per-user totals appear only when the data allows viewing other users and there are any
        // users to list.
        if (d.CanSeeOthers && d.Users.Count > 0)
        {
            b.Heading(baa.gaz.aKK());
            b.Table([
                new PdfColumn(baa.gaz.agJ(), 3), new(baa.gaz.ajN(), 1, PdfAlign.Right),
                new(baa.gaz.aKC(), 2.4, PdfAlign.Right), new(baa.gaz.aKk(), 1.8, PdfAlign.Right),
                new(baa.gaz.aKL(), 1.8, PdfAlign.Right), new(baa.gaz.xM(), 1.8, PdfAlign.Right),
                new(baa.gaz.aKl(), 1.8, PdfAlign.Right), new(baa.gaz.aKM(), 1.8, PdfAlign.Right),
            ], d.Users.Select(u => (IReadOnlyList<PdfCell>)new PdfCell[]
            {
                u.Name, Int(u.SessionCount), Diff(u.NetDifference, c),
                FmtMoney(u.AverageDifference, c), FmtMoney(u.OverageTotal, c), FmtMoney(u.ShortageTotal, c),
                Int(u.ShortageSessionCount), FmtMoney(u.LargestShortage, c),
            }), baa.gaz.ajp(), 17);
        }

        // Period summaries
        b.Heading(baa.gaz.aKm());
        // The monthly and daily summary tables are always added, even when empty, and both use the
        // same columns apart from the first header.
        b.Table([
            new PdfColumn(baa.gaz.afB(), 3), new(baa.gaz.ajN(), 1, PdfAlign.Right),
            new(baa.gaz.aKC(), 2.4, PdfAlign.Right), new(baa.gaz.aKL(), 2, PdfAlign.Right),
            new(baa.gaz.xM(), 2, PdfAlign.Right),
        ], d.Months.Select(m => (IReadOnlyList<PdfCell>)new PdfCell[]
        {
            m.Label, Int(m.SessionCount), Diff(m.NetDifference, c), FmtMoney(m.OverageTotal, c), FmtMoney(m.ShortageTotal, c),
        }), baa.gaz.ajp(), 17);
        b.Heading(baa.gaz.aKN());
        b.Table([
            new PdfColumn(baa.gaz.afA(), 3), new(baa.gaz.ajN(), 1, PdfAlign.Right),
            new(baa.gaz.aKC(), 2.4, PdfAlign.Right), new(baa.gaz.aKL(), 2, PdfAlign.Right),
            new(baa.gaz.xM(), 2, PdfAlign.Right),
        ], d.Days.Select(m => (IReadOnlyList<PdfCell>)new PdfCell[]
        {
            m.Label, Int(m.SessionCount), Diff(m.NetDifference, c), FmtMoney(m.OverageTotal, c), FmtMoney(m.ShortageTotal, c),
        }), baa.gaz.ajp(), 17);

        return b;
    }

    // =========================================================================
    // 4) Cash — a single session slip
    // =========================================================================

    public static PdfReportBuilder SessionSlip(CashSessionDetailDto d, string currency, ExecPdfContext ctx)
    {
        var s = d.Session;
        var c = currency;
        // The header lines are the register name and business date rather than the report filters,
        // and the slip is always portrait.
        var b = new PdfReportBuilder(ctx.Brand, baa.gaz.aKn(),
            [s.RegisterName + baa.gaz.ux() + s.BusinessDate.ToString(baa.gaz.TT())],
            ctx.GeneratedAt, false, baa.gaz.ajg());

        // An open session has no ClosedAt, so the closing entry shows a fixed label instead of a
        // closer and a time.
        b.KeyValues([
            (baa.gaz.QE(), s.RegisterName),
            (baa.gaz.aKO(), s.BusinessDate.ToString(baa.gaz.TT(), _inv)),
            (baa.gaz.aKo(), s.OpenedByName + baa.gaz.ux() + s.OpenedAt.ToString(baa.gaz.Yc())),
            (baa.gaz.aKP(),
                s.ClosedAt is { } at
                    ? s.ClosedByName + baa.gaz.ux() + at.ToString(baa.gaz.Yc())
                    : baa.gaz.xM()),
        ], 2);

        // Expected, counted and difference are shown only for Closed sessions; any other status
        // prints a placeholder even when values exist. For closed sessions a missing value becomes
        // 0 through GetValueOrDefault.
        var solved = s.Status == CashSessionStatus.Closed;
        b.Table(
            [new PdfColumn(baa.gaz.aKp(), 4), new(baa.gaz.afc(), 2, PdfAlign.Right)],
            [
                [baa.gaz.aKQ(), FmtMoney(s.OpeningCash, c)],
                [baa.gaz.XY(), FmtMoney(s.CashSales, c)],
                [baa.gaz.aKq(), FmtMoney(s.MovementsIn, c)],
                [baa.gaz.aKR(), baa.gaz.aKr() + FmtMoney(s.MovementsOut, c)],
                [baa.gaz.aKS(), FmtMoney(s.TopUpCashIn, c)],
                [baa.gaz.aKs(), FmtMoney(s.CardSales, c) + baa.gaz.ajs() + FmtMoney(s.OtherSales, c)],
                [baa.gaz.aKT(), solved ? FmtMoney(s.ExpectedCash.GetValueOrDefault(), c) : baa.gaz.aKt()],
                [baa.gaz.aKU(), solved ? FmtMoney(s.CountedCash.GetValueOrDefault(), c) : baa.gaz.aKt()],
                [baa.gaz.aKj(), solved ? Diff(s.Difference.GetValueOrDefault(), c) : new PdfCell(baa.gaz.aKt(), PdfTone.Neutral)],
            ], null, 17);

        if (d.Movements.Count > 0)
        {
            b.Heading(baa.gaz.aKu());
            // Loyalty top-ups get their own type labels. In and out movements get a sign prefix
            // chosen by Type in front of the formatted amount.
            b.Table([
                new PdfColumn(baa.gaz.aKV(), 1), new(baa.gaz.Tx(), 3),
                new(baa.gaz.afc(), 1.5, PdfAlign.Right), new(baa.gaz.aKv(), 3),
                new(baa.gaz.aKW(), 2),
            ], d.Movements.Select(m => new[]
            {
                m.At.ToString(baa.gaz.Tl(), _inv),
                m.IsLoyaltyTopUp ? (m.Type == CashMovementType.In ? baa.gaz.Bbf() : baa.gaz.BbF()) : (m.Type == CashMovementType.In ? baa.gaz.aKq() : baa.gaz.aKR()),
                (m.Type == CashMovementType.In ? baa.gaz.alD() : baa.gaz.aKr()) + FmtMoney(m.Amount, c),
                m.Reason,
                m.UserName,
            }), null, 17);
        }

        if (d.CountLines.Count > 0)
        {
            b.Heading(baa.gaz.aKw());
            // The denomination breakdown is added only when count lines exist; each line shows the
            // denomination, how many were counted and their amount.
            b.Table(
                [new PdfColumn(baa.gaz.aKX(), 2, PdfAlign.Right),
                 new(baa.gaz.afC(), 1, PdfAlign.Right),
                 new(baa.gaz.afc(), 2, PdfAlign.Right)],
                d.CountLines.Select(x => new[] { FmtMoney(x.Denomination, c), Int(x.Count), FmtMoney(x.Amount, c) }), null, 17);
        }

        // The closing note is printed as an info callout only when it has visible text.
        if (!string.IsNullOrWhiteSpace(s.CloseNote))
            b.Callout(baa.gaz.aKx() + s.CloseNote, PdfTone.Info);

        b.Signatures(baa.gaz.agJ(), baa.gaz.aKY());
        return b;
    }

    // =========================================================================
    // 5) Cash — statement
    // =========================================================================

    /// <summary>Printable month-by-day reconciliation for one report user.</summary>
    public static PdfReportBuilder Statement(CashStatementDto d, ExecPdfContext ctx)
    {
        var c = d.Currency;
        // Header lines give the business, the user and the From–To range; these dates use the
        // default ToString culture, not _inv.
        var b = new PdfReportBuilder(ctx.Brand, baa.gaz.aKy(),
            [baa.gaz.aKZ() + d.BusinessName,
             baa.gaz.aKz() + d.UserName,
             baa.gaz.akA() + d.From.ToString(baa.gaz.TT()) + baa.gaz.Tt() + d.To.ToString(baa.gaz.TT())],
            ctx.GeneratedAt, false, baa.gaz.ajg());

        // Each month gets a heading and a table whose last row is a total. That row repeats the
        // month's net difference with its tone and combines overage and shortage in the last
        // column.
        foreach (var m in d.Months)
        {
            b.Heading(m.Label);
            b.Table(
                [new PdfColumn(baa.gaz.aKG(), 1.6), new(baa.gaz.aka(), 2),
                 new(baa.gaz.aKi(), 1.8, PdfAlign.Right),
                 new(baa.gaz.aKJ(), 1.8, PdfAlign.Right),
                 new(baa.gaz.aKj(), 2.4, PdfAlign.Right),
                 new(baa.gaz.akB(), 3)],
                m.Rows.Select(r => (IReadOnlyList<PdfCell>)new PdfCell[]
                {
                    r.Date.ToString(baa.gaz.TT(), _inv),
                    r.RegisterName,
                    FmtMoney(r.Expected, c),
                    FmtMoney(r.Counted, c),
                    Diff(r.Difference, c),
                    r.Note ?? baa.gaz.pX(),
                }).Append<IReadOnlyList<PdfCell>>(
                [
                    baa.gaz.akb(), baa.gaz.pX(), baa.gaz.pX(), baa.gaz.pX(),
                    Diff(m.Net, c), baa.gaz.akC() + FmtMoney(m.Overage, c) + baa.gaz.akc() + FmtMoney(m.Shortage, c),
                ]),
                null, 17);
        }

        // With no months the statement shows only an explanatory paragraph before the totals.
        if (d.Months.Count == 0)
            b.Paragraph(baa.gaz.akD(), true, 9.5);

        b.Heading(baa.gaz.akd());
        // The overall net card, like CashPeriod's, takes only Diff's text, so it carries no
        // colour.
        b.Cards([
            new PdfCard(baa.gaz.ajN(), Int(d.SessionCount)),
            new PdfCard(baa.gaz.akE(), FmtMoney(d.Overage, c)),
            new PdfCard(baa.gaz.ake(), FmtMoney(d.Shortage, c)),
            new PdfCard(baa.gaz.akF(), Diff(d.Net, c).Text),
        ], 4);
        b.Heading(baa.gaz.akf());
        // Signatures close the document, so they must be added after every other section.
        b.Signatures(baa.gaz.yW(), baa.gaz.aKY());
        return b;
    }
}
