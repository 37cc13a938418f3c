/*
 * Backs the admin settings page, which edits two groups of values: server-wide settings and
 * preferences for this machine only. LoadAsync fetches the server settings into _loaded and the
 * bound fields, and SaveServerAsync sends them back through a PIN approval. The local preferences
 * are read from ISettingsStore in the constructor and written back by SaveLocalAsync.
 * SaveServerAsync does nothing until a load has set _loaded, because values this page cannot edit
 * are copied from it. The theme is applied at once, but density and look changes wait for a
 * restart, which the save message says.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Settings;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Themes;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Ayarlar bölümü — sunucu tarafı (küme geneli) + bu makineye özel (yerel).</summary>
public sealed partial class SettingsAdminSection : AdminSection
{
    private readonly ISettingsStore _local;
    private readonly IThemeService _theme;

    /// <summary>
    /// Last server snapshot, from LoadAsync or from a completed save; it supplies CurrencyCode and
    /// ApprovalRequiredPermissions, which the page does not edit.
    /// </summary>
    private SettingsDto? _loaded;

    [ObservableProperty] private string _restaurantName = string.Empty;
    [ObservableProperty] private bool _serviceChargeEnabled;
    /// <summary>
    /// Held as text so the box can show Turkish decimals; SaveServerAsync parses it and clamps it
    /// to 0–100.
    /// </summary>
    [ObservableProperty] private string _serviceChargePercent = "0";
    [ObservableProperty] private int _businessDayStartHour = 5;
    [ObservableProperty] private bool _requireCashSession = true;
    [ObservableProperty] private string _registerName = "Kasa 1";
    [ObservableProperty] private string? _receiptHeader;
    [ObservableProperty] private string? _receiptFooter;
    [ObservableProperty] private int _pinMaxAgeDays = 90;
    [ObservableProperty] private string? _closingTime;
    [ObservableProperty] private bool _stockAdjustNeedsApproval;

    [ObservableProperty] private int _idleLockMinutes;
    [ObservableProperty] private bool _isDark;
    [ObservableProperty] private bool _softwareRender;
    [ObservableProperty] private bool _showProductPhotos;
    [ObservableProperty] private bool _touchDensity;

    /// <summary>
    /// Changing Look also raises change notices for the three radio-style properties below.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NewLook), nameof(ClassicLook), nameof(SimpleLook))]
    private AppLook _look;

    public SettingsAdminSection(PageContext ctx, Func<Func<CancellationToken, Task>, Task<bool>> run,
        ISettingsStore local, IThemeService theme)
        : base(Strings.Admin_Settings, "\uE713", ctx, run)
    {
        // Local values are assigned to the backing fields, so no change notices or On…Changed
        // hooks run during construction.
        _local = local;
        _theme = theme;
        _idleLockMinutes = local.Current.IdleLockMinutes;
        _isDark = ThemeChoice.Effective(local.Current) == ThemeKind.Dark;
        _softwareRender = local.Current.RenderMode == RenderModeSetting.Software;
        _showProductPhotos = local.Current.ShowProductPhotos;
        _touchDensity = local.Current.ScreenDensity == ScreenDensity.Touch;
        // A look that was never saved (null) becomes the enum's default value.
        _look = local.Current.AppLook.GetValueOrDefault();
    }

    public string DarkThemeLabel => LookChoice.IsYeni ? "Gece teması (koyu)" : Strings.Admin_DarkTheme;

    public bool NewLook
    {
        get => Look == AppLook.Yeni;
        // False is ignored, so unchecking one radio button does not clear Look; the button that is
        // checked sets it.
        set { if (value) Look = AppLook.Yeni; }
    }

    public bool ClassicLook
    {
        get => Look == AppLook.Klasik;
        set { if (value) Look = AppLook.Klasik; }
    }

    public bool SimpleLook
    {
        get => Look == AppLook.Sade;
        set { if (value) Look = AppLook.Sade; }
    }

    /// <summary>
    /// Inverse view of TouchDensity for a two-way radio pair; OnTouchDensityChanged keeps its
    /// binding current.
    /// </summary>
    public bool NormalDensity
    {
        get => !TouchDensity;
        set => TouchDensity = !value;
    }

    partial void OnTouchDensityChanged(bool value) => OnPropertyChanged(nameof(NormalDensity));

    /// <summary>
    /// Gates the server save and the server change; local preferences need no permission.
    /// </summary>
    public bool CanEditServerSettings => Ctx.Session.Has(Permission.ManageSettings);

    public string StockAdjustPinLabel => "Stok kartından düzeltmede PIN iste";

    public string ClosingTimeTitle => "Gün sonu";
    public string ClosingTimeLabel => "Kapanış saati (ör. 23:30)";
    public string ClosingTimeHint =>
        "Boş bırakılırsa hatırlatma son satıştan 1 saat sonra çıkar.";

    /// <summary>
    /// Shows "-" when no server address is stored.
    /// </summary>
    public string ServerUrl => _local.Current.ServerUrl ?? "-";
    public string? Fingerprint => _local.Current.CertificateSha256;

    protected override async Task LoadAsync(CancellationToken ct)
    {
        var settings = await Ctx.Api.GetSettingsAsync(ct);
        _loaded = settings;
        RestaurantName = settings.RestaurantName;
        ServiceChargeEnabled = settings.ServiceChargeEnabled;
        // Formatted with the Turkish culture and at most two decimals, so 12.5 is shown as "12,5".
        ServiceChargePercent = settings.DefaultServiceChargePercent.ToString("0.##", Money.Turkish);
        BusinessDayStartHour = settings.BusinessDayStartHour;
        RequireCashSession = settings.RequireOpenCashSessionForPayment;
        RegisterName = settings.DefaultRegisterName;
        ReceiptHeader = settings.ReceiptHeader;
        ReceiptFooter = settings.ReceiptFooter;
        PinMaxAgeDays = settings.PinMaxAgeDays;
        ClosingTime = settings.ClosingTime;
        StockAdjustNeedsApproval = settings.StockAdjustNeedsApproval;
    }

    [RelayCommand] private async Task SaveServerAsync()
    {
        // If no load has happened, or the user lacks the permission, nothing is sent.
        if (_loaded is null || !CanEditServerSettings) return;
        var closingTime = ClosingTime?.Trim() ?? "";
        // An empty or whitespace-only closing time is allowed and is sent as ""; any other text
        // must parse or the save stops with a message.
        if (closingTime.Length > 0 && !DayCloseReminder.TryParseClosingTime(closingTime, out _))
        {
            Message = "Kapanış saatini SS:dd biçiminde girin (ör. 23:30).";
            return;
        }

        Money.TryParse(ServiceChargePercent, out var pct);
        // Out-of-range input is clamped, not rejected: a percent of 150 is sent as 100, a start
        // hour of 25 as 23, and a PIN age of 5000 days as 3650.
        var req = new UpdateSettingsRequest
        {
            RestaurantName = RestaurantName.Trim(), CurrencyCode = _loaded.CurrencyCode,
            ServiceChargeEnabled = ServiceChargeEnabled, DefaultServiceChargePercent = Math.Clamp(pct, 0, 100),
            BusinessDayStartHour = Math.Clamp(BusinessDayStartHour, 0, 23),
            RequireOpenCashSessionForPayment = RequireCashSession, DefaultRegisterName = RegisterName.Trim(),
            ReceiptHeader = ReceiptHeader, ReceiptFooter = ReceiptFooter,
            PinMaxAgeDays = Math.Clamp(PinMaxAgeDays, 0, 3650),
            ApprovalRequiredPermissions = _loaded.ApprovalRequiredPermissions.ToList(),
            ClosingTime = closingTime,
            StockAdjustNeedsApproval = StockAdjustNeedsApproval,
        };

        var saved = await Run(async ct =>
        {
            // The update runs through the approval flow, which supplies a PIN to the API call;
            // _loaded is replaced only when the approval completes.
            var result = await Ctx.Approvals.RunAsync(Permission.ManageSettings, Strings.Admin_Settings, pin => Ctx.Api.UpdateSettingsAsync(req, pin, ct));
            if (result.Completed) _loaded = result.Value;
        });
        if (saved) Saved();
    }

    [RelayCommand] private async Task SaveLocalAsync()
    {
        var theme = IsDark ? ThemeKind.Dark : ThemeKind.Light;
        // Starts from the current stored settings with the chosen theme applied, then overrides
        // the other local fields; the idle lock is clamped to 0–120 minutes.
        await _local.SaveAsync(ThemeChoice.With(_local.Current, theme) with
        {
            IdleLockMinutes = Math.Clamp(IdleLockMinutes, 0, 120),
            RenderMode = SoftwareRender ? RenderModeSetting.Software : RenderModeSetting.Hardware,
            ShowProductPhotos = ShowProductPhotos,
            ScreenDensity = TouchDensity ? ScreenDensity.Touch : ScreenDensity.Normal,
            AppLook = LookToSave(),
        });
        // The theme takes effect at once; density and look are only persisted here.
        _theme.Apply(theme);
        // A restart note is added when the saved density differs from the density in use
        // (DensityChoice.Current); the look check below works the same way.
        Message = (TouchDensity ? ScreenDensity.Touch : ScreenDensity.Normal) == DensityChoice.Current
            ? Strings.Admin_LocalSaved : $"{Strings.Admin_LocalSaved} Ekran yoğunluğu uygulama yeniden başlatılınca geçerli olur.";
        if (Look != LookChoice.Current)
        {
            Message += " Görünüm programı yeniden başlatınca geçerli olur.";
        }
    }

    /// <summary>
    /// Keeps AppLook null when nothing was saved before and Klasik is still selected. Otherwise the
    /// selection is stored, including Klasik once a look has been saved.
    /// </summary>
    private AppLook? LookToSave()
        => _local.Current.AppLook is { } persisted || Look != AppLook.Klasik
            ? Look
            : null;

    [RelayCommand] private async Task ChangeServerAsync()
    {
        if (!CanEditServerSettings) return;
        // Asks for a danger-style confirmation, then navigates to the setup screen only when the
        // user confirms.
        if (await Ctx.Dialogs.ConfirmAsync(Strings.Admin_ChangeServer, Strings.Admin_ChangeServerConfirm, danger: true))
        {
            await Ctx.Navigator.ToSetupAsync();
        }
    }

}
