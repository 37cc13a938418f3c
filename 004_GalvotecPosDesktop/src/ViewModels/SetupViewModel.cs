/*
 * Drives the screen that links this terminal to a main register. On arrival it tries any saved
 * address, then scans the network in the background and merges each result into Found. Selecting a
 * candidate resets code and error state and starts a pairing-support check, whose answer decides
 * whether CanConnect needs a six-digit code, no code, or stays false. ConnectAsync then pairs
 * locally, pairs by code with fingerprint confirmation, or re-probes a legacy server, and each
 * successful path saves the address and fingerprint before navigating to the startup check.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Http;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Setup;
using Galvotec.Pos.Desktop.Services.Startup;

namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>
/// "Ana kasaya bağlan" ekranı. Açılınca ağ taranır ve bulunanlar liste doldukça
/// eklenir. Seçilen ana kasaya <b>kısa eşleştirme koduyla</b> bağlanılır; kodla
/// eşleştirmeyi desteklemeyen eski ana kasalara kodsuz bağlanılır.
/// </summary>
public sealed partial class SetupViewModel : PageViewModel
{
    /// <summary>Eşleştirme kodunun hane sayısı.</summary>
    public const int CodeLength = 6;

    private readonly ISettingsStore _settings;
    private readonly IServerDiscovery _discovery;
    private readonly IDeviceCredentialStore _device;
    /// <summary>
    /// Falls back to a new TerminalPairing when none is injected, so it is never null after
    /// construction.
    /// </summary>
    private readonly ITerminalPairing _pairing;
    /// <summary>
    /// Optional: without it UseThisComputerAsync returns at once and does nothing.
    /// </summary>
    private readonly IStartupProbe? _probe;
    private readonly IShellLauncher? _launcher;
    /// <summary>
    /// Replaced on every scan and linked to PageToken, so both leaving the page and a second scan
    /// command can stop the running scan.
    /// </summary>
    private CancellationTokenSource? _scanCts;

    /// <summary>Tarayıcının ham çıktısı; görünen liste bundan türetilir (birleştirme).</summary>
    private readonly List<DiscoveredServer> _raw = new();

    /// <summary>
    /// Rebuilt from scratch by Add each time a new server arrives, so item instances change even
    /// when the same server stays listed.
    /// </summary>
    public ObservableCollection<ServerCandidate> Found { get; } = new();

    /// <summary>
    /// Changing the selection runs OnSelectedChanged, which clears Code, Error and PairingSupported
    /// and may start a new support check.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection), nameof(ShowCode), nameof(ShowLegacyHint),
        nameof(CanConnect), nameof(TechnicalText), nameof(SelectedIsSetupPending))]
    private ServerCandidate? _selected;

    /// <summary>Seçili adayın eşleştirme yetkinliği. null = henüz denetlenmedi.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCode), nameof(ShowLegacyHint), nameof(CanConnect))]
    private bool? _pairingSupported;

    /// <summary>
    /// Holds the address in host or host:port form for display; CandidateUrls and Normalize turn it
    /// back into full URLs.
    /// </summary>
    [ObservableProperty] private string _serverUrl;
    [ObservableProperty] private bool _showManual;
    [ObservableProperty] private bool _isScanning;
    [ObservableProperty] private int _scanPercent;
    [ObservableProperty] private string? _status;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _technicalDetail;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TechnicalToggleText))]
    private bool _showTechnical;

    /// <summary>6 haneli eşleştirme kodu; bağlanmak için içindeki rakam sayısı denetlenir.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConnect))]
    private string _code = string.Empty;

    /// <summary>
    /// Besides showing progress, this blocks CanConnect, so Enter cannot start a second connection
    /// while one is running.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConnect))]
    private bool _isConnecting;

    public SetupViewModel(
        PageContext ctx,
        ISettingsStore settings,
        IServerDiscovery discovery,
        IDeviceCredentialStore device,
        ITerminalPairing? pairing = null,
        IStartupProbe? probe = null,
        IShellLauncher? launcher = null) : base(ctx)
    {
        _settings = settings;
        _discovery = discovery;
        _device = device;
        _pairing = pairing ?? new TerminalPairing();
        _probe = probe;
        _launcher = launcher;
        var url = settings.Current.ServerUrl;
        // First picks the saved address if it is not local, otherwise the machine default. The
        // next statement reads that result back through ServerUrl and shortens it with HostOf, or
        // blanks it if it is local.
        _serverUrl = url is not null && !StartupProbe.IsLocalAddress(url) ? url : MachineDefaults.ReadServerUrl();
        // Yerel adres gösterilmez; kayıtlı adres host (ya da host:port) olarak gösterilir.
        _serverUrl = ServerUrl is not null && !StartupProbe.IsLocalAddress(ServerUrl)
            ? HostOf(ServerUrl)
            : string.Empty;
    }

    public override string Title => "Ana kasaya bağlan";

    /// <summary>Bir ana kasa seçili mi.</summary>
    public bool HasSelection => Selected is not null;

    /// <summary>Seçili ana kasada ilk kurulum henüz yapılmamış mı.</summary>
    public bool SelectedIsSetupPending => Selected?.SetupRequired == true && Selected?.IsThisComputer != true;

    /// <summary>Kod kutusu yalnız terminal ana kasaya kodla eşleştirilecekse gösterilir.</summary>
    public bool ShowCode => Selected is { IsThisComputer: false, SetupRequired: false } && PairingSupported == true;

    /// <summary>Eski ana kasa kodsuz bağlantı kabul ettiği için kod sorulmaz — yalnız
    /// neden istenmediği bu tek satırda açıklanır.</summary>
    public bool ShowLegacyHint => Selected is { IsThisComputer: false, SetupRequired: false } && PairingSupported == false;

    /// <summary>
    /// Raised by hand from OnIsScanningChanged and Add, because Found.Count changes don't notify by
    /// themselves.
    /// </summary>
    public bool HasNoResults => !IsScanning && Found.Count == 0;
    public string TechnicalToggleText => ShowTechnical ? "Teknik ayrıntıyı gizle" : "Teknik ayrıntı";

    /// <summary>
    /// The code rule counts digits only, so "12 34 56" passes with six digits. With
    /// PairingSupported still null (check pending), a remote candidate cannot connect. A
    /// setup-pending server or a fingerprint mismatch always blocks it.
    /// </summary>
    public bool CanConnect => Selected is not null && !IsConnecting && Selected switch
    {
        { IsThisComputer: true } => true,
        { SetupRequired: false } when !FingerprintMismatch(Selected.Primary) => PairingSupported switch
        {
            true => Code.Count(char.IsDigit) == CodeLength,
            false => true,
            _ => false,
        },
        _ => false,
    };

    public string? TechnicalText
    {
        get
        {
            // Returns null rather than an empty string when there is no selection and no detail,
            // so the view can treat "nothing to show" separately.
            var lines = new List<string>();
            if (Selected is { } s)
            {
                lines.Add($"Sunucu: {s.Info.RestaurantName} · sürüm {s.Info.Version}");
                lines.Add($"Adresler: {string.Join(", ", s.Addresses)}");
                if (s.Primary.ObservedCertificateSha256 is { } fingerprint)
                    lines.Add("Sertifika parmak izi: " + Group(fingerprint));
                lines.Add(PairingSupported switch
                {
                    true => "Eşleştirme: kodla (doğrulanmış kanal)",
                    false => "Eşleştirme: eski sunucu — yönetici PIN'iyle cihaz kaydı",
                    null => "Eşleştirme: denetleniyor",
                });
            }
            if (!string.IsNullOrWhiteSpace(TechnicalDetail))
                lines.Add($"Ayrıntı: {TechnicalDetail}");
            return lines.Count == 0 ? null : string.Join(Environment.NewLine, lines);
        }
    }

    /// <summary>
    /// Resets are done before the null check so deselecting also clears stale code and errors. Only
    /// the first matching error is shown: setup-pending wins over fingerprint mismatch.
    /// </summary>
    partial void OnSelectedChanged(ServerCandidate? value)
    {
        Error = null;
        Code = string.Empty;
        PairingSupported = null;
        if (value is null) return;
        if (value.SetupRequired && !value.IsThisComputer)
            Error = "Ana kasada ilk kurulum henüz yapılmamış. Önce ana kasa bilgisayarında Lokmo'yu açıp kurulumu tamamlayın.";
        else if (FingerprintMismatch(value.Primary))
            Error = "Ana kasa doğrulanamadı; bağlantı kurulmadı. Ağınızda araya giren bir cihaz olabilir. Destek ekibimize ulaşın.";
        // The check is started without awaiting; CheckPairingSupportAsync itself drops its result
        // if the selection has moved on.
        if (!value.IsThisComputer)
            _ = CheckPairingSupportAsync(value);
    }

    partial void OnIsScanningChanged(bool value) => OnPropertyChanged(nameof(HasNoResults));

    partial void OnTechnicalDetailChanged(string? value) => OnPropertyChanged(nameof(TechnicalText));

    /// <summary>Seçilince ana kasanın kodla eşleştirmeyi destekleyip desteklemediği denetlenir.</summary>
    private async Task CheckPairingSupportAsync(ServerCandidate candidate)
    {
        // Cancellation leaves PairingSupported at null. A null answer from the service is stored
        // as false, which makes the candidate follow the legacy, codeless path.
        bool? supported;
        try { supported = await _pairing.IsSupportedAsync(candidate.Url, PageToken); }
        catch (OperationCanceledException) { return; }
        // Compares by reference, so a re-created instance with the same key (see Add) also
        // discards this answer.
        if (!ReferenceEquals(Selected, candidate)) return;  // kullanıcı başka şeye geçti
        PairingSupported = supported ?? false;
    }

    /// <summary>Sayfa gözükür gözükmez ağ taranıyor — müşteri bir şey yazmadan.
    /// Adres zaten kayıtlıysa önce o denenir.</summary>
    public override async Task OnNavigatedToAsync()
    {
        // The saved address is probed and selected first, and the scan starts only after that
        // probe finishes.
        if (!string.IsNullOrWhiteSpace(ServerUrl)) await TestAsync();
        // Tarama arka planda sürer.
        _ = ScanAsync();
    }

    public override void OnNavigatedFrom()
    {
        // Stops a running scan; its ScanAsync finally block still resets IsScanning and Status.
        _scanCts?.Cancel();
        base.OnNavigatedFrom();
    }

    [RelayCommand]
    private async Task ScanAsync()
    {
        // Invoking the command while a scan runs acts as a stop button: it cancels and returns,
        // leaving cleanup to the running call.
        if (IsScanning) { _scanCts?.Cancel(); return; }
        Error = null;
        IsScanning = true;
        ScanPercent = 0;
        Status = "Ağda ana kasa aranıyor…";
        _scanCts = CancellationTokenSource.CreateLinkedTokenSource(PageToken);
        try
        {
            // Progress<T> posts callbacks to the synchronization context captured here, so Add and
            // ScanPercent updates run there, not on the Task.Run thread.
            var found = new Progress<DiscoveredServer>(Add);
            var progress = new Progress<int>(p => ScanPercent = p);
            await Task.Run(() => _discovery.ScanAsync(found, progress, _scanCts.Token));
        }
        catch (OperationCanceledException) { }
        finally
        {
            IsScanning = false;
            Status = null;
            // The "not found" message is set only if no other error is already shown. A single
            // result is auto-selected, but only when the user has not picked anything yet.
            if (Found.Count == 0 && Error is null)
                Error = "Ağda ana kasa bulunamadı. Ana kasanın açık olduğundan emin olun ya da adresi kendiniz girin.";
            else if (Found.Count == 1 && Selected is null)
                Selected = Found[0];
        }
    }

    internal void Add(DiscoveredServer server)
    {
        // Duplicates are detected by raw URL, ignoring case, so the same server reached via two
        // URLs stays in _raw and is combined by DiscoveryResults.Merge instead.
        if (_raw.Any(r => string.Equals(r.Url, server.Url, StringComparison.OrdinalIgnoreCase))) return;
        _raw.Add(server);
        // The key is captured before the list is cleared, because Clear and re-fill replace every
        // candidate instance.
        var selectedKey = Selected?.Key;
        var merged = DiscoveryResults.Merge(_raw);
        Found.Clear();
        foreach (var m in merged) Found.Add(m);
        OnPropertyChanged(nameof(HasNoResults));
        // Liste yeniden kurulunca seçim aynı anahtarlı yeni örneğe taşınır; eşleştirme
        // durumu ve yazılmış kod korunur.
        if (selectedKey is not null)
        {
            var sticky = Found.FirstOrDefault(c => c.Key == selectedKey);
            if (sticky is not null && !ReferenceEquals(sticky, Selected))
            {
                // Re-assigning Selected triggers OnSelectedChanged, which blanks PairingSupported
                // and Code; saving them first and writing them back afterwards keeps what the user
                // typed. A fresh support check is still started for the new instance.
                var supported = PairingSupported;
                var kept = Code;
                Selected = sticky;
                PairingSupported = supported;
                Code = kept;
            }
        }
        // Tarama geç sonuç getirebilir — o zamana kadar yazılmış bir "bulunamadı" mesajı
        // artık yanlış.
        if (Error == "Ağda ana kasa bulunamadı. Ana kasanın açık olduğundan emin olun ya da adresi kendiniz girin.")
            Error = null;
    }

    [RelayCommand]
    private void Pick(ServerCandidate? candidate) => Selected = candidate;

    [RelayCommand]
    private void ToggleManual() => ShowManual = !ShowManual;

    [RelayCommand]
    private void ToggleTechnical() => ShowTechnical = !ShowTechnical;

    [RelayCommand]
    private void OpenSupport() => _launcher?.Open("https://wa.me/900000000000");

    /// <summary>El ile girilen adresi dener. Şema yazılmadıysa önce HTTPS, sonra HTTP
    /// denenir; ilk yanıt veren adres seçilir.</summary>
    [RelayCommand]
    private async Task TestAsync()
    {
        Error = null;
        TechnicalDetail = null;
        // Blank input returns before Status is set, so nothing visible changes beyond clearing
        // errors.
        var url = ServerUrl.Trim();
        if (url.Length == 0) return;
        Status = "Bağlanıyor…";
        try
        {
            DiscoveredServer? server = null;
            // Tries candidates in order and stops at the first server that answers. For bare input
            // this means HTTPS before HTTP.
            foreach (var candidate in CandidateUrls(url))
            {
                server = await _discovery.ProbeAsync(candidate, PageToken);
                if (server is not null) break;
            }
            if (server is null)
            {
                Error = "Bu adreste ana kasaya ulaşılamadı.";
                TechnicalDetail = string.Join(", ", CandidateUrls(url));
                return;
            }
            Add(server);
            // Searches by address instead of by the returned instance, because Add may have merged
            // the server into an existing candidate or skipped it as a duplicate.
            Selected = Found.FirstOrDefault(c => c.Addresses.Contains(server.Url, StringComparer.OrdinalIgnoreCase));
        }
        catch (OperationCanceledException) { return; }
        finally { Status = null; }
    }

    /// <summary>Şemasız girdi için https ve http adaylarını, şemalı girdi için yalnız
    /// kendisini üretir.</summary>
    internal static IReadOnlyList<string> CandidateUrls(string input)
    {
        var trimmed = input.Trim().TrimEnd('/');
        if (trimmed.Contains("://", StringComparison.Ordinal))
            return new[] { Normalize(trimmed) };

        return new[]
        {
            Normalize("https://" + trimmed),
            Normalize("http://"  + trimmed),
        };
    }

    /// <summary>Adresi şema://host:port biçimine getirir; port yazılmadıysa ana kasanın
    /// varsayılan portu kullanılır.</summary>
    internal static string Normalize(string url)
    {
        var trimmed = url.Trim().TrimEnd('/');
        // Bare hosts get https before parsing so Uri.TryCreate sees an absolute URL.
        if (!trimmed.Contains("://", StringComparison.Ordinal)) trimmed = $"https://{trimmed}";
        if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
        {
            var port = uri.IsDefaultPort && !trimmed.Contains($":{uri.Port}", StringComparison.Ordinal)
                ? 5150  // portsuz gelen adres → varsayılan port
                : uri.Port;
            return $"{uri.Scheme}://{uri.Host}:{port}";
        }
        // Unparseable input is returned trimmed (with the https prefix if it was added) instead of
        // throwing.
        return trimmed;
    }

    /// <summary>Adresin host kısmını verir; port varsayılandan farklıysa host:port olarak.</summary>
    private static string HostOf(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return url;
        return uri.Port == 5150 ? uri.Host : $"{uri.Host}:{uri.Port}";
    }

    /// <summary>HTTPS bağlantısında ana kasanın bildirdiği sertifika parmak izi,
    /// bağlantıda görülenle uyuşmuyorsa true döner.</summary>
    internal static bool FingerprintMismatch(DiscoveredServer s)
    {
        // Reports a mismatch only over HTTPS and only when both the advertised and the observed
        // hashes exist. HTTP or a missing hash counts as no mismatch.
        if (s.Url.StartsWith("https", StringComparison.OrdinalIgnoreCase)
            && s.Info.CertificateSha256 is { } recorded
            && s.ObservedCertificateSha256 is { } observed)
            return PosHttp.Normalize(recorded) != PosHttp.Normalize(observed);
        return false;
    }

    /// <summary>
    /// Example: a 10-character hash gives (10+3)/4 = 3 blocks of 4, 4 and 2 characters, as "ABCD
    /// 1234 EF". An empty string gives an empty result.
    /// </summary>
    private static string Group(string hex) =>
        string.Join(" ", Enumerable.Range(0, (hex.Length + 3) / 4)
            .Select(i => hex.Substring(i * 4, Math.Min(4, hex.Length - i * 4))));

    /// <summary>Bu bilgisayar ana kasaysa, bu bilgisayarda çalışan ana kasaya yerel
    /// olarak bağlanır.</summary>
    [RelayCommand]
    private async Task UseThisComputerAsync()
    {
        if (_probe is null) return;
        Error = null;
        // Setting IsConnecting makes CanConnect false for the whole attempt; finally always clears
        // it, including after cancellation.
        IsConnecting = true;
        try
        {
            var result = await _probe.PairLocalAsync(PageToken);
            if (!result.Success)
            {
                Error = "Bu bilgisayarda çalışan Lokmo sunucusu bulunamadı.";
                TechnicalDetail = result.Technical;
                return;
            }

            // The URL is dereferenced with ! on the assumption that a successful result always
            // carries one. Saving happens before navigation so the startup check reads the new
            // settings.
            await SaveServerAsync(result.ServerUrl!, result.CertificateSha256);
            await Ctx.Navigator.ToStartupCheckAsync();
        }
        catch (OperationCanceledException) { }
        finally { IsConnecting = false; }
    }

    [RelayCommand]
    private async Task ConnectAsync()
    {
        // Checks CanConnect again because the Enter shortcut and the command both reach this
        // point.
        if (!CanConnect || Selected is not { } target) return;

        // Bu makine ana kasaysa yerel bağlantı akışı kullanılır.
        if (target.IsThisComputer)
        {
            // Returns right after, so the local flow's own IsConnecting handling is not wrapped by
            // this method's.
            await UseThisComputerAsync();
            return;
        }

        Error = null;
        TechnicalDetail = null;
        IsConnecting = true;
        try
        {
            if (PairingSupported == true)
            {
                var result = await _pairing.PairAsync(
                    target.Url, Code, Environment.MachineName, PageToken,
                    ConfirmFingerprintAsync);
                switch (result.Outcome)
                {
                    case PairingOutcome.Paired:
                        // Order matters: SaveServerAsync may clear the device store when the URL
                        // changes, so the new device credential is saved only afterwards.
                        await SaveServerAsync(result.ServerUrl!, result.CertificateSha256);
                        await _device.SaveAsync(result.Device!, PageToken);
                        await Ctx.Navigator.ToStartupCheckAsync();
                        return;
                    case PairingOutcome.NotSupported:
                        // Ana kasa kodla eşleştirmeyi desteklemiyor: kodsuz akışa dönülür.
                        PairingSupported = false;
                        return;
                    case PairingOutcome.NoActiveCode:
                        Error = "Ana kasada etkin eşleştirme kodu yok. Yönetim → Cihazlar → \"Yeni kasa ekle\" ile kod alın.";
                        break;
                    case PairingOutcome.CodeInvalid:
                        Error = result.AttemptsLeft is > 0
                            ? $"Kod yanlış. {result.AttemptsLeft} deneme hakkı kaldı; ana kasadaki 6 haneli kodu kontrol edip yeniden yazın."
                            : "Kod yanlış. Ana kasadaki 6 haneli kodu kontrol edip yeniden yazın.";
                        // The code is cleared after an invalid or expired attempt so the user must
                        // type a fresh one. Other failures keep it.
                        Code = string.Empty;
                        break;
                    case PairingOutcome.CodeExpired:
                        Error = "Kodun süresi doldu, kod kullanıldı ya da çok kez yanlış girildi. Ana kasada Yönetim → Cihazlar → \"Yeni kasa ekle\" ile yeni kod alın.";
                        Code = string.Empty;
                        break;
                    case PairingOutcome.Rejected:
                        Error = $"Ana kasa bu kasayı eklemedi: {result.Message ?? "-"}";
                        break;
                    case PairingOutcome.VerifyFailed:
                        Error = "Ana kasa doğrulanamadı; bağlantı kurulmadı. Ağınızda araya giren bir cihaz olabilir. Destek ekibimize ulaşın.";
                        break;
                    case PairingOutcome.FingerprintRejected:
                        Error = "Güvenlik kodu ana kasadakiyle aynı değil; bağlantı kurulmadı ve kod kullanılmadı. 6 haneli kodu doğru yazdığınızdan emin olun. Bu bilgisayarın ana kasayla aynı ağda olduğunu kontrol edip yeniden deneyin. Sorun sürerse destek ekibimize ulaşın.";
                        break;
                    default:
                        Error = "Bu adreste ana kasaya ulaşılamadı.";
                        break;
                }
                // Every non-success outcome that breaks out of the switch ends here, attaching the
                // service's technical text.
                TechnicalDetail = result.Technical;
                return;
            }

            // Eski ana kasa için kodsuz eşleştirme.
            var server = await _discovery.ProbeAsync(target.Url, PageToken);
            if (server is null) { Error = "Bu adreste ana kasaya ulaşılamadı."; return; }
            // Rejects the server if its own hashes disagree, or if the certificate seen now
            // differs from the one seen when the candidate was found.
            if (FingerprintMismatch(server)
                || (target.Primary.ObservedCertificateSha256 is { } seen && server.ObservedCertificateSha256 != seen))
            {
                Error = "Ana kasa doğrulanamadı; bağlantı kurulmadı. Ağınızda araya giren bir cihaz olabilir. Destek ekibimize ulaşın.";
                return;
            }

            // A fingerprint is stored only for HTTPS. For HTTP, null is saved, replacing any older
            // value.
            await SaveServerAsync(server.Url, server.Url.StartsWith("https", StringComparison.OrdinalIgnoreCase) ? server.ObservedCertificateSha256 : null);
            await Ctx.Navigator.ToStartupCheckAsync();
        }
        catch (OperationCanceledException) { }
        finally { IsConnecting = false; }
    }

    /// <summary>Eşleştirme sırasında bu bilgisayarın gördüğü güvenlik kodunu gösterir ve
    /// ana kasadakiyle aynı olduğunu kullanıcıya onaylatır.</summary>
    private Task<bool> ConfirmFingerprintAsync(string shortCode, CancellationToken ct)
        => Ctx.Dialogs.ConfirmAsync(
            "Güvenlik kodunu karşılaştırın",
            $"Bu bilgisayarın gördüğü güvenlik kodu:\n\n{shortCode}\n\n" +
            "Ana kasadaki eşleştirme ekranında, 6 haneli kodun altında yazan güvenlik koduyla aynı mı?\n\n" +
            "Ana kasada güvenlik kodu görünmüyorsa önce ana kasayı güncelleyin.",
            "Evet, aynı",
            "Hayır, farklı");

    /// <summary>Bağlanılan adresi ve sertifika parmak izini kaydeder.</summary>
    private async Task SaveServerAsync(string url, string? certificateSha256)
    {
        var previous = _settings.Current.ServerUrl;
        // Writes a modified copy of the current settings, changing only the URL and certificate
        // hash.
        await _settings.SaveAsync(_settings.Current with { ServerUrl = url, CertificateSha256 = certificateSha256 });
        // Farklı ana kasaya geçilince eski cihaz kimliği silinir.
        if (!string.Equals(previous, url, StringComparison.OrdinalIgnoreCase))
            await _device.ClearAsync();
    }

    public override bool HandleShortcut(Key key, ModifierKeys modifiers)
    {
        // Enter starts a connection only when CanConnect allows it. F5 calls ScanAsync, which
        // starts a scan or stops a running one. Both return true to mark the key as handled.
        if (modifiers == ModifierKeys.None && key == Key.Enter && CanConnect) { ConnectAsync(); return true; }
        // F5: taramayı yinele.
        if (modifiers == ModifierKeys.None && key == Key.F5) { ScanAsync(); return true; }
        // Any other key or modifier combination is left to other handlers.
        return false;
    }
}
