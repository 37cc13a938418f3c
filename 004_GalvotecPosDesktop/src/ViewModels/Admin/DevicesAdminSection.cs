/*
 * View model for the admin devices screen: it lists registered devices, shows menu-board screens
 * when the menu-board API and license allow it, and issues pairing codes with QR images for an
 * extra register, kitchen display or waiter device. LoadAsync fills the device list, then the
 * kitchen stations, then the menu screens. Creating a code sets PairingCode, whose change handler
 * re-raises every derived display property. ClosePairing clears the code and starts a quiet
 * server-side cancel, and the next CreatePairingAsync awaits that cancel first. Server writes go
 * through the Run delegate from the base class, and a list reload follows only when Run returns
 * true.
 */
using System.Collections.ObjectModel;
using System.Net;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.MenuBoard;
using Galvotec.Pos.Contracts.Pairing;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Setup;
using Strings = Galvotec.Pos.Desktop.Resources.Strings;
using DeviceKind = Galvotec.Pos.Contracts.DeviceKind;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>
/// Cihazlar: kayıtlı cihazlar, Menü Ekranı listesi ve yeni QR eşleştirme kodu üretimi
/// (ek kasa, mutfak ekranı, garson cihazı).
/// </summary>
public sealed partial class DevicesAdminSection : AdminSection
{
    /// <summary>
    /// Sentinel for the first Stations entry; when it is selected, a kitchen code is requested with
    /// no station.
    /// </summary>
    public const string AllStations = "Tümü";

    /// <summary>
    /// Device id of the signed-in user's session, or null when there is no user; used to stop this
    /// device from deactivating itself.
    /// </summary>
    private readonly Guid? _thisDevice;

    /// <summary>
    /// Set while Stations is rebuilt, so restoring SelectedStation does not trigger a new kitchen
    /// pairing code.
    /// </summary>
    private bool _loadingStations;

    public ObservableCollection<DeviceDto> Devices { get; } = new();
    /// <summary>Kayıtlı Menü Ekranı cihazları.</summary>
    public ObservableCollection<MenuBoardDeviceRow> MenuScreens { get; } = new();

    /// <summary>"Tümü" + kategorilerdeki mutfak istasyonları; mutfak eşleştirme kodu seçilen
    /// istasyon için üretilir.</summary>
    public ObservableCollection<string> Stations { get; } = new() { AllStations };

    /// <summary>
    /// Kitchen station for the next kitchen code; changing it while a kitchen code is shown
    /// requests a new code.
    /// </summary>
    [ObservableProperty]
    private string _selectedStation = AllStations;

    /// <summary>Kapatılan kodun iptali; yeni kod üretilmeden önce beklenir.</summary>
    private Task _pairingCancel = Task.CompletedTask;

    [ObservableProperty]
    private string? _menuScreensNote;

    [ObservableProperty]
    private string? _menuScreensWarning;

    [ObservableProperty]
    private PairingCodeDto? _pairingCode;

    [ObservableProperty]
    private BitmapSource? _pairingQr;

    [ObservableProperty]
    private BitmapSource? _garsonSetupQr;

    /// <summary>
    /// The run delegate goes to the base class and backs Run, which wraps each server call and
    /// reports success as a bool.
    /// </summary>
    public DevicesAdminSection(PageContext ctx, Func<Func<CancellationToken, Task>, Task<bool>> run)
        : base(Strings.Admin_Devices, "\uE7F4", ctx, run)
    {
        _thisDevice = ctx.Session.User?.DeviceId;
    }

    /// <summary>Menü Ekranı API'si; yoksa ekran listesi gösterilmez.</summary>
    public IMenuBoardApi? MenuBoard { get; init; }

    /// <summary>
    /// True also when there are no screens but an offline note exists, so the note can still be
    /// shown.
    /// </summary>
    public bool HasMenuScreens => MenuScreens.Count > 0 || MenuScreensNote != null;

