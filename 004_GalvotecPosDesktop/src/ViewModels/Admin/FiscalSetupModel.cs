/*
 * Drives an admin panel for fiscal cash-register settings. LoadAsync fetches the settings, and
 * Apply copies them into bindable properties, while a separate device-status query runs in the
 * background as StatusTask. On save, BuildRequest rebuilds the Extra dictionary from the loaded
 * keys this panel does not manage, plus the values it does manage. SaveAsync then validates the
 * request, confirms a serial change, asks for approval, saves, and re-applies the server's copy.
 * Vendor-specific parts (the IsPavo vendor, other devices' serials, the cancel policy) each have
 * their own apply, extra-writing and validation helpers. Property-change hooks keep link options,
 * port defaults and visibility flags in step with the selected vendor and mode.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Connections;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Licensing;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>
/// Yazarkasa paneli. Her zaman listede (işletme kayıt sırasında yanlış "aygıtsız"
/// seçse bile ayardan çıkmasın diye); durum izlemesi ve bağlantı testi burada.
/// </summary>
public sealed partial class FiscalSetupModel(ConnectionsAdminSection owner) : ObservableObject
{
    /// <summary>
    /// Extra-dictionary keys for the cloud link fields. Apply reads them back, and BuildRequest
    /// writes them only when IsCloud is true and the field is not blank.
    /// </summary>
    public const string TokenTerminalKey = "Token.TerminalId";
    public const string TokenAuthKey = "Token.AuthUrl";
    public const string TokenBasketKey = "Token.BasketUrl";

    /// <summary>
    /// Every Extra key this panel writes itself. PreservedExtra strips these from the loaded
    /// snapshot, so only values set in the current session are sent for them. BuildRequest also
    /// passes the list as ManagedExtraKeys with the request.
    /// </summary>
    private static readonly string[] ManagedExtraKeys =
    [
        TokenTerminalKey, TokenAuthKey, TokenBasketKey,
        "Pavo.ReceiptWidth", "Pavo.SerialNo", "Pavo.BankEodWithZ", "Pavo.SplitReceipts",
        "Fiscal.SerialNo",
    ];

    /// <summary>
    /// The owner supplies the API, dialogs and approvals through Context. It also provides Runner
    /// for wrapped async calls, Say for user messages, and the CanWrite flag checked before saving.
    /// </summary>
    private readonly ConnectionsAdminSection _owner = owner;

    public ObservableCollection<FiscalVendorOptionDto> Vendors { get; } = [];
    /// <summary>
    /// Rebuilt from the selected vendor's link types in OnSelectedVendorChanged, so it is empty
    /// when no vendor is selected.
    /// </summary>
    public ObservableCollection<EnumOption<FiscalLink>> Links { get; } = [];
    public ObservableCollection<string> Ports { get; } = [];
    public ObservableCollection<DepartmentRow> Departments { get; } = [];

    /// <summary>
    /// Besides the listed dependents, OnModeChanged also raises ShowPavo and the device-serial
    /// flags, which depend on Mode but are not listed here.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDevice), nameof(IsNoDevice), nameof(IsTraining), nameof(CanSave))]
    public partial FiscalMode Mode { get; set; } = FiscalMode.Device;

    /// <summary>
    /// A change runs both OnSelectedVendorChanged hooks: one rebuilds Links and fills a blank port,
    /// the other swaps a port that still holds a vendor default.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VendorGuide), nameof(VendorSupported), nameof(VendorSupportText), nameof(CanSave))]
    public partial FiscalVendorOptionDto? SelectedVendor { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTcp), nameof(IsSerial), nameof(IsCloud))]
    public partial FiscalLink SelectedLink { get; set; } = FiscalLink.Tcp;

    [ObservableProperty] public partial bool IsTechnicalOpen { get; set; }
    [ObservableProperty] public partial string? Host { get; set; }
    /// <summary>
    /// Port and BaudRate stay strings so the text boxes accept any input. BuildRequest parses them
    /// with the invariant culture and falls back when parsing fails.
    /// </summary>
    [ObservableProperty] public partial string Port { get; set; } = "4443";
    [ObservableProperty] public partial string? PortName { get; set; }
    [ObservableProperty] public partial string BaudRate { get; set; } = "115200";
    [ObservableProperty] public partial string? TerminalId { get; set; }
    [ObservableProperty] public partial string? AuthUrl { get; set; }
    [ObservableProperty] public partial string? BasketUrl { get; set; }
    [ObservableProperty] public partial bool RequireCashierLogin { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSave))]
    public partial bool AcknowledgeNoDevice { get; set; }

    [ObservableProperty] public partial string? StatusText { get; set; }
    /// <summary>
    /// This class only ever sets "Info", "Warning", "Success" or "Error" here.
    /// </summary>
    [ObservableProperty] public partial string StatusKind { get; set; } = "Info";

    /// <summary>Arka plan durum sorgusu (sayfa açılışını bekletmez; test bekler).</summary>
    public Task StatusTask { get; private set; } = Task.CompletedTask;

    [ObservableProperty] public partial string? SourceText { get; set; }
    [ObservableProperty] public partial string? LicenseNote { get; set; }
    [ObservableProperty] public partial string? TestResult { get; set; }

    /// <summary>
    /// Snapshot of the last loaded Extra map, replaced in ApplyPavo on every Apply. PreservedExtra
    /// copies its unmanaged entries into each new request.
    /// </summary>
    private IReadOnlyDictionary<string, string> _loadedExtra =
        new Dictionary<string, string>(StringComparer.Ordinal);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsReceipt58), nameof(IsReceipt80))]
    public partial string ReceiptWidth { get; set; } = "58mm";

    /// <summary>Z raporuyla birlikte banka gün sonu (EOD) da alınsın mı.</summary>
    [ObservableProperty] public partial bool PavoBankEodWithZ { get; set; } = true;

    /// <summary>true: her ödeme tipi ayrı fiş; false: tek fiş.</summary>
    [ObservableProperty] public partial bool PavoSplitSeparate { get; set; } = true;

    /// <summary>Pavo cihaz seri numarası.</summary>
    [ObservableProperty] public partial string? PavoSerialNo { get; set; }
    /// <summary>
    /// The loaded serial after normalization, or null when it is missing or empty.
    /// SerialChangeWarning compares the edited serial against it, and the next Apply resets it.
    /// </summary>
    private string? _loadedSerial;

    [ObservableProperty] public partial string? PendingText { get; set; }

    public ObservableCollection<FiscalPendingSaleDto> PendingSales { get; } = [];

    /// <summary>
    /// The cancel-policy fields start from FiscalCancelPolicyDto.Default. The numeric ones are held
    /// as text and parsed back by TryPolicy and ValidatePavo.
    /// </summary>
    [ObservableProperty] public partial bool PolicySameDayOnly { get; set; } = FiscalCancelPolicyDto.Default.SameDayOnly;
    [ObservableProperty] public partial bool PolicyRequireProof { get; set; } = FiscalCancelPolicyDto.Default.RequireReceiptProof;
    [ObservableProperty] public partial string PolicyOwnerAbove { get; set; } = Format(FiscalCancelPolicyDto.Default.OwnerApprovalAbove);
    [ObservableProperty] public partial string PolicyDailyCashLimit { get; set; } = FiscalCancelPolicyDto.Default.DailyCashCancelLimitPerUser.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Set in ApplyPavo: true only when the loaded settings carried their own cancel policy rather
    /// than the defaults.
    /// </summary>
    public bool HasPolicy { get; private set; }

    /// <summary>
    /// Uses tr-TR with no group separator, so 1500.5 becomes "1500,5" and 200 becomes "200".
    /// TryAmount reads the comma form back with the same culture.
    /// </summary>
    private static string Format(decimal value) => value.ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));

    // --- Radyo düğmeleri: yalnız seçilen düğme değeri değiştirir ---
    public bool IsDevice { get => Mode == FiscalMode.Device; set { if (value) Mode = FiscalMode.Device; } }
    /// <summary>
    /// These setters ignore false, so a radio button that is being unchecked cannot clear the mode;
    /// only the newly checked one sets it.
    /// </summary>
    public bool IsNoDevice { get => Mode == FiscalMode.NoDevice; set { if (value) Mode = FiscalMode.NoDevice; } }
    public bool IsTraining { get => Mode == FiscalMode.Training; set { if (value) Mode = FiscalMode.Training; } }

    public string? VendorGuide => SelectedVendor?.Guide;
    /// <summary>
    /// False when no vendor is selected, which also keeps CanSave false in Device mode.
    /// </summary>
    public bool VendorSupported => SelectedVendor?.Supported ?? false;
    public string? VendorSupportText => SelectedVendor?.SupportText;

    public bool IsTcp => SelectedLink == FiscalLink.Tcp;
    /// <summary>
    /// USB-COM shares the COM-port fields with a plain serial link.
    /// </summary>
    public bool IsSerial => SelectedLink is FiscalLink.Serial or FiscalLink.UsbCom;
    public bool IsCloud => SelectedLink == FiscalLink.Cloud;

    /// <summary>Kaydet yalnız tutarlı bir durumda açık: gerçek cihaz + desteklenmeyen sürücü = hata.</summary>
    public bool CanSave => Mode switch
    {
        FiscalMode.Device => VendorSupported,
        FiscalMode.NoDevice => AcknowledgeNoDevice,
        _ => true,
    };

    /// <summary>
    /// Açılış: ayarlar hızlı sorgudan gelir; cihaz durumu açılışı bekletmeden
    /// arka planda ayrıca sorgulanır.
    /// </summary>
    public async Task LoadAsync(CancellationToken ct)
    {
        // statusPending makes Apply show a "checking" message instead of the status in the quick
        // result. StatusTask is stored without awaiting so the page opens at once; the test path
        // awaits it.
        Apply(await _owner.Context.Api.GetFiscalSettingsQuickAsync(ct), true);
        // Started after Apply, so the finished status overwrites the pending text, and ApplyStatus
        // sees the just-applied Mode and link.
        StatusTask = RefreshStatusAsync();
    }

    private async Task RefreshStatusAsync()
    {
        try
        {
            // Not tied to the load token, so the status query keeps running after LoadAsync has
            // returned.
            ApplyStatus(await _owner.Context.Api.GetFiscalStatusAsync(CancellationToken.None));
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TimeoutException or TaskCanceledException or NotSupportedException)
        {
            // Only these API, network, timeout and cancellation failures become a warning. Any
            // other exception faults StatusTask.
            StatusText = "Yazarkasa durumu alınamadı. \"Bağlantıyı dene\" ile yeniden bakın.";
            StatusKind = "Warning";
        }
    }

    /// <summary>
    /// Vendors must be filled before SelectedVendor is chosen, because both the lookup below and
    /// the port-default hook read Vendors.
    /// </summary>
    internal void Apply(FiscalSettingsDto s, bool statusPending = false)
    {
        Vendors.Clear();
        foreach (var v in s.Vendors) Vendors.Add(v);
        Mode = s.Mode;
        // Set before SelectedVendor, so OnSelectedVendorChanged keeps this saved link whenever the
        // vendor lists it, instead of switching to the vendor's first link.
        SelectedLink = s.Link;
        // Kayıtlı marka listede yoksa ilk destekleneni öner.
        SelectedVendor = Vendors.FirstOrDefault(v => v.Vendor == s.Vendor) ?? Vendors.FirstOrDefault(v => v.Supported);
        // Rechecks the link against the rebuilt Links. When Links is empty, the saved link is kept
        // unchanged.
        SelectedLink = Links.Any(l => l.Value == s.Link) ? s.Link : Links.FirstOrDefault()?.Value ?? s.Link;
        Host = s.Host;
        // The saved port wins, then the selected vendor's default, otherwise empty. For example,
        // no saved port and a DefaultPort of 5000 gives "5000". This overrides whatever the vendor
        // hook set a moment earlier.
        Port = (s.Port ?? SelectedVendor?.DefaultPort)?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        PortName = s.PortName;
        BaudRate = s.BaudRate.ToString(System.Globalization.CultureInfo.InvariantCulture);
        TerminalId = s.Extra.GetValueOrDefault(TokenTerminalKey);
        AuthUrl = s.Extra.GetValueOrDefault(TokenAuthKey);
        BasketUrl = s.Extra.GetValueOrDefault(TokenBasketKey);
        RequireCashierLogin = s.RequireCashierLogin;

        Departments.Clear();
        foreach (var d in s.Departments)
            Departments.Add(new DepartmentRow(
                d.VatRate.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                d.DepartmentNo.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        // An empty saved mapping is replaced with the default rows, so the grid is never empty
        // after a load.
        if (Departments.Count == 0) ResetDepartments();

        // Only the source "program" counts as saved from this screen; any other value is shown as
        // coming from the setup file.
        SourceText = s.Source == "program"
            ? $"Ayar kaynağı: Bağlantılar ekranı · {ConnectionsTexts.Date(s.UpdatedAt)} · {s.UpdatedBy}"
            : "Ayar kaynağı: kurulum dosyası (henüz bu ekrandan kaydedilmedi)";

        // The trial note takes priority over the disabled-module note, and the note is null when
        // neither applies.
        LicenseNote = s.IsTrial
            ? "Deneme sürümünde adisyonlar yazarkasaya gitmez; ayarı şimdi yapabilir, satın aldıktan sonra kullanırsınız."
            : !s.FiscalModuleEnabled
                ? "Lisansınızda yazarkasa modülü kapalı: gerçek yazarkasa bağlanamaz. Lokmo destekle görüşün."
                : null;

        // Runs after Port is set because it may force the TCP port. It also replaces _loadedExtra,
        // which PreservedExtra later reads.
        ApplyPavo(s);
        ApplyDeviceSerial(s);
        // Only LoadAsync passes true. After SaveAsync, Apply shows the saved settings' own Status
        // directly.
        if (statusPending)
        {
            // Cihaz durumu ayrıca sorgulanır.
            StatusText = "Yazarkasa durumu yoklanıyor…";
            StatusKind = "Info";
            return;
        }
        ApplyStatus(s.Status);
    }

    private void ApplyStatus(FiscalStatusDto status)
    {
        // A configured real device shows "vendor · link state — description", and a simulator
        // shows the mode text instead. An unconfigured device shows only the description.
        StatusText = (status.IsConfigured
            ? (status.IsSimulator ? ConnectionsTexts.ModeText(Mode) : $"{status.Vendor} · {ConnectionsTexts.LinkState(status.ConnectionState)}") + " — "
            : string.Empty) + status.Description;
        // An unconfigured device is always a Warning. Otherwise Healthy maps to Success, Degraded
        // to Warning, and any other health value to Error.
        StatusKind = !status.IsConfigured ? "Warning" : status.Health switch
        {
            FiscalHealthStatus.Healthy => "Success",
            FiscalHealthStatus.Degraded => "Warning",
            _ => "Error",
        };
        // Bağlanamayan TCP cihazında teknik alanları aç; neden doğrudan görünsün.
        if (IsDevice && IsTcp && status is
            {
                IsConfigured: true,
                Health: FiscalHealthStatus.Unavailable,
                ConnectionState: not "Connected"
            })
        {
            // Only ever set to true here, so a later healthy status leaves the panel as the user
            // left it.
            IsTechnicalOpen = true;
        }
    }

    /// <summary>
    /// Restores the default VAT-to-department mapping 1→1, 10→2, 20→3. Apply also uses it when the
    /// saved list is empty.
    /// </summary>
    [RelayCommand]
    private void ResetDepartments()
    {
        Departments.Clear();
        Departments.Add(new DepartmentRow("1", "1"));
        Departments.Add(new DepartmentRow("10", "2"));
        Departments.Add(new DepartmentRow("20", "3"));
    }

    /// <summary>
    /// Adds a blank row. BuildRequest drops rows that do not parse, so an unfilled row is never
    /// sent.
    /// </summary>
    [RelayCommand]
    private void AddDepartment() => Departments.Add(new DepartmentRow(string.Empty, string.Empty));

    /// <summary>
    /// The command parameter may be null, and a null row is ignored.
    /// </summary>
    [RelayCommand]
    private void RemoveDepartment(DepartmentRow? row)
    {
        if (row is not null) Departments.Remove(row);
    }

    /// <summary>
    /// Runs through Runner.Invoke. The current PortName is kept if it is still listed; otherwise
    /// the last listed port is chosen, or null when there are none.
    /// </summary>
    [RelayCommand]
    private Task FindPortsAsync() => _owner.Runner.Invoke(async ct =>
    {
        var ports = await _owner.Context.Api.GetFiscalPortsAsync(ct);
        Ports.Clear();
        foreach (var p in ports.Ports) Ports.Add(p);
        // Picks the last port, so with COM1 and COM3 found, an unlisted PortName becomes COM3.
        if (PortName is null || !Ports.Contains(PortName)) PortName = Ports.LastOrDefault();
        _owner.Say(Ports.Count == 0
            ? "Bu bilgisayarda COM portu bulunamadı. Kabloyu takıp sürücüyü kurun, sonra yeniden deneyin."
            : $"Bulunan portlar: {string.Join(", ", Ports)}");
    });

    /// <summary>
    /// Starts from the preserved unmanaged extras. Cloud fields are added only when IsCloud is
    /// true, so switching away from cloud drops them. Host, Port and PortName are sent only for
    /// their own link type. An unparsable baud rate falls back to 115200, and a missing vendor
    /// falls back to a fixed vendor id.
    /// </summary>
    internal UpdateFiscalSettingsRequest BuildRequest()
    {
        var extra = PreservedExtra();
        if (IsCloud)
        {
            if (!string.IsNullOrWhiteSpace(TerminalId)) extra[TokenTerminalKey] = TerminalId.Trim();
            if (!string.IsNullOrWhiteSpace(AuthUrl)) extra[TokenAuthKey] = AuthUrl.Trim();
            if (!string.IsNullOrWhiteSpace(BasketUrl)) extra[TokenBasketKey] = BasketUrl.Trim();
        }

        ApplyPavoExtra(extra);
        ApplyDeviceSerialExtra(extra);
        return new UpdateFiscalSettingsRequest
        {
            Mode = Mode,
            Vendor = SelectedVendor?.Vendor ?? "Hugin",
            Link = SelectedLink,
            Host = IsTcp ? Host?.Trim() : null,
            Port = IsTcp && int.TryParse(Port, System.Globalization.CultureInfo.InvariantCulture, out var p) ? p : null,
            PortName = IsSerial ? PortName?.Trim() : null,
            BaudRate = int.TryParse(BaudRate, System.Globalization.CultureInfo.InvariantCulture, out var b) ? b : 115200,
            Departments = Departments
                .Select(d =>
                {
                    // Commas become dots, so "10,5" parses as 10.5. The non-short-circuit & runs
                    // both TryParse calls, so vat and no are both assigned. Rows failing either
                    // parse, or with a department number of 0 or less (e.g. "8","0"), are dropped.
                    var ok = decimal.TryParse(d.VatRate.Replace(',', '.'), System.Globalization.NumberStyles.Number,
                                 System.Globalization.CultureInfo.InvariantCulture, out var vat)
                             & int.TryParse(d.DepartmentNo, System.Globalization.NumberStyles.Integer,
                                 System.Globalization.CultureInfo.InvariantCulture, out var no);
                    return (ok, vat, no);
                })
                .Where(x => x.ok && x.no > 0)
                .Select(x => new FiscalDepartmentDto { VatRate = x.vat, DepartmentNo = x.no })
                .ToList(),
            RequireCashierLogin = RequireCashierLogin,
            Extra = extra,
            ManagedExtraKeys = [.. ManagedExtraKeys],
            AcknowledgeNoDeviceWarning = AcknowledgeNoDevice,
            CancelPolicy = PavoPolicyForRequest(),
        };
    }

    /// <summary>
    /// Returns the first failing message, or null. Outside Device mode, only the no-device
    /// acknowledgement is checked.
    /// </summary>
    internal string? Validate(UpdateFiscalSettingsRequest r)
    {
        // The text returned here is the acknowledgement sentence itself, shown to the user as the
        // message.
        if (r.Mode == FiscalMode.NoDevice && !r.AcknowledgeNoDeviceWarning)
            return "Uyarıyı okudum; bu işletme için mali müşavirimle teyit ettim.";
        if (r.Mode != FiscalMode.Device) return null;

        // Checks the currently selected vendor option, not r.Vendor.
        if (!VendorSupported)
            return VendorSupportText; // mesajın zaten yönü var

        // A non-numeric port also fails this check, because BuildRequest turns it into null.
        if (r.Link == FiscalLink.Tcp && (string.IsNullOrWhiteSpace(r.Host) || r.Port is null or <= 0))
            return "Cihazın IP adresini ve portunu yazın.";
        if (r.Link is FiscalLink.Serial or FiscalLink.UsbCom && string.IsNullOrWhiteSpace(r.PortName))
            return "COM portunu seçin (\"Portları bul\").";
        // Reads the TerminalId property, because the request carries it only inside Extra.
        if (r.Link == FiscalLink.Cloud && string.IsNullOrWhiteSpace(TerminalId))
            return "Terminal kimliğini yazın.";
        // Compares parsed rates, so "10" and "10,0" count as the same VAT rate.
        if (r.Departments.GroupBy(d => d.VatRate).Any(g => g.Count() > 1))
            return "Aynı KDV oranı iki kez eşlenmiş.";
        // Both helpers return null when their section is hidden for the current mode and vendor.
        if (ValidatePavo() is { } pavo)
            return pavo;
        if (ValidateDeviceSerial() is { } serial)
            return serial;
        return null;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // The order is write permission, build, validate, serial confirmation, approval and save,
        // then re-apply and overview reload. Each step can stop the rest.
        if (!_owner.CanWrite)
        {
            _owner.Say(Resources.Strings.Lic_ReadOnly);
            return;
        }

        var request = BuildRequest();
        if (Validate(request) is { } error)
        {
            // Device-mode errors usually concern the technical fields, so the panel is opened to
            // show the field at fault.
            if (request.Mode == FiscalMode.Device) IsTechnicalOpen = true;
            _owner.Say(error);
            return;
        }

        // Asked only when an existing loaded serial is being replaced. Declining returns before
        // any API call.
        if (SerialChangeWarning() is { } confirm
            && !await _owner.Context.Dialogs.ConfirmAsync(
                "Pavo seri numarası değişiyor", confirm, "Değiştir ve kaydet", Resources.Strings.Common_Cancel, danger: true))
        {
            return;
        }

        FiscalSettingsDto? saved = null;
        // Stops when Runner reports failure, or when the approval did not complete and saved
        // therefore stayed null.
        if (!await _owner.Runner.Invoke(async ct =>
            {
                // The approval flow supplies a PIN to the save call. A result that is not
                // completed leaves saved as null.
                var result = await _owner.Context.Approvals.RunAsync(Permission.ManageSettings, "Yazarkasa ayarını değiştirme",
                    pin => _owner.Context.Api.SaveFiscalSettingsAsync(request, pin, ct), true);
                if (result.Completed) saved = result.Value;
            }) || saved is null)
        {
            return;
        }

        // Re-applying the server's copy resets _loadedExtra and _loadedSerial, so the next save
        // compares against what was actually stored.
        Apply(saved);
        _owner.Say("ÖKC ayarı kaydedildi ve uygulandı (yeniden başlatma gerekmez).");
        // Runs last, so the overview reflects the settings just saved.
        await _owner.Runner.Invoke(_owner.LoadOverviewAsync);
    }

    public string DiscoverText => "Cihazı otomatik bul";

    /// <summary>
    /// Only fills Host, Port and the serial field; nothing is saved until SaveAsync runs.
    /// </summary>
    [RelayCommand]
    private async Task DiscoverAsync()
    {
        IReadOnlyList<FiscalDiscoveredDeviceDto>? devices = null;
        if (!await _owner.Runner.Invoke(async ct =>
            {
                devices = await _owner.Context.Api.DiscoverFiscalAsync(ct);
            }) || devices is null) return;

        if (devices.Count == 0)
        {
            const string empty = "Bu ağda Pavo bulunamadı. Pavo'da Ayarlar → Harici Entegrasyon → Rest ekranını açın ya da IP ve seri numarasını elle yazın.";
            TestResult = empty;
            _owner.Say(empty);
            return;
        }

        var chosen = devices[0];
        if (devices.Count > 1)
        {
            var pick = await _owner.Context.Dialogs.ChooseAsync("Pavo cihazı seçin",
                "Ağda birden çok Pavo bulundu. Bağlanılacak cihazı seçin.",
                devices.Select(d => $"{d.Host} · {d.Serial}").ToList());
            if (pick is null) return;
            // pick.Value indexes devices in the same order as the labels passed to the chooser.
            // Cancelling leaves every field untouched.
            chosen = devices[pick.Value];
        }

        Host = chosen.Host;
        Port = chosen.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // If this differs from the loaded serial, the next save triggers SerialChangeWarning.
        PavoSerialNo = chosen.Serial;
        var message = $"Bulundu: IP {chosen.Host}, seri no {chosen.Serial}. Alanlar dolduruldu; denetleyip Kaydet'e basın. Kaydetmeden hiçbir şey değişmez.";
        TestResult = message;
        _owner.Say(message);
    }

    [RelayCommand]
    private async Task TestAsync()
    {
        FiscalTestResultDto? result = null;
        if (!await _owner.Runner.Invoke(async ct =>
            {
                result = await _owner.Context.Api.TestFiscalAsync(ct);
            }) || result is null) return;

        // Updates the status line, which may also open the technical panel.
        ApplyStatus(result.Status);
        var message = result.Message;
        // Hata 71: kayıtlı seri numarası cihazdakinden farklı; çözüm yolunu ekle.
        if (IsPavo
            && message.Contains("hata 71", StringComparison.OrdinalIgnoreCase)
            && !message.Contains("Cihaz seri numarası", StringComparison.Ordinal))
        {
            // Appended only for the IsPavo vendor, and only when the message contains the error-71
            // text but not yet the serial-field hint, so the hint is never added twice.
            message += "\n\nÇözüm (Pavo hata 71 — seri numarası uyuşmuyor): " +
                "Pavo ayarlarındaki \"Cihaz seri numarası\" alanına Pavo ekranının sol üstündeki " +
                "numarayı (PAV ile başlar) yazıp Kaydet'e basın, sonra \"Bağlantıyı dene\".";
        }

        TestResult = message;
        _owner.Say(message);
    }

    // --- Pavo'ya özel ---
    public bool IsPavo => SelectedVendor?.Vendor == "Pavo";
    /// <summary>
    /// Validation and the cancel policy use ShowPavo, so they apply only in Device mode.
    /// ApplyPavoExtra checks only IsPavo, so its keys are written in any mode.
    /// </summary>
    public bool ShowPavo => IsDevice && IsPavo;

    /// <summary>
    /// Any value other than exactly "80mm" counts as 58mm.
    /// </summary>
    public bool IsReceipt58 { get => ReceiptWidth != "80mm"; set { if (value) ReceiptWidth = "58mm"; } }
    public bool IsReceipt80 { get => ReceiptWidth == "80mm"; set { if (value) ReceiptWidth = "80mm"; } }

    private void ApplyPavo(FiscalSettingsDto s)
    {
        _loadedExtra = s.Extra;
        // An empty or missing stored serial loads as null; otherwise it passes through
        // PavoTexts.NormalizeSerial.
        _loadedSerial = s.Extra.GetValueOrDefault("Pavo.SerialNo") is { Length: > 0 } k
            ? PavoTexts.NormalizeSerial(k) : null;
        PavoSerialNo = _loadedSerial;
        // Both flags default to true: only a stored "false" (or "single" for split receipts),
        // trimmed and in any case, turns them off.
        PavoBankEodWithZ = !string.Equals(s.Extra.GetValueOrDefault("Pavo.BankEodWithZ")?.Trim(), "false", StringComparison.OrdinalIgnoreCase);
        PavoSplitSeparate = !string.Equals(s.Extra.GetValueOrDefault("Pavo.SplitReceipts")?.Trim(), "single", StringComparison.OrdinalIgnoreCase);
        // Pavo yalnız 4567/4568 portlarını kabul eder; başka bir port kayıtlıysa 4567'ye çek.
        if (s.Vendor == "Pavo" && s.Link == FiscalLink.Tcp && !IsPavoPort(Port))
            Port = 4567.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // Only an exact stored "80mm" selects 80mm; every other value loads as 58mm.
        ReceiptWidth = s.Extra.GetValueOrDefault("Pavo.ReceiptWidth") == "80mm" ? "80mm" : "58mm";

        // A missing policy loads the defaults into the fields, and HasPolicy records that it was
        // absent.
        HasPolicy = s.CancelPolicy is not null;
        var policy = s.CancelPolicy ?? FiscalCancelPolicyDto.Default;
        PolicySameDayOnly = policy.SameDayOnly;
        PolicyRequireProof = policy.RequireReceiptProof;
        PolicyOwnerAbove = Format(policy.OwnerApprovalAbove);
        PolicyDailyCashLimit = policy.DailyCashCancelLimitPerUser.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Compares trimmed text, so " 4567 " matches but "04567" does not.
    /// </summary>
    private static bool IsPavoPort(string? port) =>
        port?.Trim() == 4567.ToString(System.Globalization.CultureInfo.InvariantCulture)
        || port?.Trim() == 4568.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Bu ekranın yönetmediği ek ayarlar olduğu gibi korunur.</summary>
    private Dictionary<string, string> PreservedExtra() =>
        _loadedExtra
            .Where(kv => !ManagedExtraKeys.Contains(kv.Key, StringComparer.Ordinal))
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);

    /// <summary>
    /// A blank serial leaves its key out. Because the key is managed, the previously loaded serial
    /// is not carried over either.
    /// </summary>
    private void ApplyPavoExtra(Dictionary<string, string> extra)
    {
        if (!IsPavo) return;
        extra["Pavo.ReceiptWidth"] = IsReceipt80 ? "80mm" : "58mm";
        var serial = PavoTexts.NormalizeSerial(PavoSerialNo);
        if (serial is { Length: > 0 }) extra["Pavo.SerialNo"] = serial;
        extra["Pavo.BankEodWithZ"] = PavoBankEodWithZ ? "true" : "false";
        extra["Pavo.SplitReceipts"] = PavoSplitSeparate ? "separate" : "single";
    }

    /// <summary>
    /// Seri numarası değişirken eşleşmiş cihaz kartı sıfırlanacağı için (Pavo
    /// tarafı eşleşmeyi yeniden onaylatır) kaydetmeden önce işletmeye sorulur.
    /// İlk yazma (boş → dolu) sessiz geçer.
    /// </summary>
    internal string? SerialChangeWarning()
    {
        // No warning while the section is hidden.
        if (!ShowPavo) return null;
        var now = PavoTexts.NormalizeSerial(PavoSerialNo);
        var before = _loadedSerial ?? string.Empty;
        if (now == before) return null;
        // An empty-to-filled change passes silently. Clearing a loaded serial does warn, and the
        // empty side is shown as the "(boş)" text.
        if (before.Length == 0) return null; // İlk yazma: sorun yok
        return string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "Seri numarası {0} → {1} olarak değişecek. Bu, farklı bir Pavo cihazı demektir: kayıtlı eşleşme sıfırlanır ve ilk bağlantıda Pavo ekranında eşleşmeyi yeniden onaylamanız gerekir. Devam edilsin mi?",
            before.Length > 0 ? before : "(boş)",
            now.Length > 0 ? now : "(boş)");
    }

    [RelayCommand]
    private Task ShowPendingSalesAsync() => _owner.Runner.Invoke(async ct =>
    {
        // Replaces the list and shows the server's message both in the panel and as a notice.
        var result = await _owner.Context.Api.GetFiscalPendingSalesAsync(ct);
        PendingSales.Clear();
        foreach (var sale in result.Sales) PendingSales.Add(sale);
        PendingText = result.Message;
        _owner.Say(result.Message);
    });

    /// <summary>
    /// Null when the section is hidden or the fields do not parse. When ShowPavo is true,
    /// ValidatePavo rejects bad fields first, so a save that passes validation sends a policy.
    /// </summary>
    private FiscalCancelPolicyDto? PavoPolicyForRequest() =>
        ShowPavo && TryPolicy(out var policy) ? policy : null;

    /// <summary>
    /// Uses the same bounds as ValidatePavo: an amount from 0 to 1,000,000 inclusive and a daily
    /// limit from 0 to 100. On failure it returns false with the policy left as Default.
    /// </summary>
    internal bool TryPolicy(out FiscalCancelPolicyDto policy)
    {
        policy = FiscalCancelPolicyDto.Default;
        if (!TryAmount(PolicyOwnerAbove, out var above) || above < 0 || above > 1_000_000m) return false;
        // A null field makes TryParse fail, which counts as invalid.
        if (!int.TryParse(PolicyDailyCashLimit?.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var limit)
            || limit is < 0 or > 100) return false;
        policy = new FiscalCancelPolicyDto
        {
            SameDayOnly = PolicySameDayOnly,
            RequireReceiptProof = PolicyRequireProof,
            OwnerApprovalAbove = above,
            DailyCashCancelLimitPerUser = limit,
        };
        return true;
    }

    private string? ValidatePavo()
    {
        // The port is checked only for a TCP link.
        if (!ShowPavo) return null;
        // Pavo yalnız 4567'yi (test için 4568) dinler.
        if (IsTcp && !IsPavoPort(Port))
            return "Pavo yalnız 4567 portunu dinler (4568 yalnız test). Port alanını 4567 yapın.";
        var serial = PavoTexts.NormalizeSerial(PavoSerialNo);
        // An empty serial is accepted; only a non-empty one must pass IsValidSerial.
        if (serial is { Length: > 0 } && !PavoTexts.IsValidSerial(serial))
            return "Pavo seri numarası PAV ile başlar ve rakamlarla devam eder (ör. PAV860107449). Pavo ekranının sol üstündeki numarayı yazın.";
        if (!TryAmount(PolicyOwnerAbove, out var above) || above < 0 || above > 1_000_000m)
            return "Patron onayı tutarı 0 ile 1.000.000 TL arasında olmalı.";
        if (!int.TryParse(PolicyDailyCashLimit?.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var limit)
            || limit is < 0 or > 100)
            return "Günlük nakit iptal sınırı 0 ile 100 arasında tam sayı olmalı.";
        return null;
    }

    /// <summary>
    /// Strips spaces, "₺" and "TL". Any comma selects Turkish rules, so "1.500,50" gives 1500.50
    /// and "1,5" gives 1.5. Without a comma, a dot followed by exactly three digits is read as a
    /// thousands separator, so "1.500" gives 1500 while "12.5" gives 12.5 under the invariant
    /// culture.
    /// </summary>
    private static bool TryAmount(string? text, out decimal value)
    {
        var normalized = (text ?? string.Empty).Trim().Replace(" ", string.Empty).Replace("₺", string.Empty).Replace("TL", string.Empty, StringComparison.OrdinalIgnoreCase);
        if (normalized.Contains(','))
            return decimal.TryParse(normalized, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), out value);
        var lastDot = normalized.LastIndexOf('.');
        if (lastDot >= 0 && normalized.Length - lastDot - 1 == 3)
            return decimal.TryParse(normalized, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), out value);
        return decimal.TryParse(normalized, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    // --- Cihaz seri numarası: Pavo ve Hugin dışındaki gerçek cihazlarda elle yazılır ---
    /// <summary>Elle yazılan cihaz seri alanı görünsün mü (Pavo ve Hugin dışındaki gerçek cihazlar).</summary>
    public bool ShowDeviceSerial =>
        IsDevice && SelectedVendor?.Vendor is not null
        && SelectedVendor.Vendor is not ("Pavo" or "Hugin");

    /// <summary>
    /// One vendor gets an extra sentence; all others share the same hint.
    /// </summary>
    public string DeviceSerialHint => SelectedVendor?.Vendor == "Token"
        ? "Yazarkasanın arkasındaki etikette ya da mali fişin altında yazar. Lokmo bu numarayı Token'dan okuyamaz; elle yazın. Mağazada (Hesabım) yazarkasa hizmetine girdiğiniz numarayla aynı olmalı: hizmet bedeli bu numarayla eşleşir."
        : "Yazarkasanın arkasındaki etikette ya da mali fişin altında yazar. Mağazada (Hesabım) yazarkasa hizmetine girdiğiniz numarayla aynı olmalı: hizmet bedeli bu numarayla eşleşir.";

    [ObservableProperty]
    public partial string? DeviceSerialNo { get; set; }

    /// <summary>
    /// ShowPavo and the device-serial flags depend on Mode but are not in its
    /// NotifyPropertyChangedFor list, so they are raised here.
    /// </summary>
    partial void OnModeChanged(FiscalMode value)
    {
        OnPropertyChanged(nameof(ShowPavo));
        NotifyDeviceSerial();
    }

    /// <summary>
    /// Rebuilds Links for the new vendor, or leaves it empty for a null vendor.
    /// </summary>
    partial void OnSelectedVendorChanged(FiscalVendorOptionDto? value)
    {
        // Bu markanın desteklediği bağlantı türleri; alan (örn. kapalı Pinpad)
        // ekranda hiç görünmesin. Seçili tür dışarıda kaldıysa ilki alınır.
        Links.Clear();
        foreach (var link in value?.Links ?? [])
            Links.Add(new EnumOption<FiscalLink>(link, ConnectionsTexts.LinkText(link)));
        // Switches to the vendor's first link only when the current link is not offered and the
        // list is not empty.
        if (Links.Count > 0 && Links.All(l => l.Value != SelectedLink))
            SelectedLink = Links[0].Value;
        // Fills the port only when it is blank or "0", leaving any typed value alone.
        if (value?.DefaultPort is { } dp && (string.IsNullOrWhiteSpace(Port) || Port == "0"))
            Port = dp.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    partial void OnSelectedVendorChanged(FiscalVendorOptionDto? oldValue, FiscalVendorOptionDto? newValue)
    {
        // Port mantıklı bir varsayılandan geliyorsa markayla birlikte değiştir;
        // elle yazılmış bir porta dokunma.
        var defaults = Vendors.Where(v => v.DefaultPort is not null).Select(v => v.DefaultPort!.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToHashSet();
        if (newValue?.DefaultPort is { } np
            && (Port == oldValue?.DefaultPort?.ToString(System.Globalization.CultureInfo.InvariantCulture)
                || defaults.Contains(Port) || string.IsNullOrWhiteSpace(Port)))
        {
            Port = np.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // Pavo seçildiyse Pavo'nun izinli portuna çek.
        if (newValue?.Vendor == "Pavo" && !IsPavoPort(Port))
            Port = 4567.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Raised by hand because these derive from SelectedVendor but are not in its
        // NotifyPropertyChangedFor list.
        OnPropertyChanged(nameof(IsPavo));
        OnPropertyChanged(nameof(ShowPavo));
        NotifyDeviceSerial();
    }

    private void ApplyDeviceSerial(FiscalSettingsDto s)
    {
        // An empty or missing stored serial loads as null; otherwise it passes through
        // FiscalDeviceSerials.Normalize.
        DeviceSerialNo = s.Extra.GetValueOrDefault("Fiscal.SerialNo") is { Length: > 0 } k
            ? FiscalDeviceSerials.Normalize(k) : null;
    }

    private void ApplyDeviceSerialExtra(Dictionary<string, string> extra)
    {
        // Written only while the field is shown. A blank value omits the managed key, so no old
        // serial is carried over.
        if (!ShowDeviceSerial) return;
        var serial = FiscalDeviceSerials.Normalize(DeviceSerialNo);
        if (serial is { Length: > 0 }) extra["Fiscal.SerialNo"] = serial;
    }

    private string? ValidateDeviceSerial()
    {
        if (!ShowDeviceSerial) return null;
        var serial = FiscalDeviceSerials.Normalize(DeviceSerialNo);
        // An empty serial passes; a non-empty one must match the selected vendor's rule.
        return serial.Length > 0 && !FiscalDeviceSerials.IsValid(SelectedVendor?.Vendor, serial)
            ? FiscalDeviceSerials.InvalidMessage(SelectedVendor?.Vendor)
            : null;
    }

    /// <summary>
    /// Shared by both change hooks because both flags depend on Mode and SelectedVendor.
    /// </summary>
    private void NotifyDeviceSerial()
    {
        OnPropertyChanged(nameof(ShowDeviceSerial));
        OnPropertyChanged(nameof(DeviceSerialHint));
    }
}
