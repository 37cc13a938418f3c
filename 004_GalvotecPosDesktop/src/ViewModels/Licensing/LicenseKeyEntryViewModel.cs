/*
 * Runs the setup license step through two routes: activating with a typed license key, or
 * requesting a code for the registered phone and then verifying it. Both routes end in RunAsync,
 * which updates the license state and moves to first setup on success, or sets Offline when the
 * server reports "trial_offline". IsBusy is shared by every API command, so only one request runs
 * at a time. ClaimId, stored by SendCodeAsync, marks that a code was sent, so VerifyCodeAsync only
 * works after a send. The Resend countdown decides when another code may be requested.
 */
using System.Linq;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Galvotec.Pos.Desktop.ViewModels.Licensing;

/// <summary>
/// Kurulumda lisans anahtarı girişi: siparişle gelen anahtarı yaz, ya da anahtarın yoksa
/// Merkez'e kayıtlı cep telefonuna kod gönder. İnternet yoksa bu adım atlanır ve kurulum
/// devam eder; lisans sonra Yönetim → Lisans ekranından girilebilir.
/// </summary>
public sealed partial class LicenseKeyEntryViewModel : PageViewModel
{
    private readonly ILicenseNavigator _nav;
    private readonly ILicenseState _license;

    /// <summary>Kod hanesi.</summary>
    public const int CodeLength = 6;

    /// <summary>Zaman (test değiştirir).</summary>
    internal Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.Now;

    /// <summary>
    /// Resend reads time through the Now property inside a lambda, so a test that replaces Now
    /// later still controls the countdown.
    /// </summary>
    public LicenseKeyEntryViewModel(PageContext ctx, ILicenseNavigator nav, ILicenseState license) : base(ctx)
    {
        _nav = nav;
        _license = license;

        Resend = new ResendCountdown(() => Now());
        Resend.PropertyChanged += (_, e) =>
        {
            // Only SecondsLeft changes are forwarded, so CanSendCode and SendCodeText bindings
            // refresh on each countdown step.
            if (e.PropertyName != nameof(ResendCountdown.SecondsLeft)) return;
            OnPropertyChanged(nameof(CanSendCode));
            OnPropertyChanged(nameof(SendCodeText));
        };
    }

