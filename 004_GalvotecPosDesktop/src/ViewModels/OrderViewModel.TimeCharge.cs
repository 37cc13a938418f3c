/*
 * Tracks the table rental time charge on a dine-in order and drives it from the UI. The state
 * flags all read the single line chosen by TimeChargeLine, and RefreshTimeCharge re-raises them
 * and starts or stops a 15-second timer that rewrites the display text. Start, pause, resume, stop
 * and start-time adjustment each go through SendTimeChargeAsync: it saves pending edits first,
 * then posts the request and applies the order the server returns. Before payment,
 * EnsureTimeChargeStoppedAsync asks the user to stop a running or paused charge.
 */
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using System.Windows;
using System.Windows.Threading;
using System.Globalization;
using System.Net.Http;

namespace Galvotec.Pos.Desktop.ViewModels;

public sealed partial class OrderViewModel : PageViewModel, ITextInputTarget
{
    /// <summary>
    /// Masa kirası çizgisi — arşivlenmemiş; durmamış olan önce, sonra en son satır.
    /// </summary>
    private OrderLineDto? TimeChargeLine => _order?.Lines
        .Where(l => l.TimeCharge is not null && l.Status != LineStatus.Voided)
        .OrderByDescending(l => l.TimeCharge!.State != TimeChargeState.Stopped)
        .ThenByDescending(l => l.LineNo)
        .FirstOrDefault();

    /// <summary>
    /// Voided lines are filtered out in TimeChargeLine, so a voided charge hides the band and
    /// allows a new start.
    /// </summary>
    public bool HasTimeCharge => TimeChargeLine is not null;

    /// <summary>Süre işliyor.</summary>
    public bool TimeChargeRunning => TimeChargeLine?.TimeCharge?.State == TimeChargeState.Running;

    /// <summary>
    /// The charge is paused; Resume continues it and Pause is no longer relevant.
    /// </summary>
    public bool TimeChargePaused => TimeChargeLine?.TimeCharge?.State == TimeChargeState.Paused;

    /// <summary>Süre durmuş; Devam ile sürdürülebilir.</summary>
    public bool TimeChargeStopped => TimeChargeLine?.TimeCharge?.State == TimeChargeState.Stopped;

    /// <summary>Süre işliyor ya da duraklatılmış — ödemeden önce durdurulur.</summary>
    public bool TimeChargeOpen => TimeChargeRunning || TimeChargePaused;

    /// <summary>Duraklatılmış ya da durmuş süre Devam ile sürdürülebilir.</summary>
    public bool CanResumeTimeCharge => TimeChargePaused || TimeChargeStopped;

    /// <summary>Süre başlatılabilir mi — yalnız düzenlenebilir masa siparişinde ve şu an çizgi yokken.</summary>
    public bool CanStartTimeCharge => _rentAvailable && _order?.Type == OrderType.DineIn
        && IsEditable && !HasTimeCharge;

    /// <summary>Şerit görünsün mü — çizgi varken ya da başlatılabiliyorken.</summary>
    public bool ShowTimeChargeBand => HasTimeCharge || CanStartTimeCharge;

    /// <summary>
    /// These properties have no backing fields, so the UI only sees a change when this method
    /// raises them after the order changes.
    /// </summary>
    private void RefreshTimeCharge()
    {
        // The table id guard fetches the floor once per table instead of on every refresh. The
        // call is not awaited, so the cache fills in later.
        if (_order is { Type: OrderType.DineIn, TableId: { } tableId } && _areaTimeChargeTableId != tableId)
        {
            _areaTimeChargeTableId = tableId;
            _ = LoadAreaTimeChargeAsync(tableId);
        }
        UpdateTimeChargeText();
        // Every derived flag is raised here; one left out would keep a stale binding.
        OnPropertyChanged(nameof(HasTimeCharge));
        OnPropertyChanged(nameof(TimeChargeRunning));
        OnPropertyChanged(nameof(TimeChargePaused));
        OnPropertyChanged(nameof(TimeChargeStopped));
        OnPropertyChanged(nameof(TimeChargeOpen));
        OnPropertyChanged(nameof(CanResumeTimeCharge));
        OnPropertyChanged(nameof(CanStartTimeCharge));
        OnPropertyChanged(nameof(ShowTimeChargeBand));
        // Without a running WPF Application there is no dispatcher, so no timer is created.
        if (TimeChargeRunning && Application.Current is not null)
        {
            // The timer is created once and reused. Its tick recomputes only the text, because
            // elapsed time changes while the state does not.
            _timeChargeTimer ??= new DispatcherTimer(TimeSpan.FromSeconds(15), DispatcherPriority.Background,
                (_, _) => UpdateTimeChargeText(), Application.Current.Dispatcher);
            _timeChargeTimer.Start();
        }
        else
        {
            _timeChargeTimer?.Stop();
        }
    }

