/*
 * Backs the fiscal admin panel. Loading fetches the device status, turns it into a health line and
 * a list of info rows, and fills the Z report list only when the session may view reports. Refresh
 * re-reads only the status. The X report command blocks re-entry, reports failure or an empty
 * result, and previews any content. Z and X previews share FormatReport for their text layout.
 * Refresh and X report send their API calls through the base Run wrapper, whose boolean result
 * marks success.
 */
using System.Collections.ObjectModel;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>
/// Fiscal admin panel: device health + recent Z reports; reporting commands.
/// </summary>
public sealed partial class FiscalAdminSection : AdminSection
{
    public const string FiscalNoEkuText = "Yok (e-belge cihazı)";

    public FiscalAdminSection(
        PageContext ctx,
        Func<Func<CancellationToken, Task>, Task<bool>> run)
        : base(Strings.Admin_Fiscal, "\uE8C7", ctx, run)
    {
    }

    [ObservableProperty]
    private FiscalStatusDto? _status;

    [ObservableProperty]
    private IReadOnlyList<InfoRow> _rows = Array.Empty<InfoRow>();

    [ObservableProperty]
    private string _healthText = string.Empty;

    [ObservableProperty]
    private FiscalHealthStatus _health;

    public ObservableCollection<FiscalReportDto> ZReports { get; } = new();

    /// <summary>Yazarkasa rapor alma (Z) / özet gösterme yetkisi (Permission.ViewReports).</summary>
    public bool CanReport => Ctx.Session.Has(Permission.ViewReports);

    /// <summary>
    /// IsLoaded is set only after LoadAsync returns, so an exception there leaves it false.
    /// </summary>
    internal async Task LoadPanelAsync(CancellationToken ct)
    {
        await LoadAsync(ct);
        IsLoaded = true;
    }
    protected override async Task LoadAsync(CancellationToken ct)
    {
        var status = await Ctx.Api.GetFiscalStatusAsync(ct);
        ApplyStatus(status);
        if (CanReport)
        {
            var reports = await Ctx.Api.GetFiscalReportsAsync(31, ct);
            // Clearing first replaces the list on each reload instead of appending to it. Without
            // the permission the previous contents stay untouched.
            ZReports.Clear();
            foreach (var r in reports) ZReports.Add(r);
        }
    }

    internal void ApplyStatus(FiscalStatusDto s)
    {
        Status = s;
        Health = s.Health;
        // Any health value other than Healthy or Degraded gets the unhealthy label. A non-blank
        // description is appended after a dash, for example the degraded label followed by " — "
        // and the description.
        HealthText = (s.Health switch
        {
            FiscalHealthStatus.Healthy => Strings.Fsc_HealthHealthy,
            FiscalHealthStatus.Degraded => Strings.Fsc_HealthDegraded,
            _ => Strings.Fsc_HealthUnhealthy
        }) + (string.IsNullOrWhiteSpace(s.Description) ? string.Empty : " — " + s.Description);

        // The third InfoRow argument comes from the same condition the row shows, such as
        // simulator mode or low or missing paper. It is true for every conditional row added
        // below.
        var rows = new List<InfoRow>
        {
            new(Strings.Fsc_Vendor,
                s.Vendor + " · " + s.ConnectionState + (s.IsSimulator ? " · " + Strings.Fsc_Simulator : string.Empty),
                s.IsSimulator),
            new(Strings.Fsc_Paper,
                s.PaperOut ? Strings.Fsc_PaperOut : s.PaperLow ? Strings.Fsc_PaperLow : Strings.Fsc_PaperOk,
                s.PaperOut || s.PaperLow),
            new(Strings.Fsc_ZNo, s.CurrentZNo?.ToString(Domain.Money.Turkish) ?? "-", false),
            new(Strings.Fsc_LastReceipt,
                s.LastReceiptNo?.ToString(Domain.Money.Turkish) ?? s.LastDocumentNo ?? "-", false),
            new(Strings.Fsc_Eku, s.EkuNo ?? (s.NoEku ? FiscalNoEkuText : "-"), false)
        };
        // Inserting at index 0 puts the not-configured row ahead of all the others.
        if (!s.IsConfigured)
            rows.Insert(0, new InfoRow(Strings.Fsc_Status, Strings.Fsc_NotConfigured, true));
        if (s.CoverOpen) rows.Add(new InfoRow(Strings.Fsc_Cover, Strings.Common_Yes, true));
        if (s.ReceiptOpen) rows.Add(new InfoRow(Strings.Fsc_ReceiptOpen, Strings.Common_Yes, true));
        if (s.ZReportRequired) rows.Add(new InfoRow(Strings.Fsc_ZRequired, Strings.Common_Yes, true));
        if (s.Busy) rows.Add(new InfoRow(Strings.Fsc_Busy, Strings.Common_Yes, true));
        // A new list is assigned rather than the old one being changed, so the Rows property
        // change is raised.
        Rows = rows;
    }

