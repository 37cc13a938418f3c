/*
 * Backs the license page of the admin screen by loading the license status from the server through
 * Ctx.Api and turning each LicenseStatusDto into display properties in ApplyStatus. Activation,
 * online refresh, reload and offline apply all pass their result to ApplyStatus, so rows, modules,
 * warnings and the trial strip follow the latest status received. Server work runs inside the Run
 * delegate given to the base class, and its bool result decides whether success messages are
 * shown. The purchase commands only open a payment page and set AwaitingPayment. CheckPaymentAsync
 * later asks the store flow whether the license changed and reloads the status. The offline flow
 * must start with CreateChallengeAsync, because ApplyOfflineAsync needs an existing Challenge.
 */
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Licensing;
using Galvotec.Pos.Desktop.ViewModels.Licensing;
using Galvotec.Pos.Desktop.Resources;
using QRCoder;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>"Lisans" bolumu: merkez sunucuyla kimlik, lisans turu, surum ve modul durumu, aktivasyon
/// anahtari, cevrimdisi dogrulama.</summary>
public sealed partial class LicenseAdminSection : AdminSection
{
    public LicenseAdminSection(PageContext ctx, Func<Func<CancellationToken, Task>, Task<bool>> run)
        : base(Strings.Admin_License, "\uE8D7", ctx, run)
    {
    }

    protected override bool AffectedByLicense => false;

    /// <summary>
    /// Only sessions holding the ManageSettings permission may activate.
    /// </summary>
    public bool CanActivate => Ctx.Session.Has(Permission.ManageSettings);

    /// <summary>Satın alma akışı; yoksa satın alma komutları hiçbir şey yapmaz.</summary>
    public IStorePurchaseFlow? Store { get; init; }

    /// <summary>
    /// Generated hook that runs whenever IsTrial changes; CanBuyTrial reads IsTrial, so its
    /// bindings must be told to re-read it.
    /// </summary>
    partial void OnIsTrialChanged(bool value)
    {
        OnPropertyChanged("CanRenew");
        OnPropertyChanged(nameof(CanBuyTrial));
    }

    /// <summary>
    /// Store is init-only, so after construction only IsTrial can change this value.
    /// </summary>
    public bool CanBuyTrial => Store is not null && IsTrial;

    /// <summary>
    /// Shows the date in local time with Turkish formatting, and "-" when there is no date.
    /// </summary>
    internal static string FormatDate(DateTime? d) => d is { } x
        ? x.ToLocalTime().ToString("dd.MM.yyyy", Money.Turkish)
        : "-";

    public IReadOnlyList<UpgradeOption> UpgradeOptions { get; } =
    [
        new("Professional", "Profesyonel"),
        new("Enterprise", "Kurumsal"),
    ];

    /// <summary>Yenileme: yenileme teklifiyle ödeme sayfasını açar.</summary>
    [RelayCommand]
    private async Task RenewAsync()
    {
        if (Store is null) return;
        // Captured by the lambda and set only when PurchaseAsync completes inside Run, so a failed
        // run leaves it false and no message is shown.
        var opened = false;
        await Run(async ct => opened = await Store.PurchaseAsync(c => Ctx.Api.GetRenewalQuoteAsync(c), ct));
        if (opened)
        {
            AwaitingPayment = true;
            Message = "Ödeme sayfası tarayıcıda açıldı. Ödemeyi tamamladıktan sonra \"Ödeme yaptım, kontrol et\" düğmesine basın.";
        }
    }

