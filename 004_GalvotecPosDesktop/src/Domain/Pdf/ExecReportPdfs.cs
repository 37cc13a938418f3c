using System.Globalization;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Desktop.ViewModels.Reports;

namespace Galvotec.Pos.Desktop.Domain.Pdf;

/// <summary>Variantele PDF ale rapoartelor executive.</summary>
public static partial class ExecReportPdfs
{
    /// <summary>
    /// Resolved once and shared by N, I, Pct and the granularity lowercasing, so changing it
    /// changes how numbers render in every report.
    /// </summary>
    private static readonly CultureInfo Ro = CultureInfo.GetCultureInfo(baa.gaz.SN());

    /// <summary>
    /// Amounts always go through Money.Format with the report's currency code, never through Ro
    /// directly.
    /// </summary>
    private static string M(decimal v, string c) => Money.Format(v, c);
    private static string N(decimal v) => v.ToString(baa.gaz.tz(), Ro);
    private static string I(int v) => v.ToString(baa.gaz.aCt(), Ro);
    /// <summary>
    /// The value is formatted as passed, with no scaling, so callers hand in SharePercent and
    /// MarginPercent as they are.
    /// </summary>
    private static string Pct(decimal v) => baa.gaz.aje() + v.ToString(baa.gaz.Vr(), Ro);

    /// <summary>
    /// Only the coverage flag differs between reports: Summary leaves it false, while Staff and
    /// StockCover pass true.
    /// </summary>
    private static PdfReportBuilder Create(ExecPdfContext ctx, string title, bool coverage = false) =>
        new(ctx.Brand, title, ctx.FilterLines, ctx.GeneratedAt, coverage, baa.gaz.ajg());