    [RelayCommand]
    private Task RefreshAsync() => Run(async ct => ApplyStatus(await Ctx.Api.GetFiscalStatusAsync(ct)));

    internal const string XRunningText = "X raporu alınıyor, yazarkasayı bekleyin…";
    internal const string XDoneText = "X raporu alındı ({0}).";
    internal const string XDoneNoContentText = "X raporu yazarkasaya gönderildi ({0}); içeriği okunamadı. Yazarkasanın raporu basıp basmadığına bakın.";
    internal const string XFailedText = "X raporu alınamadı. Yazarkasanın açık ve bağlı olduğunu kontrol edip yeniden deneyin.";
    [ObservableProperty]
    private bool _xRunning;

    [RelayCommand]
    private async Task XReportAsync()
    {
        // While a run is in progress, repeated invocations return at once.
        if (XRunning) return;
        XRunning = true;
        Message = XRunningText;
        FiscalReportDto? report = null;
        var ok = false;
        try
        {
            // The lambda stores the API result in report. ok is whatever Run returns.
            ok = await Run(async ct => report = await Ctx.Api.FiscalXReportAsync(ct));
        }
        finally
        {
            // Resetting in finally clears the flag even when Run throws.
            XRunning = false;
        }
        if (!ok || report is null)
        {
            Message = XFailedText;
            return;
        }
        var when = report.Timestamp.ToLocalTime().ToString("HH:mm", Domain.Money.Turkish);
        // A report with no receipts, a zero total and empty payment and VAT lists counts as empty.
        // It gets the sent-but-unreadable message and no preview.
        var hasContent = report.ReceiptCount > 0 || report.Total != 0m
            || report.Payments.Count > 0 || report.VatBreakdown.Count > 0;
        Message = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            hasContent ? XDoneText : XDoneNoContentText,
            when);
        if (hasContent)
        {
            await Ctx.Dialogs.ShowPreviewAsync(Strings.Fsc_XTitle, FormatReport(report));
        }
    }

    [RelayCommand]
    private Task ShowZAsync(FiscalReportDto? report)
    {
        // A null parameter does nothing and returns a completed task.
        if (report is null) return Task.CompletedTask;
        return Ctx.Dialogs.ShowPreviewAsync(
            $"Z {report.ZNo:0000}", FormatReport(report));
    }

    public static string FormatReport(FiscalReportDto r)
    {
        var sb = new StringBuilder();
        // ZNo is padded to four digits, so 7 prints as 0007.
        sb.AppendLine(r.IsZReport ? $"Z RAPORU  No: {r.ZNo:0000}" : $"X RAPORU  (Z {r.ZNo:0000})");
        sb.AppendLine(r.Timestamp.ToLocalTime().ToString("dd.MM.yyyy HH:mm", Domain.Money.Turkish)
                      + (r.EkuNo is null ? string.Empty : "   EKÜ " + r.EkuNo));
        sb.AppendLine(new string('-', 40));
        sb.AppendLine(string.Format(
            Strings.Fsc_ReportLine,
            r.ReceiptCount, r.VoidCount,
            Domain.Money.Format(r.Total, "TRY"), Domain.Money.Format(r.VatTotal, "TRY")));
        // The discount line appears only when the discount is positive.
        if (r.DiscountTotal > 0m)
            sb.AppendLine($"İndirim: {Domain.Money.Format(r.DiscountTotal, "TRY")}");
        sb.AppendLine(new string('-', 40));
        foreach (var v in r.VatBreakdown)
        {
            sb.AppendLine($"KDV %{v.Rate:0.##}  brüt {Domain.Money.Format(v.GrossAmount, "TRY"),12}  KDV {Domain.Money.Format(v.VatAmount, "TRY"),10}");
        }
        sb.AppendLine(new string('-', 40));
        foreach (var p in r.Payments)
        {
            // When Label is null, Type is shown instead. A left-aligned 20-character label plus a
            // right-aligned 20-character amount fills the 40-character separator width.
            sb.AppendLine($"{p.Label ?? p.Type,-20}{Domain.Money.Format(p.Amount, "TRY"),20}");
        }
        return sb.ToString();
    }
}