    /// <summary>
    /// A null License counts as allowed; otherwise the QR menu module is required and the free plan
    /// is excluded.
    /// </summary>
    private bool MenuBoardAvailable =>
        MenuBoard != null
        && (License is null || (License.HasModule(LicensedModule.QrMenu) && !License.IsFreePlan));

    /// <summary>
    /// Stations load before menu screens; both helpers handle their own expected errors, so device
    /// list failures are the main ones reaching the caller.
    /// </summary>
    protected override async Task LoadAsync(CancellationToken ct)
    {
        var all = await Ctx.Api.GetDevicesAsync(ct);
        Devices.Clear();
        foreach (var d in all) Devices.Add(d);
        await LoadStationsAsync(ct);
        await LoadMenuScreensAsync(ct);
    }

    /// <summary>
    /// Resets list, note and warning first, so an unavailable or failing menu board never leaves
    /// stale rows behind.
    /// </summary>
    internal async Task LoadMenuScreensAsync(CancellationToken ct)
    {
        MenuScreens.Clear();
        MenuScreensNote = null;
        MenuScreensWarning = null;
        if (MenuBoard is null || !MenuBoardAvailable)
        {
            // HasMenuScreens depends on the collection and the note, so it is raised by hand on
            // every exit path.
            OnPropertyChanged(nameof(HasMenuScreens));
            return;
        }
        try
        {
            var state = await MenuBoard.GetMenuBoardStateAsync(ct);
            // Server time drives row ages and the long-offline warning; when the server sends the
            // default value, local time is used instead.
            var now = state.ServerTime == default ? DateTimeOffset.Now : state.ServerTime;
            foreach (var screen in state.Screens)
                MenuScreens.Add(new MenuBoardDeviceRow(screen, now));
            MenuScreensWarning = MenuBoardRules.LongOfflineWarning(state.Screens, now);
        }
        catch (Exception ex) when (MenuBoardAdminSection.IsOfflineError(ex))
        {
            // With no connection the note makes HasMenuScreens true even with zero rows, so the
            // section stays visible with the explanation.
            MenuScreensNote = "Menü ekranlarının durumu şu an okunamıyor (internet yok). Ekranlar son içerikle çalışmaya devam eder.";
        }
        catch (ApiException)
        {
        }
        // Any other ApiException leaves the list empty and the note null, so HasMenuScreens is
        // false and the section hides.
        OnPropertyChanged(nameof(HasMenuScreens));
    }

    [RelayCommand]
    private Task EditMenuScreenAsync(MenuBoardDeviceRow? row)
    {
        if (row is null) return Task.CompletedTask;
        // Opens the menu-board admin section and selects the clicked screen there by its id.
        return Ctx.Navigator.ToAdminSectionAsync<MenuBoardAdminSection>(section =>
            section.SelectScreenById(row.Dto.Id));
    }

    [RelayCommand]
    private async Task RemoveMenuScreenAsync(MenuBoardDeviceRow? row)
    {
        // Does nothing for a null row, a missing API or read-only access; the confirm dialog is
        // shown only after these checks.
        if (row is null || MenuBoard is null || !CanWrite) return;
        if (!await Ctx.Dialogs.ConfirmAsync(
                "Menü ekranını kaldır",
                $"\"{row.Name}\" kaldırılsın mı? TV kod ekranına döner; yeniden eklemek için TV'deki yeni kod gerekir.",
                "Kaldır",
                "Vazgeç",
                true))
            return;
        // The delete and the reload run inside one Run call, so the success message appears only
        // when both finished without error.
        if (await Run(async ct =>
        {
            await MenuBoard.DeleteMenuBoardScreenAsync(row.Dto.Id, ct);
            await LoadMenuScreensAsync(ct);
        }))
        {
            Message = $"{row.Name} kaldırıldı. TV en geç 30 saniye içinde kod ekranına döner.";
        }
    }

