/*
 * Backs a dialog that creates or edits a reservation, holding the customer, party size, date, time
 * text and lock lead, which is either a preset or a custom minute count. InitializeAsync must run
 * after construction. It loads either the saved reservation or the server's default lead, and
 * setter-triggered availability refreshes are suppressed until it finishes. Any later date or time
 * change reloads table availability from the API. Each refresh is versioned, so only the newest
 * response rebuilds Tables, and the last chosen table is re-selected when still available. Accept,
 * the arrive command and the no-show and cancel commands close the dialog with true on success,
 * while Cancel returns whether anything was saved along the way.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

/// <summary>Rezervasyon formu — sunucunun müsaitlik araçlarının masaüstü yüzü.</summary>
public sealed partial class ReservationDialogViewModel : DialogViewModel<bool>
{
    private readonly IPosApi _api;
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Null while creating. PreOrderAsync fills it after saving, so later saves update that same
    /// record.
    /// </summary>
    private Guid? _reservationId;

    /// <summary>Var olan bir rezervasyon düzenleniyor.</summary>
    public bool IsEdit => _reservationId is not null;
    /// <summary>
    /// Set when a pre-order step saved or changed data, so Cancel can still report a change to the
    /// caller.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Incremented once per availability request; a response is applied only if no newer request
    /// has started since.
    /// </summary>
    private int _availabilityVersion;
    /// <summary>
    /// Table to re-select when Tables is rebuilt. It comes from the constructor, the loaded
    /// reservation or the user's last click, and is cleared on deselect.
    /// </summary>
    private Guid? _preselectTable;
    /// <summary>
    /// True during InitializeAsync so the property setters there do not each fire an availability
    /// request.
    /// </summary>
    private bool _loading;
    private readonly object _availabilityGate = new();

    public ObservableCollection<ReservationTableChoice> Tables { get; } = new();

    [ObservableProperty] private string _customerName = string.Empty;

    [ObservableProperty] private string _phone = string.Empty;

    [ObservableProperty] private int _partySize = 2;

    [ObservableProperty] private string _note = string.Empty;

    [ObservableProperty] private DateTime? _selectedDate;

    [ObservableProperty] private string _timeText;

    public ReservationDialogViewModel(IPosApi api, IDialogService dialogs, Guid? tableId, Guid? reservationId, DateTime? now = null)
        : base(reservationId is null ? "Yeni rezervasyon" : "Rezervasyonu düzenle")
    {
        _api = api;
        _dialogs = dialogs;
        _reservationId = reservationId;
        _preselectTable = tableId;
        var now0 = now ?? DateTime.Now;
        MinDate = now0.Date;
        var step = ReservationTexts.Step(TimeOnly.FromDateTime(now0), 0);
        // Rounds the step's minute down to a quarter hour: minute 47 gives (47 / 15) * 15 = 45 and
        // a delta of -2, so stepReservation lands on :45.
        var stepReservationQuarter = ((step.Minute / 15) * 15) % 60;
        var quarterDelta = stepReservationQuarter - step.Minute;
        var stepReservation = step.AddMinutes(quarterDelta);
        _selectedDate = now0.Date;
        _timeText = ReservationTexts.FormatTime(ReservationTexts.Step(stepReservation, 60));
        // Placeholder until InitializeAsync applies the server default or the saved value.
        _leadMinutes = 60;
        LeadOptions = ReservationTiming.LeadPresets
            .Select(m => new ReservationLeadOption(m))
            .ToList();
        // Lets a click on a preset option update LeadMinutes.
        foreach (var option in LeadOptions)
            option.PropertyChanged += OnLeadOptionChanged;
        SyncLeadOptions();
    }

    public IReadOnlyList<ReservationLeadOption> LeadOptions { get; }

    private bool _syncingLead;

    /// <summary>
    /// Checks each option whose minutes equal LeadMinutes and clears all of them in custom mode.
    /// The _syncingLead flag keeps OnLeadOptionChanged from reacting to these writes.
    /// </summary>
    private void SyncLeadOptions()
    {
        _syncingLead = true;
        foreach (var option in LeadOptions)
            option.IsSelected = !IsCustomLead && option.Minutes == LeadMinutes;
        _syncingLead = false;
    }

    /// <summary>
    /// Selecting an option adopts its minutes and leaves custom mode. Unchecking one only resyncs,
    /// so the active preset is checked again rather than leaving none.
    /// </summary>
    private void OnLeadOptionChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_syncingLead || e.PropertyName != nameof(ReservationLeadOption.IsSelected))
            return;
        if (sender is not ReservationLeadOption option)
            return;
        if (option.IsSelected)
        {
            IsCustomLead = false;
            LeadMinutes = option.Minutes;
        }
        SyncLeadOptions();
    }

    public DateTime MinDate { get; }

    public IReadOnlyList<int> LeadPresets => ReservationTiming.LeadPresets;

    /// <summary>
    /// Falls back to LeadMinutes when the custom text is invalid. With 20:30 reserved and a
    /// 60-minute lead, the table shows as reserved at 19:30.
    /// </summary>
    public string LeadSummary
    {
        get
        {
            var lead = EffectiveLead() ?? LeadMinutes;
            var reservedFor = ReservedFor;
            if (reservedFor is null)
                return $"Masa, rezervasyon saatinden {ReservationTexts.LeadText(lead)} önce Rezerve görünecek.";
            return $"Masa {ReservationTexts.FormatTime(TimeOnly.FromDateTime(reservedFor.Value.AddMinutes(-lead).DateTime))} saatinde Rezerve görünecek ({ReservationTexts.LeadText(lead)} önce).";
        }
    }

    public bool IsToday => SelectedDate?.Date == MinDate;

    public bool IsTomorrow => SelectedDate?.Date == MinDate.AddDays(1);

    /// <summary>
    /// Any load error lands in Error, and the availability refresh still runs afterwards.
    /// </summary>
    public async Task InitializeAsync()
    {
        _loading = true;
        try
        {
            if (_reservationId is { } reservationId)
            {
                var detail = await _api.GetReservationAsync(reservationId);
                var reservation = detail.Reservation;
                var local = reservation.ReservedFor.ToLocalTime();
                SelectedDate = local.Date;
                TimeText = ReservationTexts.FormatTime(TimeOnly.FromDateTime(local.DateTime));
                CustomerName = reservation.CustomerName;
                Phone = detail.Phone ?? string.Empty;
                PartySize = reservation.PartySize;
                Note = reservation.Note ?? string.Empty;
                // Becomes the table that the first refresh re-selects.
                _preselectTable = reservation.TableId;
                ApplyLead(reservation.LockLeadMinutes);
                // Arrive, no-show and cancel are only offered for booked reservations.
                CanAct = reservation.Status == ReservationStatus.Booked;
                PreOrderSummary = PreOrderSummaryText(reservation);
            }
            else
            {
                var settings = await _api.GetReservationSettingsAsync();
                ApplyLead(settings.DefaultLockLeadMinutes);
            }
        }
        catch (Exception ex)
        {
            Error = ErrorTranslator.Translate(ex);
        }
        finally
        {
            _loading = false;
        }
        // Runs after _loading is reset, because the refreshes triggered by the setters above were
        // skipped.
        await RefreshAvailabilityAsync();
    }

    /// <summary>
    /// A preset value selects that preset; any other value switches to custom mode with the number
    /// copied into the text. For example, if 45 is not a preset, the lead becomes custom "45".
    /// </summary>
    private void ApplyLead(int minutes)
    {
        if (ReservationTiming.LeadPresets.Contains(minutes))
        {
            LeadMinutes = minutes;
            IsCustomLead = false;
        }
        else
        {
            LeadMinutes = minutes;
            IsCustomLead = true;
            CustomLeadText = minutes.ToString();
        }
        OnPropertyChanged(nameof(LeadSummary));
    }

    /// <summary>
    /// Falls back to 20:00 when the text does not parse, so the step buttons still produce a valid
    /// time.
    /// </summary>
    private TimeOnly CurrentTime =>
        ReservationTexts.TryParseTime(TimeText, out var t) ? t : new TimeOnly(20, 0);

    /// <summary>
    /// Wraps 23 to 0 and keeps the minute.
    /// </summary>
    [RelayCommand]
    private void HourUp() => TimeText = ReservationTexts.FormatTime(new TimeOnly((CurrentTime.Hour + 1) % 24, CurrentTime.Minute));

    [RelayCommand]
    private void HourDown() => TimeText = ReservationTexts.FormatTime(new TimeOnly((CurrentTime.Hour + 23) % 24, CurrentTime.Minute));

    [RelayCommand]
    private void MinuteUp() => TimeText = ReservationTexts.FormatTime(NextQuarter(CurrentTime, 1));

    [RelayCommand]
    private void MinuteDown() => TimeText = ReservationTexts.FormatTime(NextQuarter(CurrentTime, -1));

    /// <summary>
    /// Snaps to the quarter that holds the minute, steps by dir, and wraps within the same hour. Up
    /// from 20:50 gives 50 / 15 + 1 = 4, so index 0 and 20:00. Down from 20:05 gives -1, then (-1 +
    /// 4) % 4 = 3, so 20:45.
    /// </summary>
    internal static TimeOnly NextQuarter(TimeOnly t, int dir)
    {
        var idx = ((t.Minute / 15 + dir) % 4 + 4) % 4;
        return new TimeOnly(t.Hour, idx * 15);
    }

    [RelayCommand]
    private void SetMinute(string? minute)
    {
        // Ignores a parameter that is not a minute in the range 0 to 59.
        if (!int.TryParse(minute, out var m) || m < 0 || m > 59) return;
        TimeText = ReservationTexts.FormatTime(new TimeOnly(CurrentTime.Hour, m));
    }

    [RelayCommand]
    private void SetToday() => SelectedDate = MinDate;

    [RelayCommand]
    private void SetTomorrow() => SelectedDate = MinDate.AddDays(1);

    /// <summary>
    /// The buttons keep party size between 1 and 99.
    /// </summary>
    [RelayCommand]
    private void PartyUp() => PartySize = Math.Min(99, PartySize + 1);

    [RelayCommand]
    private void PartyDown() => PartySize = Math.Max(1, PartySize - 1);

    [RelayCommand]
    private void SetLead(object? minutes)
    {
        int value;
        // The command parameter may arrive as a boxed int or as text.
        if (minutes is int i) value = i;
        else if (!int.TryParse(minutes?.ToString(), out value)) return;
        IsCustomLead = false;
        LeadMinutes = value;
    }

    /// <summary>
    /// Seeds the custom text with the current lead so the summary and validation stay valid when
    /// switching.
    /// </summary>
    [RelayCommand]
    private void UseCustomLead()
    {
        IsCustomLead = true;
        if (string.IsNullOrWhiteSpace(CustomLeadText))
            CustomLeadText = LeadMinutes.ToString();
    }

    [ObservableProperty] private int _leadMinutes;
    [ObservableProperty] private bool _isCustomLead;
    [ObservableProperty] private string _customLeadText = string.Empty;

    /// <summary>
    /// The refresh is not awaited; its errors are caught inside RefreshAvailabilityAsync.
    /// </summary>
    partial void OnSelectedDateChanged(DateTime? value)
    {
        OnPropertyChanged(nameof(IsToday));
        OnPropertyChanged(nameof(IsTomorrow));
        OnPropertyChanged(nameof(LeadSummary));
        _ = RefreshAvailabilityAsync();
    }

    partial void OnTimeTextChanged(string value)
    {
        OnPropertyChanged(nameof(LeadSummary));
        _ = RefreshAvailabilityAsync();
    }

    partial void OnLeadMinutesChanged(int value)
    {
        SyncLeadOptions();
        OnPropertyChanged(nameof(LeadSummary));
    }

    partial void OnIsCustomLeadChanged(bool value)
    {
        SyncLeadOptions();
        OnPropertyChanged(nameof(LeadSummary));
    }

    partial void OnCustomLeadTextChanged(string value)
    {
        OnPropertyChanged(nameof(LeadSummary));
    }

    /// <summary>
    /// Custom text must parse to a value from 0 to 720. Null signals invalid input, which Validate
    /// rejects.
    /// </summary>
    private int? EffectiveLead()
    {
        if (!IsCustomLead) return LeadMinutes;
        return int.TryParse(CustomLeadText?.Trim(), out var m) && m is >= 0 and <= 720 ? m : null;
    }

    /// <summary>
    /// Combines the date and the parsed time as local time, using the offset in force on that date.
    /// Returns null when no date is set or the time does not parse.
    /// </summary>
    public DateTimeOffset? ReservedFor
    {
        get
        {
            if (SelectedDate is not { } date || !ReservationTexts.TryParseTime(TimeText, out var time))
                return null;
            var local = date.Date.Add(time.ToTimeSpan());
            return new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local));
        }
    }

    [ObservableProperty] private string? _info;
    [ObservableProperty] private bool _canAct;
    /// <summary>
    /// At most one choice is selected because OnChoiceChanged clears the others.
    /// </summary>
    public Guid? SelectedTableId =>
        Tables.FirstOrDefault(t => t.IsSelected)?.Id;

    /// <summary>
    /// Skips the request during loading or when no valid time exists. The version is taken before
    /// the await, so a slower, older response is dropped instead of overwriting a newer one.
    /// </summary>
    public async Task RefreshAvailabilityAsync()
    {
        if (_loading || ReservedFor is not { } at)
            return;
        var version = Interlocked.Increment(ref _availabilityVersion);
        // The current click wins over the stored preselection.
        var keep = SelectedTableId ?? _preselectTable;
        try
        {
            var options = await _api.GetReservationAvailabilityAsync(at, _reservationId);
            lock (_availabilityGate)
            {
                if (version != Volatile.Read(ref _availabilityVersion))
                    return;
                // Detaches the old choices before clearing so the discarded objects no longer call
                // OnChoiceChanged.
                foreach (var choice in Tables)
                    choice.PropertyChanged -= OnChoiceChanged;
                Tables.Clear();
                foreach (var option in options)
                {
                    // IsSelected is set before subscribing, so building the list does not run
                    // OnChoiceChanged. An unavailable table is never preselected.
                    var choice = new ReservationTableChoice(option)
                    {
                        IsSelected = option.Available && option.TableId == keep
                    };
                    choice.PropertyChanged += OnChoiceChanged;
                    Tables.Add(choice);
                }
                // When the kept table has become unavailable, Info explains why using its name and
                // detail.
                if (keep is { } keepId && Tables.FirstOrDefault(t => t.Id == keepId) is { Available: false } lost)
                    Info = $"{lost.Name}: {lost.Detail}";
                else
                    Info = null;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Error = ErrorTranslator.Translate(ex);
        }
    }

    /// <summary>
    /// Rejects selecting an unavailable table by undoing the check, and deselects every other
    /// choice when one is picked.
    /// </summary>
    private void OnChoiceChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ReservationTableChoice.IsSelected) || sender is not ReservationTableChoice choice)
            return;
        if (choice.IsSelected && !choice.Available)
        {
            choice.IsSelected = false;
            return;
        }
        if (choice.IsSelected)
        {
            foreach (var other in Tables.Where(o => !ReferenceEquals(o, choice) && o.IsSelected))
                other.IsSelected = false;
        }
        // Runs after the other choices are deselected, so the final value is the id just chosen.
        _preselectTable = choice.IsSelected ? choice.Id : null;
    }

    /// <summary>
    /// Checks run in order and the first failure's message is returned. A new reservation may start
    /// up to 15 minutes in the past: at 20:00, 19:50 passes and 19:40 fails. Edits skip the time
    /// check.
    /// </summary>
    public string? Validate(DateTime? now = null)
    {
        if (string.IsNullOrWhiteSpace(CustomerName)) return "Müşteri adını yazın.";
        if (ReservedFor is not { } at) return "Saati 20:30 gibi yazın ya da düğmelerden seçin.";
        if (EffectiveLead() is null) return "Kilit süresi 0 ile 720 dakika arasında olmalıdır.";
        if (!IsEdit && at < new DateTimeOffset(now ?? DateTime.Now).AddMinutes(-15))
            return "Rezervasyon saati geçmişte olamaz.";
        return null;
    }

    /// <summary>
    /// Trims the text fields and turns a blank phone or note into null. Callers run Validate first,
    /// so ReservedFor and EffectiveLead normally have values here.
    /// </summary>
    public ReservationRequest BuildRequest() => new()
    {
        TableId = SelectedTableId,
        CustomerName = CustomerName.Trim(),
        Phone = string.IsNullOrWhiteSpace(Phone) ? null : Phone.Trim(),
        PartySize = PartySize,
        ReservedFor = ReservedFor ?? DateTimeOffset.Now,
        LockLeadMinutes = EffectiveLead(),
        Note = string.IsNullOrWhiteSpace(Note) ? null : Note.Trim(),
    };

    /// <summary>
    /// A null _reservationId creates a reservation; otherwise the existing one is updated.
    /// </summary>
    public override async void Accept()
    {
        if (IsBusy) return;
        if (Validate() is { } invalid)
        {
            Error = invalid;
            return;
        }
        await RunAsync(() => _api.SaveReservationAsync(_reservationId, BuildRequest()));
    }

    /// <summary>
    /// Joins the pre-order total, shown as 0 when missing, and the deposit with " · ". Returns null
    /// when neither exists.
    /// </summary>
    public static string? PreOrderSummaryText(ReservationDto r)
    {
        var parts = new List<string>();
        if (r.HasPreOrder)
            parts.Add(string.Format(Money.Turkish, "Ön sipariş · {0}", Money.Format(r.PreOrderTotal ?? 0, "TRY")));
        if (r.DepositAmount is { } deposit)
            parts.Add(string.Format(Money.Turkish, "Kapora {0}", Money.Format(deposit, "TRY")));
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    [RelayCommand]
    private async Task PreOrderAsync()
    {
        if (IsBusy) return;
        if (_reservationId is null)
        {
            if (Validate() is { } invalid)
            {
                Error = invalid;
                return;
            }
            try
            {
                var saved = await _api.SaveReservationAsync(null, BuildRequest());
                _reservationId = saved.Id;
                _dirty = true;
                CanAct = true;
                OnPropertyChanged(nameof(IsEdit));
            }
            catch (Exception ex)
            {
                Error = ErrorTranslator.Translate(ex);
                return;
            }
        }
        if (await _dialogs.ShowPreOrderAsync(_reservationId.Value, PartySize, CustomerName.Trim()))
            _dirty = true;
        // Reloads the reservation because the pre-order dialog may have changed the party size or
        // the totals.
        try
        {
            var refreshed = await _api.GetReservationAsync(_reservationId.Value);
            PartySize = refreshed.Reservation.PartySize;
            PreOrderSummary = PreOrderSummaryText(refreshed.Reservation);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Error = ErrorTranslator.Translate(ex);
        }
    }

    [ObservableProperty] private string? _preOrderSummary;

    public override void Cancel() => Close(_dirty);

    [RelayCommand]
    private Task ArrivedAsync() => RunAsync(async () =>
    {
        var arrived = await _api.ArriveReservationAsync(_reservationId!.Value);
        ArrivedOrderId = await ReservationFlows.AfterArrivalAsync(_api, _dialogs, arrived);
        return arrived;
    });

    public Guid? ArrivedOrderId { get; private set; }

    [RelayCommand]
    private Task NoShowAsync() => CloseReservationAsync(() => _api.NoShowReservationAsync(_reservationId!.Value));

    [RelayCommand]
    private async Task CancelReservationAsync()
    {
        if (!await _dialogs.ConfirmAsync("Rezervasyonu iptal et", "Bu rezervasyon iptal edilsin mi?"))
            return;
        await CloseReservationAsync(() => _api.CancelReservationRecordAsync(_reservationId!.Value));
    }

    /// <summary>Kapora kapatma kararı önce, rezervasyon kaydı sonra.</summary>
    private async Task CloseReservationAsync(Func<Task<ReservationDto>> work)
    {
        if (IsBusy) return;
        IsBusy = true;
        Error = null;
        try
        {
            if (!await ReservationFlows.SettleDepositBeforeCloseAsync(_api, _dialogs, _reservationId!.Value))
                return;
            await work();
            Close(true);
        }
        catch (Exception ex)
        {
            Error = ErrorTranslator.Translate(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The result is discarded. On success the dialog closes with true; on failure the error is
    /// shown and the dialog stays open.
    /// </summary>
    private async Task RunAsync<T>(Func<Task<T>> work)
    {
        IsBusy = true;
        Error = null;
        try
        {
            await work();
            Close(true);
        }
        catch (Exception ex)
        {
            Error = ErrorTranslator.Translate(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