    public override string Title => "Lisans anahtarı";
    public string Intro => "Size verilen lisans anahtarını yazın. Anahtar e-postanızda ya da satın alma belgenizde yer alır.";
    public string KeyLabel => "Lisans anahtarı (zorunlu)";
    public string KeyHint => "Biçim: XXXXX-XXXXX-XXXXX-XXXXX-XXXXX";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanActivate))]
    private string _licenseKey = string.Empty;

    /// <summary>Anahtarın yanında — kodla alma akışını açar.</summary>
    public string NoKeyText => "Anahtarım yok, kayıtlı telefonuma kod gönder";

    [ObservableProperty] private bool _showClaim;

    public string ClaimIntro => "Lisansınız açılırken Merkez'e kaydedilen cep telefonunu yazın. Kod bu numaraya (WhatsApp) ve kayıtlı e-postanıza gider.";
    public string PhoneLabel => "Kayıtlı cep telefonu";
    public string CodeLabel => $"Doğrulama kodu ({CodeLength} hane)";

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanSendCode))]
    private string _phone = string.Empty;

    [ObservableProperty] private string _code = string.Empty;

    /// <summary>
    /// ClaimId doubles as the "code sent" flag; Guid.Empty means no code has been requested yet.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CodeSent)), NotifyPropertyChangedFor(nameof(SendCodeText))]
    private Guid _claimId;
    [ObservableProperty] private string? _codeInfo;

    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _offline;

    public string OfflineText => "İnternet bağlantısı yok. Kurulumu şimdi tamamlayıp lisansı sonra Yönetim → Lisans ekranından (internetsiz etkinleştirme dahil) girebilirsiniz.";
    public string OfflineContinueText => "Kuruluma devam et, lisansı sonra gir";

    public ResendCountdown Resend { get; }
    /// <summary>
    /// True only when NormalizeKey accepts the text; the activate command repeats the same check
    /// before calling the API.
    /// </summary>
    public bool CanActivate => LicenseDisplay.NormalizeKey(LicenseKey) is not null;
    public bool CodeSent => ClaimId != Guid.Empty;
    /// <summary>
    /// Both a phone that normalizes and a stopped countdown are needed, so the send button stays
    /// disabled during the resend wait.
    /// </summary>
    public bool CanSendCode => TrialForm.NormalizePhone(Phone) is not null && !Resend.IsRunning;
    /// <summary>
    /// Shows "Kod gönder" before the first send, then the countdown's own resend text.
    /// </summary>
    public string SendCodeText => CodeSent ? Resend.ResendText : "Kod gönder";

    [RelayCommand]
    private void ToggleClaim()
    {
        ShowClaim = !ShowClaim;
        Error = null;
    }

    [RelayCommand]
    private async Task ActivateAsync()
    {
        // Skips the call while another request holds IsBusy, so double clicks don't send twice.
        if (IsBusy) return;

        Error = null;
        Offline = false;

        // The normalized key, not the raw text, goes into the request.
        var key = LicenseDisplay.NormalizeKey(LicenseKey);
        if (key is null)
        {
            Error = "Lisans anahtarını XXXXX-XXXXX-XXXXX-XXXXX-XXXXX biçiminde yazın.";
            return;
        }

        await RunAsync(() => Ctx.Api.SetupActivateAsync(new SetupActivateRequest { LicenseKey = key }, PageToken));
    }

    // Otomatik olarak başlayan doğrulamanın görevi — testler await eder (UI'ın rastgele bir
    // anda çalışmasına güvenmek yerine).
    internal Task? AutoVerifyTask { get; private set; }

    /// <summary>
    /// Kodu gönder — Merkez kayıtlı telefona + e-postaya aynı kodu yollar; ClaimId burada
    /// saklanır.
    /// </summary>
    [RelayCommand]
    private async Task SendCodeAsync()
    {
        if (IsBusy) return;

        Error = null;
        Offline = false;
        var phone = TrialForm.NormalizePhone(Phone);
        if (phone is null) { Error = "Geçerli bir cep telefonu girin (05XX XXX XX XX)."; return; }

        try
        {
            IsBusy = true;
            var result = await Ctx.Api.SendSetupClaimOtpAsync(new SetupClaimOtpRequest { Phone = phone }, PageToken);
            // The server's resend wait is raised to at least 30 seconds, so a reply of 10 gives 30
            // and a reply of 45 stays 45.
            Resend.Start(Math.Max(30, result.ResendAfterSeconds));
            // Clearing Code re-enters OnCodeChanged with an empty value, which triggers nothing.
            // ClaimId is assigned last, after the old code is gone.
            Code = string.Empty;
            CodeInfo = result.Message;
            ClaimId = result.ClaimId;
        }
        catch (ApiException ex) when (ex.Code == "trial_offline")
        {
            // Sets Offline, which enables ContinueOfflineAsync. A cancelled page token is
            // swallowed without an error, and other exceptions are shown through
            // SetupTexts.Describe.
            Offline = true;
        }
        catch (OperationCanceledException) when (PageToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            Error = SetupTexts.Describe(ex).Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// 6 haneyi yazınca otomatik doğrular; manuel buton da kalıyor (yavaş bağlantıda / tekrar
    /// denemek için).
    /// </summary>
    partial void OnCodeChanged(string? value)
    {
        // Keeps only ASCII digits and cuts the result to CodeLength, so "12a 3456 7" becomes
        // "123456".
        var digits = new string((value ?? string.Empty).Where(char.IsAsciiDigit).Take(CodeLength).ToArray());
        // Writing the cleaned value runs this handler again with digits equal to value. The return
        // stops the first pass, so the verify check runs only once, on the clean value.
        if (digits != value) { Code = digits; return; }
        // Verification starts automatically only with a full code, an existing claim and no
        // request in progress. The task is kept in AutoVerifyTask.
        if (digits.Length == CodeLength && CodeSent && !IsBusy)
            AutoVerifyTask = VerifyCodeCommand.ExecuteAsync(null);
    }

    /// <summary>Gelen kodu doğrular — lisans tamamlanır, kurulum buradan devam eder.</summary>
    [RelayCommand]
    private async Task VerifyCodeAsync()
    {
        if (IsBusy) return;

        Error = null;
        if (!CodeSent) { Error = "Önce kayıtlı telefonunuza kod isteyin."; return; }
        // Reuses CodeLabel as the message, which names the required digit count.
        if (Code.Length != CodeLength) { Error = $"{CodeLabel}."; return; }

        await RunAsync(() => Ctx.Api.VerifySetupClaimAsync(
            new SetupClaimVerifyRequest { ClaimId = ClaimId, Code = Code }, PageToken));
    }

    /// <summary>
    /// Shared by key activation and code verification. Any failure, offline response or
    /// cancellation leaves status null, so nothing after the finally block runs.
    /// </summary>
    private async Task RunAsync(Func<Task<LicenseStatusDto>> call)
    {
        LicenseStatusDto? status = null;

        try
        {
            IsBusy = true;
            BusyText = "Lisans doğrulanıyor…";
            status = await call();
        }
        catch (ApiException ex) when (ex.Code == "trial_offline")
        {
            Offline = true;
        }
        catch (OperationCanceledException) when (PageToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            Error = SetupTexts.Describe(ex).Message;
        }
        finally
        {
            IsBusy = false;
            BusyText = null;
        }

        if (status is null) return;

        // The license state is updated before navigation, so the next page sees the new status.
        _license.Update(status);
        await Ctx.Navigator.ToFirstSetupAsync();
    }

    /// <summary>
    /// İnternet yoksa lisanssız kuruluma devam — lisans sonradan Yönetim → Lisans ekranından
    /// girilebilir.
    /// </summary>
    [RelayCommand]
    private Task ContinueOfflineAsync()
    {
        // Does nothing unless the last request reported offline.
        if (!Offline) return Task.CompletedTask;
        return Ctx.Navigator.ToFirstSetupAsync();
    }

    [RelayCommand]
    private Task BackAsync() => _nav.ToSetupChoiceAsync();
}
