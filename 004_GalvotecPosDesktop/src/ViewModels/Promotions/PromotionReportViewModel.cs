/*
 * Loads the promotion report for a date range and turns it into display rows plus a one-line
 * summary. The load command passes LoadAsync to the injected runner, which supplies the
 * cancellation token. LoadAsync returns without any change unless the session holds the
 * campaign-management or report-viewing permission.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Promotions;

namespace Galvotec.Pos.Desktop.ViewModels.Promotions;

/// <summary>
/// Adisyonların hangi kampanyayla oluştuğunu gösterir; kampanya başına verilen
/// indirim/hediyeyi ayrı ayrı listeler.
/// </summary>
public sealed partial class PromotionReportViewModel : ObservableObject
{
    private readonly PageContext _ctx;
    private readonly Func<Func<CancellationToken, Task>, Task<bool>> _run;

    public PromotionReportViewModel(
        PageContext ctx,
        Func<Func<CancellationToken, Task>, Task<bool>> run)
    {
        _ctx = ctx;
        _run = run;
    }

    public ObservableCollection<PromotionReportRowView> Rows { get; } = [];

    /// <summary>
    /// Today minus six days, so the default range covers seven calendar days counting today.
    /// </summary>
    [ObservableProperty] private DateTime _from = DateTime.Today.AddDays(-6);
    [ObservableProperty] private DateTime _to = DateTime.Today;

    [ObservableProperty] private PromotionReportDto? _report;
    [ObservableProperty] private string _summary = "";

    public bool CanView => _ctx.Session.Has(Permission.ManageCampaigns) || _ctx.Session.Has(Permission.ViewReports);

    [RelayCommand]
    private Task LoadReportAsync() => _run(LoadAsync);

    public async Task LoadAsync(CancellationToken ct)
    {
        if (!CanView) return;
        // DateOnly.FromDateTime drops any time part of the picked dates.
        var report = await _ctx.Api.GetPromotionReportAsync(DateOnly.FromDateTime(From), DateOnly.FromDateTime(To), ct);
        Report = report;
        // Rows are cleared and rebuilt from the response, so rows from an earlier range never
        // remain.
        Rows.Clear();
        foreach (var row in report.Rows) Rows.Add(new PromotionReportRowView(row));
        Summary = $"{report.ClosedOrders} adisyonun {report.OrdersWithPromotion}'inde kampanya " +
                  $"· verilen indirim {Domain.Money.Format(report.TotalDiscount, "TRY")} · hediye {report.GiftQuantity:0.##} adet " +
                  $"({Domain.Money.Format(report.GiftValue, "TRY")})";
    }
}

public sealed record PromotionReportRowView(PromotionReportRowDto Row)
{
    public string Name => Row.Name;
    public string Uses => $"{Row.Uses} adisyon · {Row.Applications} uygulama";
    public string Discount => Domain.Money.Format(Row.Discount, "TRY");
    /// <summary>
    /// Shows "-" unless the gift quantity is positive. The format "0.##" keeps at most two
    /// decimals.
    /// </summary>
    public string Gift => Row.GiftQuantity > 0 ? $"{Row.GiftQuantity:0.##} adet · {Domain.Money.Format(Row.GiftValue, "TRY")}" : "-";
    public string Coupons => Row.CouponRedemptions > 0 ? Row.CouponRedemptions.ToString(Domain.Money.Turkish) : "-";
    /// <summary>
    /// A missing window gives "-". A missing change percent drops the parenthesis. A non-negative
    /// change gets an explicit "+", so 12.34 shows as "+12.3%", while a negative value keeps its
    /// own minus sign.
    /// </summary>
    public string Window => Row.Window is { } w
        ? $"{w.Orders} adisyon · {Domain.Money.Format(w.Sales, "TRY")} · ort. {Domain.Money.Format(w.AverageTicket, "TRY")}" +
          (w.AverageTicketChangePercent is { } p ? $" ({(p >= 0 ? "+" : "")}{p:0.#}% önceki döneme göre)" : "")
        : "-";
}