    private async Task LoadStationsAsync(CancellationToken ct)
    {
        // Kategori okuma hatası Cihazlar'ı düşürmesin; liste o durumda yalnız "Tümü" ile kalır.
        IEnumerable<string> names = Array.Empty<string>();
        try
        {
            var categories = await Ctx.Api.GetCategoriesAsync(ct);
            // Example: stations " Grill", "grill" and "Bar" become ["Bar", "Grill"]; values are
            // trimmed, blanks dropped, duplicates removed ignoring case with the first spelling
            // kept, then sorted.
            names = categories
                .Select(x => x.KitchenStation?.Trim() ?? string.Empty)
                .Where(x => x.Length > 0)
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(x => x, StringComparer.CurrentCulture)
                .ToList();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException) { }

        // The previous choice is kept when it still exists after reload; otherwise the selection
        // falls back to AllStations.
        var previous = SelectedStation;
        _loadingStations = true;
        try
        {
            Stations.Clear();
            Stations.Add(AllStations);
            foreach (var n in names) Stations.Add(n);
            SelectedStation = Stations.Contains(previous) ? previous : AllStations;
        }
        finally
        {
            _loadingStations = false;
        }
    }

    partial void OnSelectedStationChanged(string value)
    {
        // Regenerates only when the shown code is a kitchen code. The task is not awaited, so its
        // errors are handled inside CreatePairingAsync.
        if (_loadingStations || !IsKitchenPairing) return;
        _ = CreatePairingAsync(DeviceKind.KitchenDisplay);
    }

    partial void OnPairingCodeChanged(PairingCodeDto? value)
    {
        // Every pairing display property derives from PairingCode, so all of them are raised
        // together when it changes.
        OnPropertyChanged(nameof(PairingExpiresText));
        OnPropertyChanged(nameof(IsKitchenPairing));
        OnPropertyChanged(nameof(IsMobilePairing));
        OnPropertyChanged(nameof(PairingTitle));
        OnPropertyChanged(nameof(PairingSteps));
        OnPropertyChanged(nameof(PairingHint));
        OnPropertyChanged(nameof(PairingAddressText));
        OnPropertyChanged(nameof(PairingFingerprintText));
        OnPropertyChanged(nameof(PairingSecurityCodeHint));
        OnPropertyChanged(nameof(GarsonSetupText));
        OnPropertyChanged(nameof(GarsonSetupExpiresText));
        OnPropertyChanged(nameof(SetupTitle));
        OnPropertyChanged(nameof(SetupHint));
        OnPropertyChanged(nameof(SetupAddressText));
    }

    partial void OnPairingQrChanged(BitmapSource? value)
    {
        // The QR display size is the bitmap's pixel width and must follow a new image.
        OnPropertyChanged(nameof(PairingQrSize));
    }

    [RelayCommand]
    private async Task ToggleActiveAsync(DeviceDto? d)
    {
        if (d is null) return;
        // Read-only access shows the license message instead of writing.
        if (!CanWrite) { Message = Strings.Lic_ReadOnly; return; }
        if (d.IsActive)
        {
            // Only deactivation is guarded: this device cannot be deactivated, and a confirmation
            // is required. Activation goes straight to the update.
            if (d.Id == _thisDevice) { Message = Strings.Admin_DeviceSelf; return; }
            if (!await Ctx.Dialogs.ConfirmAsync(
                    Strings.Admin_DeviceDeactivate,
                    string.Format(Strings.Admin_DeviceDeactivateConfirm, d.Name),
                    null,
                    null,
                    true))
                return;
        }
        if (await Run(async ct =>
        {
            // The current name is sent back unchanged with IsActive flipped.
            await Ctx.Api.UpdateDeviceAsync(d.Id, new UpdateDeviceRequest { Name = d.Name, IsActive = !d.IsActive }, ct);
        }))
        {
            await Run(LoadAsync);
            // The code never changes d, so d.IsActive still holds the old state: true selects the
            // deactivated message.
            Message = string.Format(d.IsActive ? Strings.Admin_DeviceDeactivated : Strings.Admin_DeviceActivated, d.Name);
        }
    }

    // ---- Garson kurulum bilgisi (Windows 7 POS) --------------------------------

