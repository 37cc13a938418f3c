/*
 * Shows one day's reservations and reloads whenever Day changes, then fills a day summary and a
 * rolling 30-day summary from the API. Each LoadAsync bumps _loadVersion, and every awaited result
 * is dropped if a newer load has started, so quick day paging never shows an older day's data.
 * New, edit and arrive actions reload the list after they succeed, and closing always reports
 * true.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

/// <summary>
/// Günlük rezervasyon listesi. Tarih seçimi ve gün gezinme başlık çubuğunda;
/// üstte geldi/gelmedi/ön sipariş özeti; alt kısmında yeni rezervasyon ve satırdan
/// düzenleme.
/// </summary>
public sealed partial class ReservationListDialogViewModel : DialogViewModel<bool>
{
    private readonly IPosApi _api;
    private readonly IDialogService _dialogs;
    private int _loadVersion;

    public ReservationListDialogViewModel(IPosApi api, IDialogService dialogs, System.DateOnly? day = null) : base("Rezervasyonlar")
    {
        _api = api;
        _dialogs = dialogs;
        // The field is set directly, so no load starts here and the caller has to call LoadAsync.
        _day = day ?? System.DateOnly.FromDateTime(System.DateTime.Today);
    }

    public ObservableCollection<ReservationRow> Items { get; } = new();

    [ObservableProperty] private System.DateOnly _day;
    [ObservableProperty] private bool _isEmpty;

    /// <summary>Günün sayıları: rezervasyon, geldi, gelmedi ve ön sipariş toplamı.</summary>
    [ObservableProperty] private string? _daySummary;

    /// <summary>Son 30 günün özeti — gelmeme oranı ve ön sipariş cirosu.</summary>
    [ObservableProperty] private string? _monthSummary;

    public string DayText => ReservationTexts.DayText(Day, System.DateOnly.FromDateTime(System.DateTime.Today));

    private async Task LoadSummaryAsync()
    {
        // Reads the version without bumping it, because it runs inside the LoadAsync that already
        // did.
        var version = _loadVersion;
        try
        {
            var today = await _api.GetReservationSummaryAsync(Day, Day);
            if (version != _loadVersion)
            {
                return;
            }
            if (today is not null)
            {
                // The pre-order total comes from the rows just loaded, not from the summary call.
                var preOrder = Items.Where(i => i.Dto.HasPreOrder).Sum(i => i.Dto.PreOrderTotal ?? 0);
                DaySummary = string.Format(Money.Turkish, "{0} rezervasyon · {1} geldi · {2} gelmedi · ön sipariş {3}",
                    today.Total, today.Arrived, today.NoShow, Money.Format(preOrder, "TRY"));
            }

            // The 30-day window ends today, not at Day: AddDays(-29) through today inclusive is 30
            // days, whatever day is being viewed.
            var horizon = System.DateOnly.FromDateTime(System.DateTime.Today);
            var month = await _api.GetReservationSummaryAsync(horizon.AddDays(-29), horizon);
            if (version != _loadVersion)
            {
                return;
            }
            if (month is not null)
            {
                // NoShowRate is a fraction; 0.125 becomes 12.5, and Math.Round's default midpoint
                // rule shows 12.
                MonthSummary = string.Format(Money.Turkish, "Son 30 gün: {0} rezervasyon · gelmeme %{1} · ön sipariş cirosu {2}",
                    month.Total, System.Math.Round(month.NoShowRate * 100, 0), Money.Format(month.PreOrderRevenue, "TRY"));
            }
        }
        catch (System.Exception ex) when (ex is not System.OperationCanceledException)
        {
            // Özet sayfanın ana değil; rezervasyon listesi yine de gösterilir.
            if (version == _loadVersion)
            {
                // Only the day summary is cleared, so a month summary from an earlier load stays
                // on screen.
                DaySummary = null;
            }
        }
    }

    partial void OnDayChanged(System.DateOnly value)
    {
        OnPropertyChanged(nameof(DayText));
        // Fire-and-forget: LoadAsync catches its own exceptions into Error.
        _ = LoadAsync();
    }

    public async Task LoadAsync()
    {
        var version = ++_loadVersion;
        try
        {
            var list = await _api.GetReservationsAsync(Day);
            if (version != _loadVersion)
            {
                return;
            }
            Items.Clear();
            foreach (var r in list)
            {
                Items.Add(new ReservationRow(r));
            }
            IsEmpty = Items.Count == 0;
            // Error is cleared only after a successful list load, before the summary, whose
            // non-cancellation failures don't set it.
            Error = null;
            await LoadSummaryAsync();
        }
        catch (System.Exception ex)
        {
            if (version == _loadVersion)
            {
                // A failed load leaves the previous day's rows in Items while Day already shows
                // the new date.
                Error = ErrorTranslator.Translate(ex);
            }
        }
    }

    [RelayCommand]
    private void PreviousDay() => Day = Day.AddDays(-1);

    [RelayCommand]
    private void NextDay() => Day = Day.AddDays(1);

    [RelayCommand]
    private void GoToday() => Day = System.DateOnly.FromDateTime(System.DateTime.Today);

    [RelayCommand]
    private async Task NewAsync()
    {
        if (await _dialogs.ShowReservationDialogAsync())
        {
            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task EditAsync(ReservationRow? row)
    {
        if (row is null)
        {
            return;
        }

        if (await _dialogs.ShowReservationDialogAsync(row.Dto.TableId, row.Id))
        {
            await LoadAsync();
        }
    }

    /// <summary>
    /// Müşteri geldi olarak işaretlenir; ardından varış akışı çalışır ve liste yenilenir.
    /// </summary>
    [RelayCommand]
    private async Task ArriveAsync(ReservationRow? row)
    {
        if (row is null)
        {
            return;
        }

        try
        {
            var reservation = await _api.ArriveReservationAsync(row.Id);
            // The list is reloaded only after the arrival flow finishes; a failure along the way
            // lands in Error and skips the reload.
            await ReservationFlows.AfterArrivalAsync(_api, _dialogs, reservation);
            await LoadAsync();
        }
        catch (System.Exception ex)
        {
            Error = ErrorTranslator.Translate(ex);
        }
    }

    /// <summary>
    /// Cancel and Accept both return true, so the caller cannot tell them apart.
    /// </summary>
    public override void Cancel() => Close(true);
    public override void Accept() => Close(true);
}