    /// <summary>
    /// Sections are added in a fixed order: KPI cards, alerts, forecast, sales line chart,
    /// categories, heatmap, payments, and optionally top products.
    /// </summary>
    public static PdfReportBuilder Summary(ExecSummaryDto d, ExecPdfContext ctx)
    {
        var b = Create(ctx, baa.gaz.akG());
        var cur = d.Current;
        var prev = d.Previous;
        var c = d.Currency;

        // prev is null when there is no comparison period, and the null-conditional then hands
        // DeltaPercent a null previous value.
        var cards = new List<PdfCard>
        {
            new(baa.gaz.akg(), M(cur.NetSales, c), baa.gaz.akH(), ReportPeriods.DeltaPercent(cur.NetSales, prev?.NetSales)),
            new(baa.gaz.WT(), I(cur.OrderCount), null, ReportPeriods.DeltaPercent(cur.OrderCount, prev?.OrderCount)),
            new(baa.gaz.akh(), M(cur.AverageTicket, c), null, ReportPeriods.DeltaPercent(cur.AverageTicket, prev?.AverageTicket)),
            // Clienți & cost.
            new(baa.gaz.akI(), M(cur.PerGuest, c), I(cur.GuestCount) + baa.gaz.aki(), ReportPeriods.DeltaPercent(cur.PerGuest, prev?.PerGuest))
        };
        // Without cost access the gross profit card is left out entirely. With access it always
        // appears, and when cost data or GrossProfit is missing it shows the missing-value text,
        // an explanatory subtitle and no delta. That gives 6 or 7 cards in total.
        if (d.HasCostAccess)
        {
            cards.Add(cur.HasCostData && cur.GrossProfit is { } gp
                ? new PdfCard(baa.gaz.akJ(), M(gp, c),
                    cur.MarginPercent is { } mg ? baa.gaz.akK() + Pct(mg) : null,
                    ReportPeriods.DeltaPercent(gp, prev?.GrossProfit))
                : new PdfCard(baa.gaz.akJ(), baa.gaz.ajK(), baa.gaz.akj(), null));
        }
        // This is the only card here that sets LowerIsBetter.
        cards.Add(new PdfCard(baa.gaz.akk(), M(cur.LossTotal, c), baa.gaz.akL(),
            ReportPeriods.DeltaPercent(cur.LossTotal, prev?.LossTotal), LowerIsBetter: true));
        // The peak hour is shown as a one-hour range that wraps with % 24, so PeakHour 23 yields
        // 23 and 0. Its sales subtitle appears only when a peak hour exists.
        cards.Add(new PdfCard(baa.gaz.akl(),
            cur.PeakHour is { } ph ? ph.ToString(baa.gaz.Zc()) + baa.gaz.akM() + ((ph + 1) % 24).ToString(baa.gaz.Zc()) + baa.gaz.ZD() : baa.gaz.ajK(),
            cur.PeakHour.HasValue ? M(cur.PeakHourSales, c) : null));
        b.Cards(cards, 4);

        // Alerte.
        if (d.Alerts.Count > 0)
        {
            // The heading and notes are emitted only when there are alerts. Warning maps to Warn,
            // Critical to Bad, and any other severity to Info.
            b.Heading(baa.gaz.akm());
            b.Notes(d.Alerts.Select(a => new PdfNote(a.Text, a.Severity switch
            {
                ExecAlertSeverity.Warning => PdfTone.Warn,
                ExecAlertSeverity.Critical => PdfTone.Bad,
                _ => PdfTone.Info
            })).ToList());
        }

        // Proiecție.
        var fc = d.Forecast;
        // Forecast cards appear only when fc.Enough is true. Otherwise a single info callout shows
        // InsufficientReason, or a fallback text when that is null.
        if (fc.Enough)
        {
            b.Cards(new[]
            {
                new PdfCard(baa.gaz.akN(), M(fc.TodayForecast, c), baa.gaz.akn() + M(fc.TodayActual, c)),
                new PdfCard(baa.gaz.akO(), M(fc.WeekForecast, c), baa.gaz.akn() + M(fc.WeekActual, c)),
                new PdfCard(baa.gaz.ako(), M(fc.MonthForecast, c), M(fc.MonthForecastLow, c) + baa.gaz.Tt() + M(fc.MonthForecastHigh, c))
            }, 3);
            // The callout names the forecasting method reported by the DTO.
            b.Callout(baa.gaz.akP() + fc.Method, PdfTone.Info);
        }
        else
            b.Callout(fc.InsufficientReason ?? baa.gaz.akp(), PdfTone.Info);

        // Evoluție vânzări — perioada curentă și, dacă există, cea anterioară.
        var series = new List<PdfSeries> { new(baa.gaz.akQ(), d.Series.Select(x => x.NetSales).ToList()) };
        // The previous period is added dashed and muted only when it exists. Because the x labels
        // come from the current series alone, its points are matched by position.
        if (d.PreviousSeries is not null) series.Add(new(d.PreviousLabel ?? baa.gaz.yz(), d.PreviousSeries.Select(x => x.NetSales).ToList(), Dashed: true, Muted: true));
        // The title embeds the effective granularity name, lowercased with the Ro culture.
        b.LineChart(
            baa.gaz.akq() + ReportPeriods.GranularityName(d.EffectiveGranularity).ToLower(Ro) + baa.gaz.RP(),
            d.Series.Select(x => x.Label).ToList(),
            series,
            v => M(v, c), height: 150);

        // Categorii.
        b.BarList(baa.gaz.akR(), d.Categories.Take(10).Select(x =>
            new PdfBar(x.Name, x.NetSales, M(x.NetSales, c), Pct(x.SharePercent))).ToList());

        // Hartă intensitate.
        var heat = new decimal[7, 24];
        // The grid is indexed [Weekday, Hour] and cells absent from d.Heatmap stay 0. Duplicate
        // weekday/hour entries overwrite each other, so the last one wins. A Weekday outside 0–6
        // or an Hour outside 0–23 throws IndexOutOfRangeException.
        foreach (var cell in d.Heatmap) heat[cell.Weekday, cell.Hour] = cell.NetSales;
        b.Heatmap(
            baa.gaz.akr(),
            ExecSummaryTabViewModel.WeekdayShort,
            ExecSummaryTabViewModel.HourLabels,
            heat,
            baa.gaz.UD(),
            baa.gaz.ajv());

        // Plăți.
        b.Heading(baa.gaz.akS());
        // Column widths are relative weights 4:1:2:1. The trailing baa.gaz.ajp() and 17 arguments
        // are the same across all three tables.
        b.Table(new[]
        {
            new PdfColumn(baa.gaz.aks(), 4, PdfAlign.Left),
            new PdfColumn(baa.gaz.afC(), 1, PdfAlign.Right),
            new PdfColumn(baa.gaz.afc(), 2, PdfAlign.Right),
            new PdfColumn(baa.gaz.akT(), 1, PdfAlign.Right)
        }, cur.Payments.Select(x => new[]
        {
            ExecReportTexts.PaymentName(x.Type, x.MealCardType), I(x.Count), M(x.Amount, c), Pct(x.SharePercent)
        }).ToList(), baa.gaz.ajp(), 17);

        // Produse (doar dacă e în summary).
        if (d.TopProducts is { } tp)
        {
            // TopProducts null means products are not part of this summary, so nothing is drawn.
            // An empty list still gets its heading plus an info callout.
            if (tp.Count > 0)
            {
                // At most five products are shown, ranked from 1 via the Select index, for example
                // 1, 2, 3.
                b.BarList(baa.gaz.akt(), tp.Take(5).Select((t, i) =>
                    new PdfBar((i + 1) + baa.gaz.Bae() + t.Name, t.NetSales, M(t.NetSales, c),
                        N(t.Quantity) + baa.gaz.BbG() + Pct(t.SharePercent))).ToList());
            }
            else
            {
                b.Heading(baa.gaz.akt());
                b.Callout(baa.gaz.akU(), PdfTone.Info);
            }
        }
        return b;
    }