    /// <summary>Kurulum kodu — yalnız mobil ya da kasa eşleştirmesinde gösterilir.</summary>
    public string? GarsonSetupText
    {
        get
        {
            var s = PairingCode?.GarsonSetupCode;
            // Shown for kitchen, waiter and extra-register codes, since IsMobilePairing includes
            // the kitchen display, and only when the server sent a non-empty setup code.
            return (s is { Length: > 0 } && (IsMobilePairing || IsDesktopPairing)) ? s : null;
        }
    }

    /// <summary>Garson kurulum şifresinin son kullanma zamanı.</summary>
    public string? GarsonSetupExpiresText
    {
        get
        {
            if (PairingCode?.GarsonSetupExpiresAt is not { } exp) return null;
            // Example: an expiry of 14:30 local time gives "Kurulum kodu 14:30'e kadar, tek
            // kullanımlık".
            return $"Kurulum kodu {exp.ToLocalTime():HH:mm}'e kadar, tek kullanımlık";
        }
    }

    /// <summary>Bölüm başlığı: garson için "Garson ekranı", ek kasa için "Kasa ekranı".</summary>
    public string SetupTitle => IsDesktopPairing ? "Windows 7 kasa ekranı (POS)" : "Windows 7 garson ekranı (POS)";

    /// <summary>
    /// The text changes with the pairing kind: extra-register codes install the register, the other
    /// kinds install the waiter screen.
    /// </summary>
    public string SetupHint => IsDesktopPairing
        ? "POS'ta download.example/indir adresinden Pelrito Garson Kurulum'u (Windows 7 POS kurulumu) indirip çalıştırın; sorulunca bu kurulum kodunu yazın, Pelrito Kasa kurulur. Kasa ekranı açılınca yukarıdaki 6 haneli kodla bağlayın."
        : "POS'ta download.example/indir adresinden Pelrito Garson Kurulum'u indirip çalıştırın; sorulunca bu kurulum kodunu yazın. Garson ekranı açılınca yukarıdaki 6 haneli kodla bağlayın.";

    /// <summary>Kasanın erişim adresi — kurulum adımlarında yazılıyor.</summary>
    public string? SetupAddressText
    {
        get
        {
            // Only shown for register setup that has a setup code, and only the host of the first
            // server URL is printed.
            if (GarsonSetupText is null || !IsDesktopPairing) return null;
            var url = PairingCode?.ServerUrls?.FirstOrDefault();
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
                return null;
            return $"Kasa adresi: {uri.Host}";
        }
    }

    // ---- Eşleştirme (mobil cihaz & ek kasa ekleme) --------------------------

    private DeviceKind? PairingKind => PairingCode?.Kind;

    /// <summary>Mutfak ekranı eşleştirmesi mi.</summary>
    public bool IsKitchenPairing => PairingKind == DeviceKind.KitchenDisplay;
    /// <summary>
    /// The kitchen display counts as mobile, so kitchen codes get the mobile hint, the address line
    /// and the setup code.
    /// </summary>
    public bool IsMobilePairing => PairingKind is DeviceKind.WaiterHandheld or DeviceKind.KitchenDisplay;
    /// <summary>
    /// The pattern binds as PairingKind is (null or Desktop), so a code with no kind or the Desktop
    /// kind means register pairing.
    /// </summary>
    private bool IsDesktopPairing => PairingCode is not null && PairingKind is null or DeviceKind.Desktop;

    /// <summary>
    /// Register codes and codes of unexpected kinds share the generic title.
    /// </summary>
    public string PairingTitle => PairingKind switch
    {
        DeviceKind.WaiterHandheld => "Garson cihazını bağlayın",
        DeviceKind.KitchenDisplay => "Mutfak ekranını bağlayın",
        _ => "Eşleştirme kodu",
    };