    private void UpdateTimeChargeText()
    {
        var line = TimeChargeLine;
        // Both texts are cleared together so a leftover "next unit" line cannot outlive its
        // charge.
        if (line?.TimeCharge is not { } tc) { TimeChargeText = TimeChargeNextText = null; return; }
        var now = DateTimeOffset.Now;
        var start = tc.StartedAt.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);
        var state = tc.State == TimeChargeState.Paused ? "Duraklatıldı" : tc.State == TimeChargeState.Stopped ? "Durdu" : "İşliyor";
        TimeChargeText = $"{line.ProductName} · {start} · {TimeChargeTexts.Duration(tc.Used(now))} · {TimeChargeTexts.Charge(tc.Units(now), tc.UnitMinutes, line.UnitPrice)} · {state}";
        // The hint is dropped when UntilNextUnit returns null. It says "next hour" only for
        // 60-minute units and "next unit" otherwise.
        TimeChargeNextText = tc.UntilNextUnit(now) is { } next
            ? (tc.UnitMinutes == 60 ? "Sonraki saate" : "Sonraki birime") + " " + TimeChargeTexts.Duration(next)
            : null;
    }

    /// <summary>Sipariş henüz oluşmadan masadan başlatılan süre — şerit orada da boşuna çıkmasın diye önbellek.</summary>
    private async Task LoadAreaTimeChargeAsync(Guid tableId)
    {
        // Network and cancellation errors are ignored, which leaves _areaTimeCharge at its
        // previous value.
        try
        {
            var floor = await Ctx.Api.GetFloorAsync(PageToken);
            // The table is searched across all areas; an unknown id stores null.
            _areaTimeCharge = floor.Areas.SelectMany(a => a.Tables).FirstOrDefault(t => t.Id == tableId)?.TimeCharge;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException) { }
    }

    /// <summary>
    /// Start sends no LineId because CanStartTimeCharge requires that no charge line exists yet.
    /// </summary>
    [RelayCommand] private Task StartTimeChargeAsync() => SendTimeChargeAsync(new TimeChargeRequest { Action = TimeChargeAction.Start });

    /// <summary>Süreyi duraklatır.</summary>
    [RelayCommand] private Task PauseTimeChargeAsync() =>
        SendTimeChargeAsync(new TimeChargeRequest { Action = TimeChargeAction.Pause, LineId = TimeChargeLine?.Id });

    /// <summary>
    /// Resume applies to both paused and stopped lines, matching CanResumeTimeCharge.
    /// </summary>
    [RelayCommand] private Task ResumeTimeChargeAsync() =>
        SendTimeChargeAsync(new TimeChargeRequest { Action = TimeChargeAction.Resume, LineId = TimeChargeLine?.Id });

    [RelayCommand] private Task StopTimeChargeAsync() =>
        SendTimeChargeAsync(new TimeChargeRequest { Action = TimeChargeAction.Stop, LineId = TimeChargeLine?.Id });

    /// <summary>Başlangıç saatini düzelt — SS:dd biçimi; sebep ve yetki gerekir.</summary>
    [RelayCommand]
    private async Task AdjustTimeChargeAsync()
    {
        // A charge line is required, and its current start time pre-fills the prompt with at most
        // 5 characters.
        if (TimeChargeLine is not { TimeCharge: { } tc } line) return;
        if (await Ctx.Dialogs.AskTextAsync("Başlangıç saati (SS:dd)",
                tc.StartedAt.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture), 5) is not { } entry) return;
        entry = entry.Trim();
        if (string.IsNullOrEmpty(entry)) return;
        // One-digit hours are accepted, so "9:05" and "09:05" give the same time.
        if (!TimeOnly.TryParseExact(entry, ["H:mm", "HH:mm"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
        {
            ShowToast("Saati SS:dd biçiminde girin (ör. 19:40); şimdiden ileri olamaz.");
            return;
        }
        var now = DateTimeOffset.Now;
        // The entered time is placed on today's local date with the current UTC offset.
        var local = new DateTimeOffset(DateOnly.FromDateTime(now.LocalDateTime).ToDateTime(time), now.Offset);
        if (local > now) local = local.AddDays(-1); // 02:10'da girilen 19:40 dünü gösterir.
        if (await Ctx.Dialogs.AskTextAsync("Düzeltme sebebi", null, 200) is not { } reason) return;
        reason = reason.Trim();
        if (string.IsNullOrEmpty(reason)) return;
        string? pin = null;
        // A user holding ApplyDiscount skips approval. Otherwise an approval PIN is requested, and
        // a cancelled prompt (null) aborts the adjustment.
        if (!Ctx.Session.Has(Permission.ApplyDiscount)
            && (pin = await Ctx.Dialogs.RequestApprovalAsync(Permission.ApplyDiscount,
                   "Başlangıcı düzelt")) is null) return;
        await SendTimeChargeAsync(new TimeChargeRequest
        {
            Action = TimeChargeAction.AdjustStart,
            LineId = line.Id,
            StartedAt = local,
            Reason = reason
        }, pin);
    }

    /// <summary>Masa kirası komutu sunucuda kaydedilir — önce bekleyen değişiklik gider.</summary>
    private async Task SendTimeChargeAsync(TimeChargeRequest request, string? pin = null)
    {
        // A failed save or a missing order stops the command, so the server never receives a
        // charge action for unsaved state.
        if (!await SaveAsync(false) || _order is null) return;
        var orderId = _order.Id;
        // One idempotency token is made per user action, before the request is sent.
        var idem = IdempotencyToken.New();
        await RunAsync(async ct =>
        {
            var order = await Ctx.Api.TimeChargeAsync(orderId, request, pin, idem, ct);
            // The server's order replaces the local one, so the flags are recomputed from the
            // returned data.
            ApplyOrder(order);
        });
    }

    /// <summary>Ödemeden önce işleyen süre durdurulur; onay verilmezse ödemeye geçilmez.</summary>
    private async Task<bool> EnsureTimeChargeStoppedAsync()
    {
        // Returns true, letting payment proceed, when nothing is running or paused or there is no
        // order.
        if (!TimeChargeOpen || TimeChargeLine is not { TimeCharge: { } tc } line || _order is null) return true;
        var now = DateTimeOffset.Now;
        // Shows the duration and charge as of now, for example "Table: 1h 20m → …", so the user
        // sees what stopping will bill.
        var final = $"{line.ProductName}: {TimeChargeTexts.Duration(tc.Used(now))} → {TimeChargeTexts.Charge(tc.Units(now), tc.UnitMinutes, line.UnitPrice)}";
        if (!await Ctx.Dialogs.ConfirmAsync("Masa kirası süresi işliyor",
                string.Format(CultureInfo.CurrentCulture, "Ödemeye geçmek için masa kirası süresi şimdi durdurulsun mu?\n{0}", final),
                "Durdur"))
            return false;
        // Unlike SendTimeChargeAsync, this path skips SaveAsync and sends no PIN.
        var orderId = _order.Id;
        var idem = IdempotencyToken.New();
        // The bool from RunAsync decides whether payment continues.
        return await RunAsync(async ct =>
        {
            var order = await Ctx.Api.TimeChargeAsync(orderId,
                new TimeChargeRequest { Action = TimeChargeAction.Stop, LineId = line.Id }, null, idem, ct);
            ApplyOrder(order);
        });
    }
}
