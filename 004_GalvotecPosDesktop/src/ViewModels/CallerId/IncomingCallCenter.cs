/*
 * Keeps the incoming-call strip, a floating card for the selected call, and a missed-call list in
 * sync with network events and user commands. OnIncomingCall adds ringing calls to Calls, and a
 * one-second PeriodicTimer loop ticks their countdowns and shrinks the card after a quiet period.
 * Card commands are ignored for 400 ms after each Show, and each accepted command counts as a
 * touch that restarts the quiet period. Opening an order sends a request to the API, drops the
 * call from the strip and navigates to a delivery order. Logging out clears all of this state.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.CallerId;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels.CallerId;

/// <summary>
/// Gelen arama merkezi — yüzen kart. Ana ekrandayken gelen arama kartı açar; diğer bağlamlarda
/// aramalar çubukta sayacıyla birikir. Kartı açıkken gelen aramalar aşağıda sekme olur; karta geçmek için
/// kullanıcı girişi şarttır (400 ms kilit). Kartı 60 sn işlem yokken küçülür.
/// </summary>
public sealed partial class IncomingCallCenter : ObservableObject
{
    /// <summary>Sekme üst sınırı.</summary>
    public const int MaxTabs = 4;

    /// <summary>Kart açıldıktan sonra kullanıcı girişinin kilitli kaldığı süre.</summary>
    public static readonly TimeSpan TouchLock = TimeSpan.FromMilliseconds(400);
    /// <summary>
    /// The card is closed by Tick once 60 s have passed since the later of the time it was shown
    /// and the last touch.
    /// </summary>
    public static readonly TimeSpan AutoMinimize = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The navigator and dialog service are factories, invoked each time they are needed.
    /// </summary>
    private readonly IPosApi _api;
    private readonly ISessionContext _session;
    private readonly Func<INavigator> _navigator;
    private readonly Func<IDialogService> _dialogs;
    private readonly TimeProvider _time;

    /// <summary>Çubuk — canlı aramalar.</summary>
    public ObservableCollection<CallItem> Calls { get; } = [];

    /// <summary>Kaçan-Arama Listesi içeriği (son 24 saat).</summary>
    public ObservableCollection<CallItem> MissedItems { get; } = [];

    /// <summary>
    /// When no clock is passed the system clock is used; tests can pass their own TimeProvider to
    /// move time by hand.
    /// </summary>
    public IncomingCallCenter(
        IPosApi api, ISessionContext session, Func<INavigator> navigator, Func<IDialogService> dialogs,
        TimeProvider? time = null)
    {
        _api = api;
        _session = session;
        _navigator = navigator;
        _dialogs = dialogs;
        _time = time ?? TimeProvider.System;
        // Adding to or removing from Calls does not notify the derived properties by itself, so
        // every change re-raises them here.
        Calls.CollectionChanged += (_, _) => RaiseVisibility();
    }

    /// <summary>Oturum açık + yetkili.</summary>
    public bool IsAvailable => _session.IsAuthenticated && _session.Has(Permission.OrderCreate);

    public bool HasCalls => Calls.Count > 0;
    public bool HasManyCalls => Calls.Count > 1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCard), nameof(ShowChip))]
    private CallItem? _selected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCard), nameof(ShowChip))]
    private bool _isCardOpen;

    /// <summary>
    /// The chip shows whenever there are calls but the card is not visible, including when the card
    /// is open with nothing selected.
    /// </summary>
    public bool ShowCard => IsCardOpen && Selected is not null;
    public bool ShowChip => HasCalls && !ShowCard;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCard), nameof(ShowChip), nameof(IsInPayment), nameof(CanQuickOpen))]
    private CallContext _context;

    public bool IsInPayment => Context == CallContext.Payment;
    /// <summary>
    /// Also false when nothing is selected, because the pattern needs a non-null call that is not
    /// blocked.
    /// </summary>
    public bool CanQuickOpen => Context != CallContext.Payment && Selected is { IsBlocked: false };

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMissed), nameof(MissedBadgeText))]
    private int _missedCount;
    public bool HasMissed => MissedCount > 0;
    /// <summary>
    /// The badge is capped, so 12 missed shows "9+" and 3 shows "3".
    /// </summary>
    public string MissedBadgeText => MissedCount > 9 ? "9+" : MissedCount.ToString(Money.Turkish);

    [ObservableProperty] private bool _isMissedOpen;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _infoText;

    /// <summary>
    /// Example: with three calls and a queued selection, the text is the line, " · ", the short
    /// title, " │ +2", then " · sırada".
    /// </summary>
    public string ChipText => Selected is null
        ? string.Empty
        : Selected.LineText + " · " + Selected.ShortTitle
          + (Calls.Count > 1 ? $" │ +{Calls.Count - 1}" : string.Empty)
          + (Selected.IsQueued ? " · sırada" : string.Empty);

    private void RaiseVisibility()
    {
        OnPropertyChanged(nameof(HasCalls));
        OnPropertyChanged(nameof(HasManyCalls));
        OnPropertyChanged(nameof(ShowCard));
        OnPropertyChanged(nameof(ShowChip));
        OnPropertyChanged(nameof(ChipText));
        OnPropertyChanged(nameof(CanQuickOpen));
    }

    /// <summary>
    /// Selecting a tab clears its new marker and any earlier info message.
    /// </summary>
    partial void OnSelectedChanged(CallItem? value)
    {
        if (value is not null) value.IsNew = false;
        InfoText = null;
        OnPropertyChanged(nameof(ChipText));
    }

    /// <summary>
    /// Both timestamps start at MinValue, so before the first Show the lock is open and the
    /// quiet-period check has nothing to compare against.
    /// </summary>
    private DateTimeOffset _shownAt = DateTimeOffset.MinValue;
    private DateTimeOffset _lastTouch = DateTimeOffset.MinValue;
    /// <summary>
    /// True once the user has worked with the card since it was last shown; while it is true, new
    /// calls do not take over the selection.
    /// </summary>
    private bool _touched;

    // --- Ağ olayları ---

    public void OnIncomingCall(IncomingCallDto dto)
    {
        // Only ringing calls are taken, and a call whose Id is already in the strip is ignored.
        if (!IsAvailable || dto.Status != IncomingCallStatus.Ringing) return;
        if (Calls.Any(c => c.Id == dto.Id)) return;

        var call = new CallItem(dto);
        // Ticked once right away so its countdown is current before it appears.
        call.Tick(_time.GetUtcNow());
        // With four tabs, the item at index 0, the earliest added, is dropped to make room.
        if (Calls.Count >= MaxTabs) Calls.RemoveAt(0); // en eski düşer

        Calls.Add(call);
        // The new call takes the selection unless the user has touched a card that is showing a
        // call; otherwise it waits as a tab marked new, with a message naming both lines.
        if (Selected is null || !_touched || !ShowCard)
        {
            Selected = call;
        }
        else
        {
            call.IsNew = true;
            InfoText = string.Format(Money.Turkish,
                "{0}'deki kartla çalışıyorsunuz; {1} sekmede bekliyor.",
                Selected.LineText, call.LineText);
        }

        // The card opens on its own only on the main screen; in other contexts the call only adds
        // to the chip.
        if (Context == CallContext.Main && !IsCardOpen) Show();
        OnPropertyChanged(nameof(ChipText));
        // Started without awaiting; if a loop is already running, the new one returns at once.
        _ = TickLoopAsync();
    }

    /// <summary>1 sn'de bir geri sayım — tüm sekmeler.</summary>
    private async Task TickLoopAsync()
    {
        // This flag keeps a single timer loop running; it is reset in finally so a later call can
        // start a new loop.
        if (_ticking) return;
        _ticking = true;
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            // The count is checked before each wait, so the loop ends at the first check after the
            // strip is empty.
            while (Calls.Count > 0 && await timer.WaitForNextTickAsync())
            {
                Tick();
            }
        }
        finally
        {
            _ticking = false;
        }
    }

    public void OnIncomingCallChanged(IncomingCallChangedEvent e)
    {
        if (!IsAvailable) return;
        // Any status other than ringing means the call was ended or resolved, so it leaves the
        // strip.
        if (e.Status != IncomingCallStatus.Ringing)
        {
            var call = Calls.FirstOrDefault(c => c.Id == e.Id);
            // A call queued for after payment stays, so it can still be opened when payment ends.
            if (call is not null && !call.IsQueued) Remove(call); // Kapatıldı/Çözüldü
        }
        // The missed count is refreshed on every change, even for calls that were never in the
        // strip.
        _ = RefreshMissedAsync(); // kırmızı sayı yenilensin
    }

    public async Task OnContextChangedAsync(CallContext context)
    {
        // Read before the new context is assigned, so a move out of payment can be detected.
        var wasPayment = Context == CallContext.Payment;
        Context = context;
        // Leaving the main screen hides the card; its calls stay in the chip.
        if (context != CallContext.Main) IsCardOpen = false;
        if (wasPayment && context != CallContext.Payment)
        {
            // Sıraya alınan: ödemeden çıkınca sıradaki aramanın siparişi açılır
            var queued = Calls.FirstOrDefault(c => c.IsQueued);
            if (queued is not null)
            {
                // Only the first queued call is opened; it is unqueued first so it is treated like
                // any other call from here on.
                queued.IsQueued = false;
                // Hands control back to the caller before the order opens, so the context change
                // finishes first.
                await Task.Yield();
                // force skips the blacklist confirmation, because the user already chose this call
                // for after payment.
                await OpenOrderForAsync(queued, force: true);
            }
        }
    }

    // --- Sayaç ---

    private bool _ticking;

    /// <summary>Testlerin bekleyiş saatini ilerletmesi için de elle çağrılabilir.</summary>
    public void Tick()
    {
        // All tabs use one timestamp. Example: shown at t=0 and touched at t=30 s, the card closes
        // at the first tick at or after t=90 s.
        var now = _time.GetUtcNow();
        foreach (var call in Calls) call.Tick(now);
        if (IsCardOpen && now - Max(_shownAt, _lastTouch) >= AutoMinimize) IsCardOpen = false;
    }

    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a > b ? a : b;

    // --- Kart açma/seçme ---

    private void Show()
    {
        // Showing the card resets ownership, so new calls may replace the selection until the user
        // interacts again.
        IsCardOpen = true;
        _touched = false; // kart sahipsiz — aramalar formu böler
        // Starts both the 400 ms input lock and the quiet-period window.
        _shownAt = _time.GetUtcNow();
    }

    /// <summary>
    /// Example: after a Show at t=0, a tap at t=0.3 s is ignored and a tap at t=0.4 s is accepted.
    /// </summary>
    private bool Locked() => _time.GetUtcNow() - _shownAt < TouchLock;
    /// <summary>
    /// Each accepted input marks the card as owned and pushes back automatic minimizing.
    /// </summary>
    private void Touch() { _touched = true; _lastTouch = _time.GetUtcNow(); }

    private void Remove(CallItem call)
    {
        // The index is taken before removal so the neighbour can be chosen: removing the selected
        // item at index 1 of 3 selects the one that moves into index 1, and removing index 2 of 3
        // is clamped to index 1.
        var index = Calls.IndexOf(call);
        Calls.Remove(call);
        if (Selected == call)
        {
            Selected = Calls.Count == 0 ? null : Calls[Math.Clamp(index, 0, Calls.Count - 1)];
        }
        // An empty strip closes the card and clears ownership.
        if (Calls.Count == 0)
        {
            IsCardOpen = false;
            _touched = false;
        }
        // Raised again after Selected has changed, because the CollectionChanged notification ran
        // while the old selection was still set.
        RaiseVisibility();
    }

    [RelayCommand] private void OpenCard(CallItem? call)
    {
        // Not blocked by the lock; Show restarts the lock each time.
        if (call is not null) Selected = call;
        if (Selected is null) return;
        Show();
    }

    [RelayCommand] private void SelectCall(CallItem? call)
    {
        // Switching tabs is ignored during the lock and counts as a touch.
        if (call is null || Locked()) return;
        Touch();
        Selected = call;
    }

    [RelayCommand] private void SelectAddress(CallAddressItem? address)
    {
        // Choosing an address needs a selected call and also counts as a touch.
        if (address is null || Selected is null || Locked()) return;
        Touch();
        Selected.SelectAddress(address);
    }

    /// <summary>Serbest metin alanlarında tuş — işlem sayılır (60 sn sessizlik kuralı).</summary>
    public void NoteTyping() => Touch();

    [RelayCommand] private Task OpenOrderAsync()
    {
        return Selected is not null && !Locked() ? OpenOrderForAsync(Selected, false) : Task.CompletedTask;
    }

    [RelayCommand] private Task QuickOpenAsync()
    {
        // Same as opening an order, but also refused in payment or for a blocked caller.
        return Selected is not null && !Locked() && CanQuickOpen ? OpenOrderForAsync(Selected, false) : Task.CompletedTask;
    }

    [RelayCommand] private void QueueAfterPayment()
    {
        // The queued call stays in the strip and is opened by OnContextChangedAsync when the
        // context leaves payment.
        if (Selected is null || Locked()) return;
        Selected.IsQueued = true;
        IsCardOpen = false;
        OnPropertyChanged(nameof(ChipText));
    }

    [RelayCommand] private async Task CloseAsync()
    {
        // The selection is copied into call, so the same item is removed after the await even if
        // the selection changes meanwhile.
        if (Selected is not { } call || Locked()) return;
        try
        {
            await _api.DismissIncomingCallAsync(call.Id);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            // On failure the call stays in the strip and the card stays as it is.
            Error = "Çağrı kapatılamadı. Bağlantıyı kontrol edip yeniden deneyin.";
            return;
        }
        Error = null;
        Remove(call);
        await RefreshMissedAsync();
    }

    [RelayCommand] private void Minimize() => IsCardOpen = false;

    // --- Ana akışa dönüş ---

    /// <summary>
    /// Aramadan teslimat siparişi açar; arama çubuktan düşer.
    /// <paramref name="force"/> ile (sıraya alınanlar) kara liste onayı sorulmaz.
    /// </summary>
    internal async Task OpenOrderForAsync(CallItem call, bool force)
    {
        // Cleared first so that only the outcome of this attempt is shown.
        Error = null;
        IncomingCallOpenOrderRequest request;
        if (!call.IsRegistered)
        {
            // An unregistered caller needs a name; blank address and district are sent as null,
            // and filled ones are trimmed.
            if (string.IsNullOrWhiteSpace(call.NewName))
            {
                Error = "Ad soyad yazın.";
                // The call is selected and the card shown so the user can see the form and the
                // error.
                Selected = call;
                if (!IsCardOpen) Show();
                return;
            }
            request = new IncomingCallOpenOrderRequest
            {
                NewCustomerName = call.NewName.Trim(),
                NewAddressLine = string.IsNullOrWhiteSpace(call.NewAddress) ? null : call.NewAddress.Trim(),
                NewAddressDistrict = string.IsNullOrWhiteSpace(call.NewDistrict) ? null : call.NewDistrict.Trim(),
            };
        }
        else
        {
            // For a registered caller the chosen address Id is sent, or null when no address is
            // selected.
            request = new IncomingCallOpenOrderRequest { AddressId = call.SelectedAddress?.Dto.Id };
        }

        // A blacklisted number needs confirmation unless force is set; if the user declines,
        // nothing is sent and the call stays.
        if (call.IsBlocked && !force
            && !await _dialogs().ConfirmAsync("Kara listedeki numara",
                "Bu numara kara listede. Yine de sipariş açılsın mı?", "Evet, aç", Strings.Common_Back,
                danger: true))
        {
            return;
        }

        IncomingCallOrderDraftDto draft;
        try
        {
            draft = await _api.OpenIncomingCallOrderAsync(call.Id, request);
        }
        catch (ApiException ex)
        {
            // Server errors show the server's message; connection errors show a fixed message.
            Error = ex.Message;
            return;
        }
        catch (HttpRequestException)
        {
            Error = "Sipariş açılamadı. Bağlantıyı kontrol edip yeniden deneyin.";
            return;
        }

        // The call leaves the strip before navigation, only after the server has returned a draft.
        Remove(call);
        await _navigator().ToOrderAsync(new OrderContext
        {
            Type = OrderType.Delivery,
            CustomerId = draft.CustomerId,
            CustomerAddressId = draft.CustomerAddressId,
            CustomerName = draft.CustomerName,
            DeliveryAddress = draft.DeliveryAddress,
            ChannelName = Strings.Delivery_Phone,
        });
    }

    // --- Kaçan-Arama Listesi ---

    [RelayCommand]
    private async Task ToggleMissedAsync()
    {
        // Closing only hides the list; opening loads the full list before showing it.
        if (IsMissedOpen) { IsMissedOpen = false; return; }
        await RefreshMissedAsync(loadList: true);
        IsMissedOpen = true;
    }

    public async Task RefreshMissedAsync(bool loadList = false)
    {
        // With no session or permission the count is zeroed and no request is made.
        if (!IsAvailable) { MissedCount = 0; return; }
        try
        {
            // A count-only refresh asks for missed calls only; loading the list asks for
            // everything and filters here.
            var list = await _api.GetIncomingCallsAsync(missedOnly: !loadList);
            MissedCount = list.MissedCount;
            // The list is rebuilt only when asked to or while it is open.
            if (!loadList && !IsMissedOpen) return;
            MissedItems.Clear();
            var now = _time.GetUtcNow();
            // Example: a missed call received 25 hours ago is left out, and one received 23 hours
            // ago is kept.
            var since = now.AddHours(-24); // 24 saat penceresi yerelde uygulanır
            foreach (var c in list.Items.Where(c => c.ReceivedAt >= since
                                                    && c.Status is IncomingCallStatus.Missed))
            {
                MissedItems.Add(new CallItem(c));
            }
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            // Çubuk ağ olmadan da çalışmaya devam eder; sayı son bilinen değerde kalır.
        }
    }

    [RelayCommand]
    private async Task MissedOpenOrderAsync(CallItem? call)
    {
        // The list closes before any further step.
        if (call is null) return;
        IsMissedOpen = false;
        // An unregistered caller's form needs a name first, so the call is put in the strip and
        // the card is shown instead of opening an order.
        if (!call.IsRegistered)
        {
            // Kayıtsız — form bölünür; kullanıcı ad/adres doldurup "Siparişi Aç" der
            Calls.Add(call);
            Selected = call;
            Show();
            return;
        }
        // The count is refreshed after the order attempt, whether or not it succeeded.
        await OpenOrderForAsync(call, false);
        await RefreshMissedAsync();
    }

    [RelayCommand]
    private async Task CalledBackAsync(CallItem? call)
    {
        if (call is null) return;
        try
        {
            await _api.MarkIncomingCallCalledBackAsync(call.Id);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            // On failure a message is shown and the list is not reloaded.
            await _dialogs().ShowMessageAsync("Arayan numara",
                "Arandı olarak işaretlenemedi. Bağlantıyı kontrol edip yeniden deneyin.",
                false);
            return;
        }
        // Reloads the full list so the marked call's new state is shown.
        await RefreshMissedAsync(loadList: true);
    }

    [RelayCommand]
    private async Task AllCalledBackAsync()
    {
        var failed = 0;
        // The list is copied first because refreshes started by network events can clear
        // MissedItems during the awaits below.
        foreach (var call in MissedItems.Where(c => c.Status == IncomingCallStatus.Missed).ToList())
        {
            try
            {
                await _api.MarkIncomingCallCalledBackAsync(call.Id);
            }
            catch (Exception ex) when (ex is ApiException or HttpRequestException)
            {
                // A failure is counted and the loop goes on with the remaining calls.
                failed++;
            }
        }
        // The list is reloaded once after all attempts, then failures are reported as a single
        // count.
        await RefreshMissedAsync(loadList: true);
        if (failed > 0)
        {
            await _dialogs().ShowMessageAsync("Arayan numara",
                $"{failed} arama işaretlenemedi. Bağlantıyı kontrol edip yeniden deneyin.",
                false);
        }
    }

    /// <summary>Çıkış/giriş: tüm pencereyi sil; eski oturumun seçimi yeni kullanıcıya sızmaz.</summary>
    public void OnSessionChanged()
    {
        // Availability depends on the session, so it is raised before being checked.
        OnPropertyChanged(nameof(IsAvailable));
        if (!IsAvailable)
        {
            // Everything is cleared so no call or selection from the previous session is left
            // behind.
            Calls.Clear();
            MissedItems.Clear();
            Selected = null;
            IsCardOpen = false;
            IsMissedOpen = false;
            MissedCount = 0;
        }
        else
        {
            // A new authorised session starts by fetching its missed count.
            _ = RefreshMissedAsync();
        }
    }
}
