/*
 * Drives the login page for the registered device. Navigation or a retry loads the device's login
 * users through LoginLoading.WithStartupRetryAsync; a non-empty list shows account cards, while an
 * empty list or a failed load switches to PIN-only entry (QuickPinLogin). Each change to
 * selection, loading or quick mode goes through RefreshPinState, which enables the pin pad and
 * refreshes its header. A submitted PIN is sent together with the device credentials; the response
 * may start a forced PIN change before the session flow completes the login, and failures become
 * error, lock or license messages.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Licensing;
using Galvotec.Pos.Desktop.ViewModels.Dialogs;

#pragma warning disable MVVMTK0034
namespace Galvotec.Pos.Desktop.ViewModels;

public sealed partial class LoginViewModel : PageViewModel, ITextInputTarget
{
    private readonly IDeviceCredentialStore _device;
    private readonly ISessionFlow _flow;
    private readonly ISettingsStore _settings;
    /// <summary>
    /// Both are optional. When null, license errors are not reported anywhere and no integrity
    /// warning is shown.
    /// </summary>
    private readonly ILicenseState? _license;
    private readonly DesktopIntegrity? _integrity;

    [ObservableProperty]
    private string? _lockWarning;

    [ObservableProperty]
    private string? _integrityWarning;

    [ObservableProperty]
    private bool _quickPinLogin;

    /// <summary>
    /// Set only when a load attempt ends without being cancelled, whether it succeeded or failed.
    /// CanEnterPin needs it, so the pad stays disabled until then.
    /// </summary>
    private bool _usersLoaded;

    [ObservableProperty]
    private LoginUserDto? _selectedUser;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private string? _infoMessage;

    [ObservableProperty]
    private string? _restaurantName;

    [ObservableProperty]
    private string? _licenseWarning;

    [ObservableProperty]
    private bool _canChangeServer;

    public string ForgotPinText => "PIN'imi unuttum";

    /// <summary>
    /// When set, this replaces Ctx.Dialogs for showing the recovery dialog.
    /// </summary>
    internal Func<PinRecoveryDialogViewModel, Task<PinRecoveryCompletedDto?>>? ShowRecovery { get; set; }

    [RelayCommand]
    private async Task ForgotPinAsync()
    {
        var device = _device.Current;
        if (device is null) return;
        Pin.Clear();
        var dialog = new PinRecoveryDialogViewModel(Ctx.Api, device, Ctx.Dialogs);
        // The dialog's load starts before the dialog is shown and is only awaited after the dialog
        // closes, so loading and display run at the same time.
        var load = dialog.LoadAsync();
        var result = ShowRecovery is { } show
            ? await show(dialog)
            : await Ctx.Dialogs.ShowCustomAsync<PinRecoveryCompletedDto?>(dialog);
        await load;
        if (result is null) return;
        Error = null;
        LockWarning = null;
        InfoMessage = string.Format("{0} için yeni PIN kaydedildi. Giriş ekranında yeni PIN'inizle girebilirsiniz.", result.UserName);
        await LoadUsersAsync();
        // Matches by name after the reload. If no user has that name, SelectedUser becomes null.
        SelectedUser = Users.FirstOrDefault(u => u.Name == result.UserName);
        InfoMessage = string.Format("{0} için yeni PIN kaydedildi. Giriş ekranında yeni PIN'inizle girebilirsiniz.", result.UserName);
    }

    public ObservableCollection<LoginUserDto> Users { get; } = new();

    /// <summary>
    /// Stays disabled until RefreshPinState finds that CanEnterPin is true.
    /// </summary>
    public PinPadModel Pin { get; } = new(8) { IsEnabled = false };

    public TimeSpan SlowAfter { get; set; } = LoginLoading.SlowAfter;

    /// <summary>
    /// Pause between retries while the server answers "server_starting".
    /// </summary>
    public TimeSpan StartingRetryDelay { get; set; } = TimeSpan.FromSeconds(2);

    [ObservableProperty]
    private string _loadingText = LoginLoading.LoadingUsers;

    public LoginViewModel(PageContext ctx, IDeviceCredentialStore device, ISessionFlow flow, ISettingsStore settings, ILicenseState? license = null, DesktopIntegrity? integrity = null) : base(ctx)
    {
        _device = device;
        _flow = flow;
        _settings = settings;
        _license = license;
        _integrity = integrity;
        // Submitting the pad runs the same command as a manual login.
        Pin.Submitted += (_, _) => LoginCommand.ExecuteAsync(null);
        if (_integrity is not null)
        {
            IntegrityWarning = _integrity.Warning;
            // Reads the warning again whenever the integrity check reports that it has completed.
            _integrity.Completed += (_, _) => IntegrityWarning = _integrity.Warning;
        }
    }

    public override string Title => Strings.Login_Title;

    /// <summary>
    /// Example: users loaded, loading finished and no user picked gives true only in quick mode.
    /// With a list of accounts, a user must be chosen first.
    /// </summary>
    public bool CanEnterPin => _usersLoaded && !IsLoadingUsers && (SelectedUser is not null || QuickPinLogin);

    /// <summary>
    /// Order of precedence: the selected user's display name, then the current loading text, then
    /// the PIN-only prompt in quick mode, and otherwise the prompt to select a user.
    /// </summary>
    public string PinHeader => SelectedUser is { } u
        ? LoginNames.DisplayName(u.Name, u.RoleName)
        : IsLoadingUsers ? LoadingText
        : _usersLoaded ? QuickPinLogin ? Strings.Login_PinOnly : Strings.Login_PinSelectFirst
        : Strings.Login_PinSelectFirst;

    private void RefreshPinState()
    {
        Pin.IsEnabled = CanEnterPin;
        OnPropertyChanged(nameof(CanEnterPin));
        OnPropertyChanged(nameof(PinHeader));
    }

    partial void OnQuickPinLoginChanged(bool value) => RefreshPinState();

    /// <summary>
    /// Any change of user drops the digits typed for the previous user and clears that user's
    /// messages.
    /// </summary>
    partial void OnSelectedUserChanged(LoginUserDto? value)
    {
        Pin.Clear();
        Error = null;
        LockWarning = null;
        RefreshPinState();
    }

    partial void OnIsLoadingUsersChanged(bool value) => RefreshPinState();

    partial void OnLoadingTextChanged(string value) => OnPropertyChanged(nameof(PinHeader));

    public string? DeviceName => _device.Current?.DeviceName;

    public override async Task OnNavigatedToAsync()
    {
        Pin.Clear();
        Error = null;
        await LoadUsersAsync();
    }

    /// <summary>Listeyi yükleyemese de girişe devam edebilsin: hesap kartları
    /// yerine PIN sayfası açılır.</summary>
    [RelayCommand]
    private async Task LoadUsersAsync()
    {
        // Used in the finally block so the loading indicator stays up for at least 0.8 seconds.
        var started = DateTimeOffset.Now;
        var device = _device.Current;
        _usersLoaded = false;
        QuickPinLogin = false;
        IsLoadingUsers = true;
        LoadingText = LoginLoading.LoadingUsers;
        Error = null;

        // Linked to PageToken so that leaving the page also cancels the load. Cancelling _attempt
        // stops any earlier load that is still running.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(PageToken);
        _attempt?.Cancel();
        _attempt = cts;
        var slowWatch = ShowSlowWarningAfterAsync(cts.Token);
        try
        {
            var users = await LoginLoading.WithStartupRetryAsync(
                ct => Ctx.Api.GetLoginUsersAsync(device!, ct),
                t => LoadingText = t,
                StartingRetryDelay,
                cts.Token);
            _usersLoaded = true;
            // An empty list is treated like a load failure: the page moves to PIN-only entry.
            if (users.Count > 0)
            {
                Users.Clear();
                foreach (var user in users) Users.Add(user);
                QuickPinLogin = false;
            }
            else
            {
                Users.Clear();
                QuickPinLogin = true;
            }
        }
        catch (OperationCanceledException)
        {
            // The finally block still runs, but _usersLoaded stays false, so the pad stays
            // disabled until another load finishes.
            return;
        }
        catch
        {
            // A load error is not shown. The user can still log in by PIN alone.
            QuickPinLogin = true;
            _usersLoaded = true;
        }
        finally
        {
            _attempt = null;
            // Stops the slow-warning timer. Its cancellation is swallowed when it is awaited on
            // the next line.
            cts.Cancel();
            try { await slowWatch; } catch { }
            // Example: a load that took 0.3 s waits another 0.5 s; one that took 1.2 s gives a
            // negative value and does not wait.
            var remaining = TimeSpan.FromSeconds(0.8) - (DateTimeOffset.Now - started);
            if (remaining > TimeSpan.Zero) await Task.Delay(remaining);
            IsLoadingUsers = false;
            RefreshPinState();
        }
    }

    private CancellationTokenSource? _attempt;

    [RelayCommand]
    private async Task RetryLoadAsync()
    {
        // Cancels the running load and waits for it to unwind before starting a new one, so two
        // loads never write to Users at the same time.
        _attempt?.Cancel();
        var running = LoadUsersCommand.ExecutionTask;
        if (running is not null)
        {
            try { await running; } catch { }
        }
        await LoadUsersCommand.ExecuteAsync(null);
    }

    [ObservableProperty]
    private bool _isLoadingUsers;

    /// <summary>Yükleme bu süreden uzun sürerse göstergenin üstünde çıkan uyarı.</summary>
    [ObservableProperty]
    private string? _slowWarning;

    private async Task ShowSlowWarningAfterAsync(CancellationToken ct)
    {
        try { await Task.Delay(SlowAfter, ct); } catch (OperationCanceledException) { return; }
        // Set only if loading is still in progress once the delay has passed.
        if (IsLoadingUsers) SlowWarning = LoginLoading.SlowText;
    }

    [RelayCommand]
    private void SelectUser(LoginUserDto user)
    {
        // Tapping the selected user again deselects it.
        SelectedUser = SelectedUser == user ? null : user;
        Pin.Clear();
        Error = null;
        LockWarning = null;
    }

    public static string? LockWarningText(PinAttemptInfo? info)
    {
        // Checks run in order: a lockout with no attempts left, then a retry wait, then the
        // remaining count. Example: RemainingAttempts 1 gives the last-attempt text; 3 gives
        // "kalan deneme: 3".
        if (info is null || info.IsEmpty) return null;
        if (info is { LockedUntil: { } until, RemainingAttempts: null or 0 })
            return $"Çok fazla hatalı deneme: {until.ToLocalTime():HH:mm} saatine kadar kilitli.";
        if (info.RetryAfterSeconds is { } wait && wait > 0)
            return $"Çok fazla hatalı deneme: {wait} sn sonra yeniden deneyin.";
        if (info.RemainingAttempts is { } left)
            return left == 1
                ? "Son deneme hakkı: bir hata daha kilitler."
                : $"Kilitlenmeden önce kalan deneme: {left}.";
        return null;
    }

    [RelayCommand]
    private async Task LoginAsync()
    {
        var device = _device.Current;
        if (device is null || !CanEnterPin) return;
        // PINs shorter than four digits are rejected before any request is sent.
        if (Pin.Value.Length < 4) { Error = Strings.Pin_TooShort; return; }

        Error = null;
        InfoMessage = null;
        LockWarning = null;
        IsBusy = true;
        var pin = Pin.Value;
        // The pad is emptied before the request, so the PIN never stays visible whatever the
        // outcome.
        Pin.Clear();
        try
        {
            var response = await Ctx.Api.PinLoginWithAttemptsAsync(new PinLoginRequest
            {
                DeviceId = device.DeviceId,
                DeviceSecret = device.DeviceSecret,
                Pin = pin,
                UserId = SelectedUser?.Id,
            }, PageToken);

            if (response.MustChangePin)
            {
                // Önce oturumu kur (yönlendirici ana ekrana çekmesin diye), sonra zorunlu PIN
                Ctx.Session.SignIn(response);
                var changed = await Ctx.Dialogs.ChangePinAsync(forced: true);
                // Cancelling the forced change undoes the sign-in made just before it.
                if (changed is null)
                {
                    Ctx.Session.SignOut();
                    return;
                }
                response = changed; // geçici PIN artık geçersiz, dönen oturumu kullan
            }
            await _flow.CompleteLoginAsync(response, navigate: true);
        }
        catch (ApiException ex) when (ex.Code is "license_subscription_expired" or "license_locked" or "license_trial_expired")
        {
            // Passes the license code and detail to the license state, and also shows the
            // translated error.
            _license?.ObserveError(ex.Code, ex.Detail);
            Error = ErrorTranslator.Translate(ex);
        }
        catch (ApiException ex) when (ex.IsDeviceInvalid)
        {
            // The stored device credentials are no longer accepted, so they are cleared and the
            // page moves to device registration.
            await _device.ClearAsync();
            await Ctx.Navigator.ToDeviceRegisterAsync();
        }
        catch (OperationCanceledException) when (PageToken.IsCancellationRequested) { }
        catch (Exception ex)
        {
            Error = ErrorTranslator.Translate(ex);
            LockWarning = LockWarningText(PinAttemptInfo.From(ex));
            // The server wants a user chosen, so quick mode is switched off and the account list
            // comes back.
            if (ex is ApiException api && api.Code == "user_selection_required")
                QuickPinLogin = false;
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private Task ChangeServerAsync() => Ctx.Navigator.ToStartupCheckAsync();

    public bool HandleText(string text) => Pin.HandleText(text);

    public override bool HandleShortcut(Key key, ModifierKeys modifiers)
    {
        // Escape with an empty pad returns to the user list. Otherwise the key goes to the pin
        // pad.
        if (key == Key.Escape && !Pin.HasValue && SelectedUser is not null)
        {
            SelectedUser = null;
            return true;
        }
        return Pin.HandleKey(key);
    }
}