    /// <summary>Paket yükseltme (Professional|Enterprise): seçilen paketin teklifiyle ödeme sayfasını açar.</summary>
    [RelayCommand]
    private async Task UpgradeAsync()
    {
        if (Store is null) return;
        // The dialog lists UpgradeOptions by their Text; a null choice means it was cancelled.
        var choice = await Ctx.Dialogs.PickAsync("Paketi yükselt", UpgradeOptions, o => o.Text);
        if (choice is null) return;
        var opened = false;
        await Run(async ct => opened = await Store.PurchaseAsync(c => Ctx.Api.GetUpgradeQuoteAsync(choice.Edition, c), ct));
        if (opened)
        {
            AwaitingPayment = true;
            Message = "Ödeme sayfası tarayıcıda açıldı. Ödemeyi tamamladıktan sonra \"Ödeme yaptım, kontrol et\" düğmesine basın.";
        }
    }

    /// <summary>Deneme sürümünü satın alma sayfasını açar.</summary>
    [RelayCommand]
    private void BuyTrial()
    {
        // A null Store makes the comparison false, so nothing happens.
        if (Store?.OpenTrialPurchasePage() == true)
        {
            AwaitingPayment = true;
            Message = "Ödeme sayfası tarayıcıda açıldı. Ödemeyi tamamladıktan sonra \"Ödeme yaptım, kontrol et\" düğmesine basın.";
        }
    }

    /// <summary>Ödemeyi yaptım sonrası: ödemeyi denetler ve lisansı sunucudan yeniden yükler.</summary>
    [RelayCommand]
    private async Task CheckPaymentAsync()
    {
        if (Store is null) return;
        LicenseCheckOutcome? outcome = null;
        // If the payment check does not succeed inside Run, the status is not reloaded and no
        // message is set.
        if (!await Run(async ct => outcome = await Store.CheckAsync(ct))) return;
        // The status is reloaded whatever the outcome, but AwaitingPayment is cleared only when
        // the license actually changed, so the check button stays visible otherwise.
        await Run(LoadAsync);
        Message = outcome?.Changed == true
            ? Strings.Lic_Refreshed
            : "Ödeme henüz lisansınıza yansımadı. Birkaç dakika sonra yeniden deneyin.";
        if (outcome?.Changed == true)
            AwaitingPayment = false;
    }

    protected override async Task LoadAsync(CancellationToken ct)
    {
        var s = await Ctx.Api.GetLicenseStatusAsync(ct);
        ApplyStatus(s);
    }

