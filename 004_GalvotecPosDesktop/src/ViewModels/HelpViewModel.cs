/*
 * Builds the help page's system-information rows and support actions. Each navigation runs
 * RefreshAsync, which collects local facts (version, device, server URL, licence state, OS and
 * render mode) and, where reachable, server and licence details from the API, then publishes the
 * whole list at once through Rows. SupportText and CopySupportInfo turn the current Rows into
 * plain text for the clipboard. The remaining commands open contact links or the image licence
 * file, show shortcuts, or navigate back.
 */
using System.IO;
using System.Text;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Update;
using Galvotec.Pos.Desktop.ViewModels.Admin;

namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>F1 Destek.</summary>
public sealed partial class HelpViewModel(
    PageContext ctx,
    IDeviceCredentialStore device,
    ISettingsStore settings,
    ILicenseState license,
    IClipboardService clipboard,
    IShellLauncher launcher,
    StartupOptions options) : PageViewModel(ctx)
{
    private readonly IDeviceCredentialStore _device = device;
    private readonly ISettingsStore _settings = settings;
    private readonly ILicenseState _license = license;
    private readonly IClipboardService _clipboard = clipboard;
    private readonly IShellLauncher _launcher = launcher;
    private readonly StartupOptions _options = options;

    [ObservableProperty]
    private IReadOnlyList<InfoRow> _rows = [];
    [ObservableProperty]
    private string? _message;

    public override string Title => Strings.Help_Title;

    /// <summary>Support phone number.</summary>
    public string Phone => "+90 555 000 00 00";
    /// <summary>Support e-mail address.</summary>
    public string Email => "info@support.example";
    public string Hours => "Hafta içi 09:00–18:00";

    /// <summary>Display version resolved from the assembly informational version.</summary>
    public static string AppVersion { get; } =
        System.Reflection.CustomAttributeExtensions.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>(
            typeof(HelpViewModel).Assembly)?.InformationalVersion
        ?? typeof(HelpViewModel).Assembly.GetName().Version?.ToString(3) ?? "0";

    /// <summary>Normalized version for the "A.B.C" label in the system section.</summary>
    public static string AppVersionShort { get; } = UpdateReminderPolicy.ShortVersion(AppVersion);

    /// <summary>
    /// Rows are rebuilt on every visit, so the page never shows values from an earlier visit.
    /// </summary>
    public override Task OnNavigatedToAsync() => RefreshAsync();

    [RelayCommand]
    private async Task RefreshAsync()
    {
        var rows = new List<InfoRow>
        {
            new(Strings.Help_App, $"Lokmo Kasa {AppVersion}" + (_options.Demo ? " (demo)" : string.Empty)),
            new(Strings.Help_ProgramVersion, AppVersion),
        };

        // The third argument is set only when no device credential exists. The unreachable-server,
        // version-mismatch and licence-band rows use the same flag.
        rows.Add(new InfoRow(Strings.Help_Device,
            _device.Current is { } c ? $"{c.DeviceName} · {c.DeviceId}" : Strings.Help_DeviceNotRegistered, _device.Current is null));
        rows.Add(new InfoRow(Strings.Help_Server, _settings.Current.ServerUrl ?? "-"));

        // Any failure except cancellation becomes an "unreachable" row instead of aborting the
        // page. A cancelled PageToken still propagates.
        try
        {
            var info = await Ctx.Api.GetServerInfoAsync(PageToken);
            rows.Add(new InfoRow(Strings.Help_ServerVersion, $"{info.Version} · {info.RestaurantName} · {info.BusinessDate.ToString("dd.MM.yyyy", Money.Turkish)}"));
            // Build metadata after '+' and a pre-release tag after '-' are stripped before the
            // ordinal comparison, so "1.4.2-beta+abc" compares as "1.4.2". No mismatch row is
            // added when the server reports no ProductVersion.
            if (info.ProductVersion is not null && !string.Equals(info.ProductVersion, AppVersion.Split('+')[0].Split('-')[0], StringComparison.Ordinal))
                rows.Add(new InfoRow(Strings.Help_VersionMismatch, string.Format(Strings.Help_VersionMismatchText, AppVersion, info.Version), true));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            rows.Add(new InfoRow(Strings.Help_ServerVersion, Strings.Help_ServerUnreachable, true));
        }

        // The licence message is appended after a dash only when it is not blank. ShowBand sets
        // the row's flag.
        rows.Add(new InfoRow(Strings.Help_License,
            LicenseDisplay.StateText(_license.State) + (string.IsNullOrWhiteSpace(_license.Message) ? string.Empty : " — " + _license.Message),
            _license.ShowBand));
        if (Ctx.Session.IsAuthenticated)
        {
            // A failed licence-detail call is ignored and its row is simply omitted. The user row
            // below is still added.
            try
            {
                var lic = await Ctx.Api.GetLicenseStatusAsync(PageToken);
                rows.Add(new InfoRow(Strings.Help_LicenseDetail,
                    $"{lic.Edition ?? "-"} · {lic.Serial ?? "-"} · {string.Join(", ", lic.Modules.Select(m => ModuleNames.Display(m.Module, m.DisplayName)))}"));
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { }
            // If User is null, the null parts concatenate as empty text, giving " ()".
            rows.Add(new InfoRow(Strings.Help_User, Ctx.Session.User?.Name + " (" + Ctx.Session.User?.RoleName + ")"));
        }
        // A WPF rendering tier is stored in the high word of Tier, so a shifted value of 0 means
        // no hardware acceleration. A Software render-mode setting also reports software.
        rows.Add(new InfoRow(Strings.Help_Windows, $"{System.Runtime.InteropServices.RuntimeInformation.OSDescription} · .NET {Environment.Version} · {(System.Windows.Media.RenderCapability.Tier >> 16 == 0 || _settings.Current.RenderMode == RenderModeSetting.Software ? Strings.Help_RenderSoftware : Strings.Help_RenderHardware)}"));
        rows.Add(new InfoRow(Strings.Help_Time, DateTimeOffset.Now.ToString("dd.MM.yyyy HH:mm:ss zzz", Money.Turkish)));
        // Assigning a new list only after all awaits lets bindings see one complete set, never a
        // partly filled one.
        Rows = rows;
    }

    /// <summary>Support-safe plain text: version, device, server, license — never tokens or PINs.</summary>
    public string SupportText()
    {
        var sb = new StringBuilder();
        sb.AppendLine(Strings.Help_SupportTextHeader);
        // This reads the current Rows, so before the first refresh the text holds only the header
        // line.
        foreach (var r in Rows)
            sb.Append(r.Name).Append(": ").AppendLine(r.Value);
        return sb.ToString();
    }

    /// <summary>
    /// The message reflects whether the clipboard write succeeded, not just that the command ran.
    /// </summary>
    [RelayCommand]
    private void CopySupportInfo() => Message = _clipboard.TrySetText(SupportText()) ? Strings.Help_Copied : Strings.Help_CopyFailed;

    /// <summary>Product image library notice — AI-generated stock that ships with the app (default folder).</summary>
    public static string ImageLibraryNotice =>
        "Ürün görsel kütüphanesi (Yönetim → Menü → Görsel seç): GALVOTEC tarafından RealVisXL V5.0 modeliyle üretilmiş markasız görseller. Model lisansı CreativeML Open RAIL++-M; lisans metni program klasöründe Assets\\UrunGorselleri\\LICENSE-CreativeML-OpenRAIL-M.md (özet: LISANS.md).";

    /// <summary>Path of the generator's CreativeML OpenRAIL-M license file beside the shipped images.</summary>
    public static string ImageLicensePath =>
        Path.Combine(ProductImageLibrary.DefaultDirectory, "LICENSE-CreativeML-OpenRAIL-M.md");

    /// <summary>
    /// The file is checked on every read, so a file added or removed while the app runs is noticed.
    /// </summary>
    public bool HasImageLicense => File.Exists(ImageLicensePath);

    [RelayCommand]
    private void OpenImageLicense()
    {
        // The check keeps the launcher from being asked to open a path that is missing.
        if (HasImageLicense)
            _launcher.Open(ImageLicensePath);
    }

    [RelayCommand]
    private void OpenWhatsApp() => _launcher.Open("https://wa.me/905550000000");

    [RelayCommand]
    private void OpenMail() => _launcher.Open("mailto:info@support.example?subject=Lokmo%20Kasa%20destek");

    [RelayCommand]
    private Task ShowShortcutsAsync() => Ctx.Dialogs.ShowShortcutsAsync();

    /// <summary>
    /// Authenticated users return to the floor view; everyone else goes to login.
    /// </summary>
    [RelayCommand]
    private Task BackAsync() => Ctx.Session.IsAuthenticated ? Ctx.Navigator.ToFloorAsync() : Ctx.Navigator.ToLoginAsync();

    public override bool HandleShortcut(System.Windows.Input.Key key, System.Windows.Input.ModifierKeys modifiers)
    {
        // Only a bare Escape counts, so Escape with Ctrl, Shift or Alt falls through to other
        // handlers.
        if (modifiers == System.Windows.Input.ModifierKeys.None && key == System.Windows.Input.Key.Escape)
        {
            // Navigation is started without awaiting, because the shortcut handler must return
            // synchronously; returning true marks the key as handled.
            _ = BackAsync();
            return true;
        }
        return false;
    }
}