    public static PdfReportBuilder Staff(StaffReportDto d, ExecPdfContext ctx)
    {
        // Two total cards come first, then a bar per staff row and a detailed table over the same
        // rows.
        var b = Create(ctx, baa.gaz.aLA(), coverage: true);
        var c = d.Currency;
        b.Cards(new[]
        {
            new PdfCard(baa.gaz.aLa(), M(d.TotalNetSales, c), null),
            new PdfCard(baa.gaz.aLB(), I(d.TotalOrders), null)
        }, 2);
        b.BarList(baa.gaz.aLb(), d.Rows.Select(r =>
            new PdfBar(r.Name, r.NetSales, M(r.NetSales, c), Pct(r.SharePercent))).ToList());
        // The comp and void columns each combine the amount with its count in one text. Previous
        // net sales falls back to the missing-value text when null.
        b.Table(new[]
        {
            new PdfColumn(baa.gaz.yW(), 3, PdfAlign.Left),
            new PdfColumn(baa.gaz.WT(), 1, PdfAlign.Right),
            new PdfColumn(baa.gaz.akg(), 2, PdfAlign.Right),
            new PdfColumn(baa.gaz.aKk(), 2, PdfAlign.Right),
            new PdfColumn(baa.gaz.aLC(), 2, PdfAlign.Right),
            new PdfColumn(baa.gaz.agb(), 2, PdfAlign.Right),
            new PdfColumn(baa.gaz.Ty(), 2, PdfAlign.Right),
            new PdfColumn(baa.gaz.yz(), 2, PdfAlign.Right)
        }, d.Rows.Select(r => new[]
        {
            r.Name, I(r.OrderCount), M(r.NetSales, c), M(r.AverageTicket, c),
            M(r.CompTotal, c) + baa.gaz.Ts() + r.CompCount + baa.gaz.RP(),
            M(r.VoidTotal, c) + baa.gaz.Ts() + r.VoidCount + baa.gaz.RP(),
            M(r.DiscountTotal, c),
            r.PreviousNetSales is { } p ? M(p, c) : baa.gaz.ajK()
        }).ToList(), baa.gaz.ajp(), 17);
        return b;
    }

    public static PdfReportBuilder StockCover(StockCoverReportDto d, ExecPdfContext ctx)
    {
        // Urgent and soon counts tint their cards Bad and Warn only when nonzero, and stay Neutral
        // at 0.
        var b = Create(ctx, baa.gaz.aLc(), coverage: true);
        // Rezumat — pragurile colorează cardurile.
        b.Cards(new[]
        {
            new PdfCard(baa.gaz.aKp(), I(d.ItemCount), null),
            new PdfCard(baa.gaz.aLD(), I(d.UrgentCount), baa.gaz.aLd(), null, false, d.UrgentCount > 0 ? PdfTone.Bad : PdfTone.Neutral),
            new PdfCard(baa.gaz.aLE(), I(d.SoonCount), baa.gaz.aLe(), null, false, d.SoonCount > 0 ? PdfTone.Warn : PdfTone.Neutral),
            new PdfCard(baa.gaz.aLF(), I(d.NoDataCount), null)
        }, 4);
        // Rows are typed as PdfCell lists so the state cell can carry a tone: Urgent maps to Bad,
        // Soon to Warn, Ok to Good, and anything else to Neutral. A daily average of zero or
        // below, a missing depletion date and a missing supplier each show the missing-value text.
        b.Table(new[]
        {
            new PdfColumn(baa.gaz.aKp(), 3, PdfAlign.Left),
            new PdfColumn(baa.gaz.aLf(), 3, PdfAlign.Left),
            new PdfColumn(baa.gaz.aLG(), 1.5, PdfAlign.Right),
            new PdfColumn(baa.gaz.aLg(), 1.5, PdfAlign.Right),
            new PdfColumn(baa.gaz.aLH(), 1.5, PdfAlign.Left),
            new PdfColumn(baa.gaz.aLh(), 1.5, PdfAlign.Left),
            new PdfColumn(baa.gaz.aLI(), 3, PdfAlign.Left),
            new PdfColumn(baa.gaz.aLi(), 2.5, PdfAlign.Left)
        }, d.Rows.Select(r => (IReadOnlyList<PdfCell>)new[]
        {
            r.Name, r.OnHandText,
            r.DailyAverage > 0 ? N(r.DailyAverage) : (PdfCell)baa.gaz.ajK(),
            StockCoverRules.DaysText(r.DaysLeft),
            (PdfCell)(r.DepletionDate?.ToString(baa.gaz.TT()) ?? baa.gaz.ajK()),
            new PdfCell(StockCoverRules.Name(r.State),
                r.State switch
                {
                    StockCoverState.Urgent => PdfTone.Bad,
                    StockCoverState.Soon => PdfTone.Warn,
                    StockCoverState.Ok => PdfTone.Good,
                    _ => PdfTone.Neutral
                }),
            r.SuggestedText,
            r.SupplierName ?? baa.gaz.ajK()
        }).ToList(), baa.gaz.ajp(), 17);
        return b;
    }
}
