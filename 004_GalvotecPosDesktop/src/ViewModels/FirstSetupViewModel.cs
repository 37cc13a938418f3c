using System.Text.RegularExpressions;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Connections;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Licensing;
using Galvotec.Pos.Desktop.Services.Setup;
using Galvotec.Pos.Desktop.ViewModels.Admin;

namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>
/// First-run "Lokmo'yu kuralım" flow. Step 0 collects business identity, the first admin PIN and the
/// opinionated advanced defaults; while the client provisions the setup, enrols this device and signs
/// the admin in, a progress text is shown. Step 1 is a short ready page that links straight into
/// guided next actions.
/// </summary>
public sealed partial class FirstSetupViewModel : PageViewModel, ITextInputTarget
{
    /// <summary>Step indexes of the setup flow.</summary>
    public const int StepBusiness = 0, StepReady = 1;

    /// <summary>Default label for the first admin account.</summary>
    public const string DefaultAdminName = "Yönetici";

    /// <summary>Branch name used when the field is left empty.</summary>
    public const string DefaultBranchName = "Merkez";

    private readonly IDeviceCredentialStore _device;
    private readonly ISessionFlow _flow;
    private readonly ISettingsStore _settings;
    private readonly IRecoveryCodeStore _recovery;
    private readonly IDocumentPrinter? _printer;
    private readonly IShellLauncher? _launcher;
    private readonly ILicenseNavigator? _licenseNav;
    private string? _generatedCode;
    private bool _setupAttempted, _setupDone;

    /// <summary>The ordered step headings; <see cref="Step"/> indexes into it. Public for the view.</summary>
    public IReadOnlyList<string> StepTitles { get; } = new[] { "İşletmeniz", "Hazır" };

    /// <summary>True when setup runs as part of a free trial; the fiscal texts switch to trial wording.</summary>
    [ObservableProperty]
    private bool _isTrialSetup;

    /// <summary>Trial-specific notice rendered on the wizard so the clock-starting point reads plain-language. Null for non-trial setups.</summary>
    public string? TrialNotice => IsTrialSetup
        ? "14 günlük ücretsiz deneme başladı. Deneme sürümünde adisyonlar yazarkasaya gitmez; kapanışta \"LOKMO DENEME SÜRÜMÜ — MALİ BELGE YERİNE GEÇMEZ\" yazılı bilgi fişi basılır."
        : null;

    /// <summary>
    /// Prefills the business name and the owner's full name collected by the trial route; names the user
    /// already typed are kept.
    /// </summary>
    public void PrefillFromTrial(string businessName, bool trial, string? fullName = null)
    {
        // A trial prefill never overwrites a name the user already typed.
        if (!string.IsNullOrWhiteSpace(businessName) && string.IsNullOrWhiteSpace(RestaurantName)) RestaurantName = businessName.Trim();
        if (!string.IsNullOrWhiteSpace(fullName))
        {
            // The default "Yönetici" label counts as untouched and may be replaced by the trial
            // owner's name.
            if (string.IsNullOrWhiteSpace(AdminName) || AdminName == DefaultAdminName)
                AdminName = fullName.Trim();
        }

        IsTrialSetup = trial;
    }

    partial void OnIsTrialSetupChanged(bool value)
    {
        // These properties are computed from IsTrialSetup and have no notifications of their own,
        // so they are raised here.
        OnPropertyChanged(nameof(TrialNotice));
        OnPropertyChanged(nameof(FiscalBody));
        OnPropertyChanged(nameof(ShowFiscalChoice));
        OnPropertyChanged(nameof(ShowFiscalNotYet));
    }

    // Step 0 inputs.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsFirst), nameof(IsLast), nameof(IsReady), nameof(StepText), nameof(Chips))]
    private int _step;
    [ObservableProperty] private string _restaurantName = string.Empty;
    [ObservableProperty] private string _adminName = DefaultAdminName;

    /// <summary>The PIN being typed/confirmed right now, routed from the wizard's on-screen pad.</summary>
    public PinPadModel Pin { get; } = new(maxLength: 4);

