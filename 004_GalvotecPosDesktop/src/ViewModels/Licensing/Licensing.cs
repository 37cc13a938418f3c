/*
 * Shows the open orders that still need closing and routes the user to payment, cash end-of-day,
 * reports or backup through the navigator. The Hint text is worded differently depending on
 * whether sales are locked. FinishAsync ends the close-out session, switches close-out mode off
 * and returns to login.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Desktop.Services.Licensing;

namespace Galvotec.Pos.Desktop.ViewModels.Licensing;

/// <summary>Üyelik/ödeme ekranında seçilebilecek paketin adı ve üzerinde göstereceği metin.</summary>
public sealed record UpgradeOption(string Edition, string Text);

/// <summary>
/// Yalnız mali fiş kapatma + Z sıralanır. Lisans süresi dolmuş kapıdan buraya yönlendirilir; adisyon/ödeme/Z yine
/// de çalışmalı (gelirini bitirip vedalaşamaz).
/// </summary>
public sealed partial class CloseOutViewModel : PageViewModel
{
    public ObservableCollection<OrderSummaryDto> OpenOrders { get; } = new();

    private readonly ICloseOutSession _session;
    private readonly ILicenseUi _ui;

    [ObservableProperty] private string? _status;

    public CloseOutViewModel(PageContext ctx, ICloseOutSession session, ILicenseUi ui) : base(ctx)
    {
        _session = session;
        _ui = ui;
    }

    public override string Title => "Açık adisyonları kapat ve gün sonu al";

    /// <summary>
    /// Metin neden durduğunu SÖYLÜYOR — bedel ödenmediğiyle üyeliği bitenin önemi çok farklı. Aynı cümleyi
    /// ikisine de vermek yanıltıcı olurdu.
    /// </summary>
    public string Hint => (_ui.License.SalesLocked
        ? "Lisans bedeli ödenmediği için satış kapalı: "
        : "Üyeliğiniz bittiği için ")
        + "yalnız açık adisyonların ödemesi alınıp mali fişle kapatılabilir ve gün sonu (Z) alınabilir. Raporlarınızı görebilir, "
        + "verilerinizin yedeğini alıp dışa aktarabilirsiniz (verileriniz sizindir). Yeni adisyon açılamaz. İşlemler denetim kaydına yazılır.";

    /// <summary>
    /// Reloads on every arrival, so orders paid on the payment page drop out of the list when the
    /// user comes back.
    /// </summary>
    public override Task OnNavigatedToAsync() => RefreshAsync();

    [RelayCommand]
    private Task RefreshAsync() => RunAsync(async ct =>
    {
        // Requests only open orders with a page size of 200, then clears and refills OpenOrders so
        // the list mirrors this result.
        var open = await Ctx.Api.GetOrdersAsync(new OrderQuery { OpenOnly = true, PageSize = 200 }, ct);
        OpenOrders.Clear();
        foreach (var o in open.Items)
            OpenOrders.Add(o);
        // For example, three returned orders set the status to "3 açık adisyon var."; none sets
        // the end-of-day prompt.
        Status = OpenOrders.Count == 0
            ? "Açık adisyon yok. Kasayı kapatıp gün sonunu alabilirsiniz."
            : $"{OpenOrders.Count} açık adisyon var.";
    });

    [RelayCommand]
    private Task PayAsync(OrderSummaryDto? order)
        => order is null ? Task.CompletedTask : Ctx.Navigator.ToPaymentAsync(order.Id, false);

    [RelayCommand]
    private Task EndOfDayAsync() => Ctx.Navigator.ToCashAsync();

    [RelayCommand]
    private Task ReportsAsync() => Ctx.Navigator.ToReportsAsync();

    [RelayCommand]
    private Task BackupAsync() => Ctx.Navigator.ToAdminSectionAsync<Admin.BackupAdminSection>();

    [RelayCommand]
    private async Task FinishAsync()
    {
        // The session ends before close-out mode is cleared, and navigation to login comes last.
        await _session.EndAsync();
        _ui.SetCloseOutMode(false);
        await Ctx.Navigator.ToLoginAsync(null);
    }
}