    /// <summary>Ekranda gösterilen kısa kullanım adımları.</summary>
    public IReadOnlyList<PairingStep> PairingSteps => PairingKind switch
    {
        DeviceKind.KitchenDisplay =>
        [
            new PairingStep(1, "\uE701", "Tableti (ya da TV kutusunu) bu kasayla aynı Wi-Fi ağına bağlayın."),
            new PairingStep(2, "\uE896", "Tablete Pelrito Garson uygulamasını kurun (download.example/indir) ve açın."),
            new PairingStep(3, "\uED14", "Uygulamada \"QR ile bağlan\"a dokunun ve bu kodu okutun."),
            new PairingStep(4, "\uE73E", "Mutfak ekranı kendiliğinden açılır. Kamera yoksa \"Kodu elle gir\"e dokunup 6 haneli kodu yazın; tablette çıkan güvenlik kodunun aşağıdakiyle aynı olduğunu onaylayın."),
        ],
        DeviceKind.WaiterHandheld =>
        [
            new PairingStep(1, "\uE701", "Telefonu ya da el terminalini bu kasayla aynı Wi-Fi ağına bağlayın."),
            new PairingStep(2, "\uE896", "Cihaza Pelrito Garson uygulamasını kurun (download.example/indir) ve açın."),
            new PairingStep(3, "\uED14", "Uygulamada \"QR ile bağlan\"a dokunun ve bu kodu okutun."),
            new PairingStep(4, "\uE73E", "Garson adını seçip PIN'ini girer. Kamera yoksa \"Kodu elle gir\"e dokunup 6 haneli kodu yazın; cihazda çıkan güvenlik kodunun aşağıdakiyle aynı olduğunu onaylayın."),
        ],
        _ => Array.Empty<PairingStep>(),
    };

    /// <summary>
    /// The text is chosen by IsMobilePairing, so kitchen and waiter codes share the first hint and
    /// all other codes get the register instructions.
    /// </summary>
    public string PairingHint => IsMobilePairing
        ? "Kod 10 dakika geçerlidir ve yalnız bir cihaz için kullanılır. Her cihaz için yeniden \"ekle\" deyin."
        : "Ek kasada Pelrito'yu açın; \"Ana kasaya bağlan\" ekranında bu bilgisayarı seçip kodu yazın ve ek kasada çıkan güvenlik kodunun aşağıdakiyle aynı olduğunu onaylayın. Kod 10 dakika geçerlidir ve bir kez kullanılır.";

    /// <summary>Mobil eşleştirmede gösterilen kasa adresi; varsayılan port yazılmaz.</summary>
    public string? PairingAddressText
    {
        get
        {
            // Only the first server URL is used; a missing, blank or non-absolute URL hides the
            // line.
            if (PairingCode is null || !IsMobilePairing) return null;
            var url = PairingCode.ServerUrls?.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
                return null;
            return uri.Port == 5150 ? uri.Host : $"{uri.Host}:{uri.Port}";
        }
    }

    /// <summary>
    /// 0 when no QR image exists.
    /// </summary>
    public double PairingQrSize => PairingQr?.PixelWidth ?? 0;

    public string? PairingExpiresText
        => PairingCode is null ? null : $"Son kullanma: {PairingCode.ExpiresAt.ToLocalTime():HH:mm}";

    /// <summary>Kod ve sertifika özetinden türeyen güvenlik kodu; cihazda çıkanla karşılaştırılır.</summary>
    public string? PairingFingerprintText
        => PairingProtocol.SecurityCode(PairingCode?.Code, PairingCode?.CertificateSha256);

    /// <summary>
    /// The hint appears only when a security code could be computed.
    /// </summary>
    public string? PairingSecurityCodeHint => PairingFingerprintText is null
        ? null
        : "Güvenlik kodu farklı çıkarsa önce 6 haneli kodun doğru yazıldığını kontrol edin.";

    /// <summary>
    /// A null kind requests a register code; the kitchen and waiter commands pass their device
    /// kind.
    /// </summary>
    [RelayCommand] private Task NewTerminalAsync() => CreatePairingAsync(null);
    [RelayCommand] private Task AddKitchenDisplayAsync() => CreatePairingAsync(DeviceKind.KitchenDisplay);
    [RelayCommand] private Task AddWaiterDeviceAsync() => CreatePairingAsync(DeviceKind.WaiterHandheld);