    /// <summary>The confirmation pad; focus moves here once the main PIN is full.</summary>
    public PinPadModel PinRepeat { get; } = new(maxLength: 4);

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ActivePad))]
    private int _pinField;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AdvancedToggleText))]
    private bool _showAdvanced;

    /// <summary>The pad that currently receives input.</summary>
    public PinPadModel ActivePad => PinField == 0 ? Pin : PinRepeat;

    // Advanced defaults, pre-filled with the opinionated values the product already ships with.
    [ObservableProperty] private string _branchName = DefaultBranchName;
    [ObservableProperty] private string _currencyCode = "TRY";
    /// <summary>Tax rates sent with the setup; <see cref="DefaultTaxRate"/> picks the default among them.</summary>
    public IReadOnlyList<decimal> TaxRateChoices { get; } = new[] { 1m, 10m, 20m };
    [ObservableProperty] private decimal _defaultTaxRate = 10m;
    [ObservableProperty] private bool _serviceChargeEnabled;
    [ObservableProperty] private string _serviceChargePercent = "10";
    [ObservableProperty] private int _businessDayStartHour = 5;
    [ObservableProperty] private string _registerName = "Kasa 1";
    [ObservableProperty] private string _receiptFooter = "Afiyet olsun!";

    // Device and backup inputs.
    [ObservableProperty] private string _deviceName = "Kasa 1";
    [ObservableProperty] private string _ownPassphrase = string.Empty;
    [ObservableProperty] private string _ownPassphraseRepeat = string.Empty;

    [ObservableProperty] private string? _error;
    [ObservableProperty] private SetupProblem? _problem;
    [ObservableProperty] private bool _canFinish;
    /// <summary>What the client is doing right now, for the "we're setting this up" screen.</summary>
    [ObservableProperty] private string? _progress;

    // Ready page.
    [ObservableProperty] private IReadOnlyList<string> _readyLines = Array.Empty<string>();
    [ObservableProperty] private RecoveryCodePanel? _recoveryPanel;
    [ObservableProperty] private RecoveryEmailPanel? _recoveryEmail;
    [ObservableProperty] private bool _usedOwnPassphrase;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowFiscalChoice), nameof(ShowFiscalNotYet))]
    private bool _fiscalNotYetOpen;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanUseNoDevice))]
    private bool _fiscalAcknowledge;
    /// <summary>Non-null once the user finished the fiscal choice; it replaces the device-or-no-device choice on the page.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowFiscalChoice), nameof(ShowFiscalNotYet), nameof(FiscalBody))]
    private string? _fiscalDoneText;

    partial void OnStepChanged(int value) => Validate();
    partial void OnRestaurantNameChanged(string value) => Validate();
    partial void OnAdminNameChanged(string value) => Validate();
    partial void OnBranchNameChanged(string value) => Validate();
    partial void OnCurrencyCodeChanged(string value) => Validate();
    partial void OnServiceChargeEnabledChanged(bool value) => Validate();
    partial void OnServiceChargePercentChanged(string value) => Validate();
    partial void OnBusinessDayStartHourChanged(int value) => Validate();
    partial void OnRegisterNameChanged(string value) => Validate();
    partial void OnDeviceNameChanged(string value) => Validate();
    partial void OnOwnPassphraseChanged(string value) => Validate();
    partial void OnOwnPassphraseRepeatChanged(string value) => Validate();

    public FirstSetupViewModel(PageContext ctx, IDeviceCredentialStore device, ISessionFlow flow, ISettingsStore settings, IRecoveryCodeStore? recovery = null, IDocumentPrinter? printer = null, IShellLauncher? launcher = null, ILicenseNavigator? licenseNav = null)
        : base(ctx)
    {
        _device = device;
        _flow = flow;
        _settings = settings;
        // Without a store, the recovery code lives only in memory for this page's lifetime.
        _recovery = recovery ?? new InMemoryRecoveryCodeStore();
        _printer = printer;
        _launcher = launcher;
        _licenseNav = licenseNav;
        Pin.PropertyChanged += (_, _) =>
        {
            // When the main PIN reaches its maximum of 4 digits, focus moves to the confirmation
            // pad. Later edits to a full PIN do not pull focus back.
            if (PinField == 0 && Pin.Value.Length == Pin.MaxLength) PinField = 1;
            Validate();
        };
        PinRepeat.PropertyChanged += (_, _) => Validate();
        Validate();
    }

    public override string Title => "Lokmo'yu kuralım";

    public bool IsFirst => Step == StepBusiness;
    public bool IsLast => Step == StepTitles.Count - 1;
    public bool IsReady => Step == StepReady;
    /// <summary>
    /// For example, Step 0 with two titles formats as step 1 of 2, "İşletmeniz".
    /// </summary>
    public string StepText => string.Format(Strings.FirstSetup_StepOf, Step + 1, StepTitles.Count, StepTitles[Step]);
    public string AdvancedToggleText => ShowAdvanced ? "Önerilen ayarlarla devam et" : "Ayarları şimdi değiştir";
    /// <summary>
    /// Each chip marks the current step and every earlier step as done. With Step 1, chip "1 ·
    /// İşletmeniz" is done and "2 · Hazır" is current.
    /// </summary>
    public IReadOnlyList<SetupStepChip> Chips => StepTitles.Select((t, i) => new SetupStepChip($"{i + 1} · {t}", i == Step, i < Step)).ToList();

    /// <summary>True while the store points at a loopback/this-machine server, i.e. backups already live
    /// on this machine.</summary>
    public bool IsLocalServer => Uri.TryCreate(_settings.Current.ServerUrl, UriKind.Absolute, out var url)
        && (url.IsLoopback || url.Host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
            || url.Host.Equals(DemoHost, StringComparison.OrdinalIgnoreCase));

    /// <summary>Host name of the demo server, treated as local.</summary>
    private const string DemoHost = "demo.local";

    /// <summary>The validation message for the current step, or null once it is valid.</summary>
    internal string? StepError()
    {
        if (Step != StepBusiness) return null;
        if (string.IsNullOrWhiteSpace(RestaurantName)) return Strings.FirstSetup_NameRequired;
        if (string.IsNullOrWhiteSpace(AdminName)) return Strings.FirstSetup_AdminRequired;
        if (Pin.Value.Length < Pin.MaxLength) return Strings.Pin_TooShort;
        if (PinIsWeak(Pin.Value)) return Strings.FirstSetup_PinWeak;
        if (PinRepeat.Value != Pin.Value) return Strings.FirstSetup_PinMismatch;
        return AdvancedError();
    }

    internal string? AdvancedError()
    {
        // The currency must be exactly three ASCII letters after trimming. "try" passes here and
        // is upper-cased to "TRY" in BuildRequest.
        if (!Regex.IsMatch(CurrencyCode?.Trim() ?? string.Empty, "^[A-Za-z]{3}$")) return Strings.FirstSetup_CurrencyInvalid;
        // The percent is checked only while service charge is on. It must parse and lie within
        // 0–100 inclusive, so "12,5" passes only if Money.TryParse accepts it.
        if (ServiceChargeEnabled && (!Money.TryParse(ServiceChargePercent, out var percent) || percent < 0m || percent > 100m)) return Strings.FirstSetup_ServiceInvalid;
        if (string.IsNullOrWhiteSpace(RegisterName) || string.IsNullOrWhiteSpace(DeviceName)) return Strings.FirstSetup_RegisterRequired;
        // An empty passphrase means the generated recovery code is used. A typed one must have at
        // least 12 characters and match its repeat exactly, case included.
        if (OwnPassphrase.Length > 0 && OwnPassphrase.Length < 12) return Strings.FirstSetup_PassphraseShort;
        if (OwnPassphrase.Length > 0 && !string.Equals(OwnPassphrase, OwnPassphraseRepeat, StringComparison.Ordinal)) return Strings.FirstSetup_PassphraseMismatch;
        return null;
    }

    /// <summary>
    /// Rejects PINs an attacker would try first: one repeated digit, or a run of ascending or
    /// descending digits.
    /// </summary>
    public static bool PinIsWeak(string pin) =>
        pin.Length >= 4 && (pin.Distinct().Count() == 1
            || "0123456789012".Contains(pin, StringComparison.Ordinal)
            || "9876543210987".Contains(pin, StringComparison.Ordinal));

    private void Validate()
    {
        var error = StepError();
        // Finishing is blocked while busy even if every input is valid. This prevents a second
        // setup run while one is in flight.
        CanFinish = error is null && !IsBusy;
        // A typing error is held back while the PIN is still empty and the advanced settings are
        // valid, so a fresh page does not open on a red message. CanFinish still follows the real
        // error.
        Error = Step == StepBusiness && Pin.Value.Length == 0 && AdvancedError() is null ? null : error;
    }

    /// <summary>Builds the exact DTO the setup endpoint expects from the page state.</summary>
    internal SetupRequest BuildRequest(string backupPassphrase)
    {
        // An unparsable percent becomes 0. It is sent only when service charge is on, and
        // validation has already rejected that case.
        var parsedPercent = Money.TryParse(ServiceChargePercent, out var percent) ? percent : 0m;
        return new SetupRequest
        {
            RestaurantName = RestaurantName.Trim(),
            AdminName = AdminName.Trim(),
            AdminPin = Pin.Value,
            BranchName = string.IsNullOrWhiteSpace(BranchName) ? DefaultBranchName : BranchName.Trim(),
            CurrencyCode = CurrencyCode.Trim().ToUpperInvariant(),
            TaxRatePercents = [.. TaxRateChoices],
            DefaultTaxRatePercent = DefaultTaxRate,
            ServiceChargePercent = ServiceChargeEnabled ? Math.Clamp(parsedPercent, 0m, 100m) : null,
            BusinessDayStartHour = Math.Clamp(BusinessDayStartHour, 0, 23),
            RegisterName = RegisterName.Trim(),
            ReceiptFooter = string.IsNullOrWhiteSpace(ReceiptFooter) ? null : ReceiptFooter.Trim(),
            BackupPassphrase = backupPassphrase,
        };
    }

    [RelayCommand]
    private void ToggleAdvanced() => ShowAdvanced = !ShowAdvanced;

    [RelayCommand]
    private void SelectPinField(string field) => PinField = field == "1" ? 1 : 0;

    [RelayCommand]
    private Task BackAsync() =>
        Step == StepReady ? Task.CompletedTask
            : _licenseNav is null ? Ctx.Navigator.ToSetupAsync()
            : _licenseNav.ToSetupChoiceAsync();

    [RelayCommand]
    private async Task FinishAsync()
    {
        // This only acts on the business step and never while a run is in progress. Enter on the
        // ready page and double clicks both land here.
        if (IsBusy || Step != StepBusiness) return;
        Validate();
        // If the failure lies in the advanced settings, that panel is opened so the field the
        // message refers to is visible.
        if (StepError() is { } invalid) { Error = invalid; if (AdvancedError() is not null) ShowAdvanced = true; return; }
        Problem = null;
        var own = OwnPassphrase.Length > 0;
        // The generated recovery code is cached in the field, so a retry after a failure reuses
        // the same code that was already stored and may already have reached the server. A
        // user-chosen passphrase is read fresh each time instead.
        var passphrase = own ? OwnPassphrase : _generatedCode ??= RecoveryCode.Generate();
        var pin = Pin.Value;
        IsBusy = true; CanFinish = false; BusyText = "Lokmo kuruluyor…";
        try
        {
            // Once the server has accepted setup, a retry skips straight to device enrolment.
            // Re-sending setup to an already sealed server would only fail.
            if (!_setupDone)
            {
                // The recovery code is stored before the server sees it. That way the passphrase
                // the backups are encrypted with is already kept locally if setup goes through but
                // a later step fails.
                await _recovery.StoreAsync(passphrase, own, PageToken);
                Progress = "İşletme bilgileri kaydediliyor…";
                // A timed-out earlier attempt can still have sealed the setup on the server:
                // setup_already_done on a retry means a previous attempt of THIS run already sealed it.
                var retried = _setupAttempted;
                // This flag is set before the call, so a timeout or failure still counts as an
                // attempt. Only then is setup_already_done on the next try accepted as success.
                _setupAttempted = true;
                try { await Ctx.Api.SetupAsync(BuildRequest(passphrase), PageToken); }
                catch (ApiException reacured) when (reacured.Code == "setup_already_done" && retried) { /* our earlier attempt actually succeeded */ }
                // This is set only after SetupAsync returned or the already-done case was
                // accepted. Any other exception leaves it false, so the next attempt repeats
                // setup.
                _setupDone = true;
                UsedOwnPassphrase = own;
                // The typed passphrase is cleared only after setup is sealed. The server copy is
                // now the one that matters, and clearing triggers Validate, which still passes
                // because an empty passphrase is allowed.
                OwnPassphrase = OwnPassphraseRepeat = string.Empty;
            }
            Progress = "Bu bilgisayar kasa olarak tanıtılıyor…";
            // One PIN at setup: enrol the device with it (no manager PIN round trip needed on a brand-new register).
            var reg = await Ctx.Api.RegisterDeviceAsync(new RegisterDeviceRequest { DeviceName = DeviceName.Trim(), Kind = Galvotec.Pos.Contracts.DeviceKind.Desktop, ManagerPin = pin }, PageToken);
            var credentials = new DeviceCredentials(reg.DeviceId, reg.DeviceSecret, reg.DeviceName);
            await _device.SaveAsync(credentials, PageToken);
            // Sign the admin in — the setup PIN is the login PIN for the admin user.
            var users = await Ctx.Api.GetLoginUsersAsync(credentials, PageToken);
            // Users are matched by the trimmed admin name, ignoring case. If no name matches, the
            // first listed user is tried; if the list is empty, UserId is null and the PIN alone
            // is sent.
            var admin = users.FirstOrDefault(u => string.Equals(u.Name, AdminName.Trim(), StringComparison.OrdinalIgnoreCase)) ?? users.FirstOrDefault();
            var login = await Ctx.Api.PinLoginAsync(new PinLoginRequest { DeviceId = reg.DeviceId, DeviceSecret = reg.DeviceSecret, Pin = pin, UserId = admin?.Id }, PageToken);
            // No business day is opened at sign-in. The ready page comes first.
            await _flow.CompleteLoginAsync(login, navigate: false);
        }
        catch (OperationCanceledException) when (PageToken.IsCancellationRequested) { return; }
        catch (Exception error) { Problem = SetupTexts.Describe(error); return; }
        finally { IsBusy = false; BusyText = null; Progress = null; Validate(); }
        // This is reached only on success, because both catch blocks return before it.
        ShowReady();
    }

    private void ShowReady()
    {
        var branch = string.IsNullOrWhiteSpace(BranchName) ? DefaultBranchName : BranchName.Trim();
        ReadyLines = new[] { SetupTexts.ReadyBusinessLine(RestaurantName.Trim(), branch), SetupTexts.ReadyAdminLine(AdminName.Trim()), UsedOwnPassphrase ? "Yedekler her gece otomatik alınır ve belirlediğiniz parolayla şifrelenir." : "Yedekler her gece otomatik alınır. Kurtarma kodunuzu aşağıdan kaydedin ya da yazdırın." };
        // The code panel is shown only for a generated code. A user-chosen passphrase is never
        // redisplayed.
        RecoveryPanel = UsedOwnPassphrase || !_recovery.HasCode ? null : new RecoveryCodePanel(_recovery, Ctx.Dialogs, _printer, () => RestaurantName, revealed: true);
        // The `Code!` access is only reached through a panel built when HasCode is true.
        RecoveryEmail = _recovery.HasCode ? new RecoveryEmailPanel(Ctx, () => _recovery.Code!) : null;
        Problem = null; Error = null; Step = StepReady;
    }

    [RelayCommand]
    private Task RetryAsync() => FinishAsync();

    [RelayCommand]
    private void OpenSupport() => _launcher?.Open("https://wa.me/905550000000");

    [RelayCommand]
    private Task OpenLokmoAsync() => Ctx.Navigator.ToFloorAsync();

    /// <summary>
    /// The "Yazarkasa" choice is a real fiscal device, not a toggle, so it opens Yönetim →
    /// Bağlantılar at its Yazarkasa tab, where the owner binds the device.
    /// </summary>
    [RelayCommand]
    private Task ConnectFiscalAsync() => OpenAdminAsync<ConnectionsAdminSection>(section => section.SelectedTab = "fiscal");

    [RelayCommand]
    private void FiscalNotYet()
    {
        FiscalNotYetOpen = true;
    }

    [RelayCommand]
    private void FiscalBack()
    {
        FiscalNotYetOpen = false;
        FiscalAcknowledge = false;
    }

    [RelayCommand]
    private async Task UseNoDeviceAsync()
    {
        // The no-device mode is saved only after the legal warning was acknowledged. The command
        // guards itself as well as the CanUseNoDevice binding.
        if (!FiscalAcknowledge) return;
        var request = new UpdateFiscalSettingsRequest { Mode = FiscalMode.NoDevice, AcknowledgeNoDeviceWarning = true };
        var saved = false;
        await RunAsync(async ct =>
        {
            var result = await Ctx.Approvals.RunAsync(
                Permission.ManageSettings,
                "Yazarkasa ayarını değiştirme",
                pin => Ctx.Api.SaveFiscalSettingsAsync(request, pin, ct));
            // The save needs a settings-edit approval. If it is declined or cancelled, the choice
            // stays open and nothing is marked done.
            saved = result.Completed;
        });
        if (!saved) return;
        FiscalNotYetOpen = false;
        FiscalAcknowledge = false;
        // Setting this text hides both fiscal choice panels and replaces the fiscal body for
        // non-trial setups.
        FiscalDoneText = "Yazarkasasız mod açıldı: adisyonlar bilgi fişiyle kapanır, mali fiş kesilmez. Yazarkasanızı Yönetim → Bağlantılar → Yazarkasa'dan istediğiniz zaman bağlayabilirsiniz.";
    }

    [RelayCommand]
    private Task AddMenuAsync() => OpenAdminAsync<MenuAdminSection>();

    [RelayCommand]
    private Task EditFloorAsync() => OpenAdminAsync<FloorAdminSection>();

    [RelayCommand]
    private Task ConnectPrinterAsync() => OpenAdminAsync<PrintersAdminSection>();

    public string FiscalBody => IsTrialSetup
        ? "Deneme sürümünde yazarkasa gerekmez: adisyonlar deneme/eğitim moduyla, bilgi fişiyle kapanır (mali değeri yoktur). Satın aldıktan sonra yazarkasanızı Yönetim → Bağlantılar → Yazarkasa'dan bağlayın."
        : FiscalDoneText ?? "Satışlarınız mali fişle kesilir; yazarkasanızı bağlayana ya da yazarkasasız modu seçene kadar adisyonlar kapatılamaz.";

    /// <summary>
    /// The fiscal choice applies only to a non-trial setup. The trial wording replaces it entirely.
    /// </summary>
    public bool ShowFiscalChoice => !IsTrialSetup && !FiscalNotYetOpen && FiscalDoneText is null;
    public bool ShowFiscalNotYet => !IsTrialSetup && FiscalNotYetOpen && FiscalDoneText is null;
    public bool CanUseNoDevice => FiscalAcknowledge;

    public string NoDeviceWarning =>
        "Yasal uyarı: Türkiye'de restoranların satışlarını yeni nesil yazarkasa ile belgelemesi zorunludur; muafiyet ya da e-Arşiv gibi istisnalar işletmeye göre değişir. Bu modda kapanışta yalnız \"BİLGİ FİŞİDİR - MALİ DEĞERİ YOKTUR\" yazılı fiş basılır, mali fiş kesilmez. Sorumluluk işletmenindir; mali müşavirinizle teyit etmeden kullanmayın.";

    private async Task OpenAdminAsync<T>(Action<T>? configure = null)
        where T : AdminSection
    {
        await Ctx.Navigator.ToAdminAsync();
        // If navigation did not land on the admin page, or the section is absent, the user simply
        // stays wherever navigation went.
        if (Ctx.Navigator.CurrentPage is AdminViewModel admin &&
            admin.Sections.OfType<T>().FirstOrDefault() is { } section)
        {
            admin.SelectedSection = section;
            configure?.Invoke(section);
        }
    }

    public override bool HandleShortcut(Key key, ModifierKeys modifiers)
    {
        // Any key held with a modifier is left to the shell.
        if (modifiers != ModifierKeys.None) return false;
        if (Step == StepReady)
        {
            if (key != Key.Return) return false;
            _ = OpenLokmoAsync();
            return true;
        }
        // On the business step, keys go to whichever pad has focus.
        var field = PinField == 0 ? Pin : PinRepeat;
        if (key == Key.Return)
        {
            // The first PIN rolls over to its confirmation as soon as it is full; the last Enter saves.
            if (PinField == 0 && Pin.Value.Length >= Pin.MaxLength) { PinField = 1; return true; }
            _ = FinishAsync();
            return true;
        }
        return field.HandleKey(key);
    }

    /// <summary>
    /// Typed text reaches the pads only on the business step. On the ready page it is left
    /// unhandled.
    /// </summary>
    public bool HandleText(string text) => Step == StepBusiness && (PinField == 0 ? Pin : PinRepeat).HandleText(text);
}
