/*
 * Fetches the staff report for a filter and turns each DTO row into preformatted display strings
 * plus a share ratio for bar rendering. LoadAsync calls the API, records the filter, then calls
 * Apply. Apply sets Data, which BuildPdf later passes to the PDF builder. BuildPdf therefore
 * reflects the last applied report.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Desktop.Domain.Pdf;

namespace Galvotec.Pos.Desktop.ViewModels.Reports;

public sealed record ExecStaffRow(
    string Name,
    string Role,
    string Orders,
    string NetSales,
    string Average,
    string Share,
    double ShareRatio,
    string Comp,
    string Void,
    string Discount,
    string Previous,
    string Delta,
    ExecTone DeltaTone);

public sealed partial class ExecStaffTabViewModel : ExecTabBase
{
    [ObservableProperty] private StaffReportDto? _data;
    [ObservableProperty] private IReadOnlyList<ExecStaffRow> _rows = System.Array.Empty<ExecStaffRow>();
    [ObservableProperty] private string _totalText = "";

    public ExecStaffTabViewModel(PageContext ctx, Services.ILicenseState? license = null) : base(ctx, license)
    {
    }

    public override ExecReportTab Key => ExecReportTab.Staff;
    public override string PdfTitle => "Personel Raporu";

    public override async Task LoadAsync(ExecReportFilter filter, CancellationToken ct)
    {
        var data = await Ctx.Api.GetExecStaffAsync(filter, ct);
        // Set only after the fetch returns, so a failed or cancelled call keeps the previous
        // LoadedFilter.
        LoadedFilter = filter;
        Apply(data);
    }

    public void Apply(StaffReportDto d)
    {
        Currency = d.Currency;
        Data = d;
        // The largest share scales the bars. With no rows, max is 0 and the max <= 0 check yields
        // ratio 0 instead of dividing by zero. For example, shares 40 and 20 give ratios 1.0 and
        // 0.5.
        var max = d.Rows.Count == 0 ? 0m : d.Rows.Max(r => r.SharePercent);
        Rows = d.Rows.Select(r =>
        {
            // Delta text and tone come from current versus previous net sales.
            var (prevText, tone) = Delta(r.NetSales, r.PreviousNetSales, false);
            // The comp and void columns join amount and count, as in an amount followed by "(3)".
            // Previous is null when no prior net sales value exists.
            return new ExecStaffRow(
                r.Name, r.RoleName ?? "", N(r.OrderCount), M(r.NetSales), M(r.AverageTicket),
                P(r.SharePercent), max <= 0 ? 0 : (double)(r.SharePercent / max),
                $"{M(r.CompTotal)} ({r.CompCount})", $"{M(r.VoidTotal)} ({r.VoidCount})",
                M(r.DiscountTotal), r.PreviousNetSales is { } pv ? M(pv) : null!, prevText, tone);
        }).ToList();
        TotalText = $"Toplam {M(d.TotalNetSales)} · {N(d.TotalOrders)} adisyon";
        // HasData is set even for an empty report, so IsEmpty marks a loaded report with no rows.
        IsEmpty = d.Rows.Count == 0;
        HasData = true;
    }

    public override byte[] BuildPdf(ExecPdfContext context)
        => ExecReportPdfs.Staff(Data, context).Build();
}