    /// <summary>
    /// nowUtc lets a caller fix the current time for the remaining-days and renewal-days
    /// calculations; otherwise UtcNow is used.
    /// </summary>
    internal void ApplyStatus(LicenseStatusDto s, DateTime? nowUtc = null)
    {
        Status = s;
        License?.Update(s);
        Band = LicenseDisplay.BandOf(s);
        StateText = LicenseDisplay.StateText(s.State);
        MessageText = string.IsNullOrWhiteSpace(s.Message) ? null
            : DealerLicenseRules.HidePrices(s.Message);
        RemainingText = LicenseDisplay.RemainingText(
            LicenseDisplay.RemainingDays(s.ExpiresAt, s.LeaseExpiresAt, nowUtc ?? DateTime.UtcNow));
        // The third InfoRow argument flags a row. For example, terminals 3 / 3 is flagged, while a
        // MaxTerminals of 0 is never flagged.
        Rows =
        [
            new InfoRow(Strings.Lic_Mode, s.Mode == "Development" ? Strings.Lic_ModeDevelopment : s.Mode, s.Mode == "Development"),
            new InfoRow(Strings.Lic_Serial, s.Serial ?? "-"),
            new InfoRow(Strings.Lic_Tenant, s.TenantName ?? "-"),
            new InfoRow(Strings.Lic_Edition, s.Edition ?? "-"),
            new InfoRow(Strings.Lic_Type, TrialRules.LicenseTypeText(s.LicenseType, s.IsTrial)),
            new InfoRow(Strings.Lic_TerminalsLabel, $"{s.ActiveTerminals} / {s.MaxTerminals}", s.MaxTerminals > 0 && s.ActiveTerminals >= s.MaxTerminals),
            new InfoRow(Strings.Lic_Expires, FormatDate(s.ExpiresAt)),
            new InfoRow(Strings.Lic_Lease, FormatDate(s.LeaseExpiresAt), s.RefreshRecommended),
            new InfoRow(Strings.Lic_Remaining, RemainingText ?? "-"),
            new InfoRow(Strings.Lic_CheckedAt, s.CheckedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm", Money.Turkish)),
        ];
        var renewal = s.Renewal;
        if (renewal is not null)
        {
            // For example, RenewsAt five days ahead gives daysLeft 5, so the date row reads
            // "dd.MM.yyyy (5 gün)" and is flagged because 5 is at most 7. A daysLeft of 0 drops
            // the suffix and flags the status row.
            var daysLeft = DealerLicenseRules.DaysLeft(renewal.RenewsAt, nowUtc ?? DateTime.UtcNow);
            var renewalRows = new List<InfoRow>
            {
                new("Lisans durumu", DealerLicenseRules.StatusText(renewal, daysLeft),
                    DealerLicenseRules.IsSalesLocked(renewal) || (daysLeft is { } d && d <= 0)),
            };
            // Without a renewal date, daysLeft may be null, and the date row is left out.
            if (renewal.RenewsAt is not null)
                renewalRows.Add(new InfoRow("Yenileme tarihi",
                    DealerLicenseRules.FormatDate(renewal.RenewsAt) + (daysLeft is > 0 ? $" ({daysLeft} gün)" : ""),
                    daysLeft is <= 7));
            var dealerLine = DealerLicenseRules.DealerContact(renewal);
            if (dealerLine is not null)
                renewalRows.Add(new InfoRow("Yetkili bayi", dealerLine["Bayiniz: ".Length..]));
            // Renewal rows are placed ahead of the general license rows.
            Rows = [.. renewalRows, .. Rows];
        }
        // Every LicensedModule value gets a row, enabled when the status lists it. The display
        // name comes from the first matching module entry, if there is one.
        var enabled = s.Modules.Select(m => m.Module).ToHashSet();
        Modules = Enum.GetValues<LicensedModule>()
            .Select(m => new LicenseModuleRow(m, ModuleNames.Display(m, s.Modules.FirstOrDefault(x => x.Module == m)?.DisplayName), enabled.Contains(m)))
            .ToList();
        Warnings = DealerLicenseRules.HidePrices(s.Warnings);
        IsTrial = s.IsTrial;
        // A trial shows either the expired text or the days-left band, followed by the fixed note
        // about the info slip. A non-trial shows grace text only when GraceDaysLeft has a value;
        // otherwise null hides the strip.
        TrialText = s.IsTrial
            ? (s.State == LicenseStateCode.TrialExpired
                ? "Lokmo deneme süreniz doldu. Verileriniz korunuyor. Satın alarak kaldığınız yerden devam edin."
                : TrialRules.TrialBandText(s.TrialDaysLeft, expired: false))
                + " Deneme sürümünde adisyonlar yazarkasaya gitmez; kapanışta \"LOKMO DENEME SÜRÜMÜ — MALİ BELGE YERİNE GEÇMEZ\" yazılı bilgi fişi basılır."
            : s.GraceDaysLeft is { } grace ? TrialRules.GraceBandText(grace) : null;
        // Raised after each status apply so bindings re-read CanRenew.
        OnPropertyChanged("CanRenew");
    }

    public static string ModuleName(LicensedModule m) => ModuleNames.Of(m);

    [RelayCommand]
    private async Task ActivateAsync()
    {
        // NormalizeKey returns null for a key it rejects. The normalized form is written back, and
        // it is cleared only after a successful activation, so a failed attempt keeps the key for
        // editing.
        var key = LicenseDisplay.NormalizeKey(ActivationKey);
        if (key is null) { Message = Strings.Lic_KeyInvalid; return; }
        ActivationKey = key;
        if (await Run(async ct =>
            {
                var s = await Ctx.Api.ActivateLicenseAsync(new ActivateLicenseRequest { LicenseKey = key }, ct);
                ApplyStatus(s);
            }))
        {
            ActivationKey = string.Empty;
            Message = Strings.Lic_Activated;
        }
    }

    [RelayCommand]
    private async Task RefreshOnlineAsync()
    {
        if (await Run(async ct =>
            {
                var s = await Ctx.Api.RefreshLicenseAsync(ct);
                ApplyStatus(s);
            }))
            Message = Strings.Lic_Refreshed;
    }

    [RelayCommand]
    private Task ReloadAsync() => Run(LoadAsync);

    [RelayCommand]
    private Task CreateChallengeAsync() => Run(async ct =>
    {
        var c = await Ctx.Api.CreateOfflineChallengeAsync(
            new OfflineChallengeRequest { RequestedDays = Math.Clamp(OfflineDays, 0, 90) }, ct);
        Challenge = c;
        ChallengeQr = QrImage.Render(c.QrText);
        // Render returns null when the text cannot fit into a QR code, and this message is then
        // shown instead.
        ChallengeQrMessage = ChallengeQr is null ? Strings.Lic_QrTooLong : null;
        // Clears any response typed for a previous challenge so it is not sent with the new one.
        ResponseCode = string.Empty;
    });

    [RelayCommand]
    private async Task ApplyOfflineAsync()
    {
        if (Challenge is null) return;
        // The trimmed response must be at least 6 characters long, so " 12345 " trims to 5 and is
        // rejected.
        if (string.IsNullOrWhiteSpace(ResponseCode) || ResponseCode.Trim().Length < 6)
        {
            Message = Strings.Lic_ResponseRequired;
            return;
        }
        // The challenge's QR text is sent back together with the response, so the server gets the
        // pair that belongs together.
        var request = new ApplyOfflineResponseRequest { Challenge = Challenge.QrText, Response = ResponseCode.Trim() };
        if (await Run(async ct =>
            {
                var s = await Ctx.Api.ApplyOfflineResponseAsync(request, ct);
                ApplyStatus(s);
            }))
        {
            // The challenge, QR and response are cleared only after success, so a failed apply can
            // be retried with the same challenge.
            Challenge = null;
            ChallengeQr = null;
            ResponseCode = string.Empty;
            Message = Strings.Lic_OfflineApplied;
        }
    }

    [ObservableProperty] private string? _messageText;
    [ObservableProperty] private LicenseStatusDto? _status;
    [ObservableProperty] private string? _stateText;
    /// <summary>Kalan sürenin band rengi.</summary>
    [ObservableProperty] private LicenseBand _band;
    /// <summary>"Kalan süre" metni.</summary>
    [ObservableProperty] private string? _remainingText;
    [ObservableProperty] private IReadOnlyList<InfoRow> _rows = [];
    [ObservableProperty] private IReadOnlyList<LicenseModuleRow> _modules = [];
    [ObservableProperty] private IReadOnlyList<string> _warnings = [];
    [ObservableProperty] private string _activationKey = string.Empty;
    [ObservableProperty] private string _responseCode = string.Empty;
    /// <summary>
    /// Requested offline days, clamped to 0 to 90 when a challenge is created.
    /// </summary>
    [ObservableProperty] private int _offlineDays;
    [ObservableProperty] private OfflineChallengeDto? _challenge;
    [ObservableProperty] private BitmapSource? _challengeQr;
    [ObservableProperty] private string? _challengeQrMessage;
    /// <summary>Deneme sürümü mü?</summary>
    [ObservableProperty] private bool _isTrial;
    /// <summary>Deneme/ek süre şeridinin metni; <see langword="null"/> ise şerit gizlidir.</summary>
    [ObservableProperty] private string? _trialText;
    /// <summary>Ödeme sayfası bu cihazda açıldıysa "Ödeme yaptım, kontrol et" düğmesini gösterir.</summary>
    [ObservableProperty] private bool _awaitingPayment;
}