    /// <summary>Kodu kapatır; üretilmiş bir kod varsa sunucuda sessizce iptal edilir ve liste yenilenir.</summary>
    [RelayCommand]
    private void ClosePairing()
    {
        // Captured before PairingCode is cleared, so a cancel is sent only when a code was
        // actually shown.
        var generatedCode = PairingCode is not null;
        PairingCode = null;
        PairingQr = null;
        GarsonSetupQr = null;
        if (generatedCode)
            _pairingCancel = CancelPairingCodeQuietlyAsync();
        _ = Run(LoadAsync);
    }

    private async Task CancelPairingCodeQuietlyAsync()
    {
        // Every exception except out-of-memory is swallowed, so awaiting _pairingCancel later does
        // not fail because of a cancel error.
        try { await Ctx.Api.CancelPairingCodeAsync(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }

    private async Task CreatePairingAsync(DeviceKind? kind)
    {
        if (!CanWrite) { Message = Strings.Lic_ReadOnly; return; }

        // Waits for any pending cancel, so the cancel request finishes before the next create
        // request is sent.
        await _pairingCancel;

        PairingCodeDto? code = null;
        // The station is sent only for kitchen codes with a specific station selected; otherwise
        // it is null.
        var station = kind == DeviceKind.KitchenDisplay && SelectedStation != AllStations ? SelectedStation : null;
        try { code = await Ctx.Api.CreatePairingCodeAsync(kind, station); }
        catch (ApiException ex) when (ex.IsNotFound || ex.Status == HttpStatusCode.MethodNotAllowed)
        {
            // A 404 or 405 from the create endpoint gets a version-support message, worded
            // differently for register and device pairing.
            Message = kind is null
                ? "Bu sunucu sürümü eşleştirme kodunu henüz desteklemiyor. Ek kasada \"Bağlan\" deyin; ardından bu bilgisayarın yönetici PIN'i ile kasayı tanıtın."
                : "Bu sunucu sürümü QR ile eşleştirmeyi henüz desteklemiyor. Pelrito'yu güncelleyin ya da cihazda \"Adres yazarak bağlan\" yolunu kullanın.";
            return;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Other failures go to the shared error handler with a context tag, and the current
            // code stays unchanged.
            await Ctx.Errors.HandleAsync(ex, "pairing-code");
            return;
        }

        // When a typed code is requested but a different kind comes back, the result is treated as
        // unsupported and the displayed code is cleared.
        if (kind is not null && code.Kind != kind)
        {
            PairingCode = null;
            PairingQr = null;
            GarsonSetupQr = null;
            Message = "Bu sunucu sürümü QR ile eşleştirmeyi henüz desteklemiyor. Pelrito'yu güncelleyin ya da cihazda \"Adres yazarak bağlan\" yolunu kullanın.";
            return;
        }

        PairingCode = code;
        // Both QR images are rendered with the same arguments, so they appear at matching sizes.
        PairingQr = QrImage.RenderFitted(code.Qr, 280, 4, 6);
        GarsonSetupQr = (code.GarsonSetupQr is { Length: > 0 })
            ? QrImage.RenderFitted(code.GarsonSetupQr, 280, 4, 6)
            : null;
        // For device codes with no server URL in the response, a no-network-address warning is
        // shown; otherwise any old message is cleared.
        Message = kind is not null && (code.ServerUrls is null || code.ServerUrls.Count == 0)
            ? "Bu bilgisayarın ağ adresi bulunamadı. Kasayı Wi-Fi ya da kabloyla ağa bağlayıp yeniden deneyin; QR yerine cihazda \"Kodu elle gir\" de kullanılabilir."
            : null;
    }

    [RelayCommand]
    private async Task UnlockDeviceAsync(DeviceDto? d)
    {
        // Only locked devices can be unlocked; the list reloads only when the unlock call
        // succeeded.
        if (d is null || !d.IsLocked) return;
        if (await Run(async ct =>
        {
            await Ctx.Api.UnlockDeviceAsync(d.Id, ct);
        }))
        {
            await Run(LoadAsync);
            Message = string.Format(Strings.Admin_DeviceUnlocked, d.Name);
        }
    }
}
