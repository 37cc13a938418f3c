/*
 * Runs a two-step trial signup form. The user first asks for a verification code for a phone
 * number, then enters the code together with name, business details and consent, and the view
 * model requests a trial license and moves to first setup. SendCodeAsync stores the server's
 * challenge id and starts the resend countdown. Typing the code, ticking the consent box and the
 * Start command all lead to StartAsync, which validates the form locally before any network call.
 * Failures go through ShowError, which also decides whether to offer a retry or a new-code link,
 * and RetryAsync replays whichever of send or start ran last.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Licensing;

namespace Galvotec.Pos.Desktop.ViewModels.Licensing;

/// <summary>
/// 14 günlük ücretsiz deneme kaydı: WhatsApp doğrulama kodu, ardından deneme lisansı.
/// Sunucu iletişim bilgisi isterse (contact_required) "Daha fazla bilgi" açılıp e-posta ve il
/// istenir.
/// </summary>
public sealed partial class TrialSignupViewModel : PageViewModel
{
    private readonly ILicenseNavigator _nav;
    private readonly ILicenseState _license;
    private readonly IShellLauncher _launcher;
    /// <summary>
    /// Set by SendCodeAsync and StartAsync just before their network call, so RetryAsync replays
    /// the most recent of the two. While it is null, retry does nothing.
    /// </summary>
    private Func<Task>? _lastAction;

    /// <summary>Aynı kod için tekrarlanan başlatma isteklerinde aynı değer gider — çift
    /// kuruluşu engeller.</summary>
    private string? _trialKey;

    [ObservableProperty] private string _fullName = string.Empty;
    [ObservableProperty] private string _businessName = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSendCode))]
    private string _phone = string.Empty;
    [ObservableProperty] private string _code = string.Empty;
    [ObservableProperty] private string _email = string.Empty;
    [ObservableProperty] private bool _showNewCodeLink;

    /// <summary>"Kod gelmedi mi? E-postama gönder" — kod aynı challenge için e-postayla da
    /// gönderildiyse tekrar gönderim kapanır.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEmailCode))]
    private bool _emailCodeSent;

    /// <summary>
    /// Both the digit filter in OnCodeChanged and the auto-start trigger use this length, so a code
    /// auto-starts only once it has exactly six digits.
    /// </summary>
    public const int CodeLength = 6;

    [ObservableProperty] private string? _city;
    [ObservableProperty] private string _district = string.Empty;
    /// <summary>
    /// StartAsync falls back to this same first option if binding ever sets BusinessType to null.
    /// </summary>
    [ObservableProperty] private TrialBusinessTypeOption _businessType = TrialForm.BusinessTypes[0];

    [ObservableProperty] private bool _kvkkAccepted;
    [ObservableProperty] private bool _marketingAccepted;
    /// <summary>İsteğe bağlı WhatsApp veri aktarımı rızası; reddeden de kodla devam eder.</summary>
    [ObservableProperty] private bool _whatsAppConsent;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MoreInfoToggleText))]
    private bool _showMoreInfo;

    /// <summary>Sunucu iletişim bilgisi istediğinde e-posta ve il zorunlu olur.</summary>
    [ObservableProperty] private bool _contactRequired;

    /// <summary>
    /// An empty Guid means no code has been requested yet. CodeSent, SendCodeText, CanEmailCode and
    /// Validate all depend on this.
    /// </summary>
    [ObservableProperty] private Guid _challengeId;
    public bool CodeSent => ChallengeId != Guid.Empty;

    /// <summary>Yeni kod istenebilecek en erken zaman.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSendCode))]
    private DateTimeOffset? _resendAvailableAt;

    /// <summary>
    /// CanSendCode, the resend deadline and the countdown all read time through this hook. It is
    /// internal and settable, so code in the same assembly can substitute the clock.
    /// </summary>
    internal Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.Now;

    public ResendCountdown Resend { get; }

    public TrialSignupViewModel(PageContext ctx, ILicenseNavigator nav, ILicenseState license, IShellLauncher launcher) : base(ctx)
    {
        _nav = nav;
        _license = license;
        _launcher = launcher;
        // The countdown reads time through the Now hook, so substituting Now also shifts the
        // countdown.
        Resend = new ResendCountdown(() => Now());
        Resend.PropertyChanged += (_, e) =>
        {
            // Only SecondsLeft ticks matter here. Each tick re-raises every property derived from
            // the countdown, so the bound buttons and the resend text refresh.
            if (e.PropertyName != "SecondsLeft") return;
            OnPropertyChanged(nameof(CanSendCode));
            OnPropertyChanged(nameof(SendCodeText));
            OnPropertyChanged(nameof(CanEmailCode));
        };
    }

    /// <summary>
    /// This is true only when the phone normalizes, the stored deadline has passed and the
    /// countdown is not running, so a resend waits for the later of the two. Example: with
    /// ResendAvailableAt at 10:00:30, it stays false at 10:00:20 even if the countdown has already
    /// stopped.
    /// </summary>
    public bool CanSendCode =>
        TrialForm.NormalizePhone(Phone) != null &&
        (ResendAvailableAt is not { } availableAt || Now() >= availableAt) &&
        !Resend.IsRunning;

    public IReadOnlyList<string> Provinces => TrialForm.Provinces;

    public IReadOnlyList<TrialBusinessTypeOption> BusinessTypes => TrialForm.BusinessTypes;

    [ObservableProperty] private string? _codeInfo;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _errorTrace;
    [ObservableProperty] private bool _canRetry;
    [ObservableProperty] private string? _offlineMessage;
    [ObservableProperty] private bool _focusCode;

    /// <summary>Onay verilince onay hatası silinir; kod tamamsa deneme otomatik başlar.</summary>
    partial void OnKvkkAcceptedChanged(bool value)
    {
        // Only the consent error is cleared, matched by the exact text that Validate returns, so
        // other errors stay visible. If either string changes, the other must change with it.
        if (value && Error == "Devam etmek için sözleşme ve aydınlatma kutusunu işaretleyin.")
            Error = null;
        // Ticking the box after a complete code has been typed starts the trial without a separate
        // click.
        if (value && Code.Length == CodeLength)
            TryAutoStart();
    }

    partial void OnCodeChanged(string value)
    {
        // Keeps only ASCII digits, at most six of them. For example, pasting " 12-34 567" gives
        // the digits 1234567, which are cut to "123456".
        var digits = new string((value ?? string.Empty).Where(char.IsAsciiDigit).Take(CodeLength).ToArray());
        // Writing the cleaned value re-enters this handler with digits equal to value. The return
        // stops auto-start from running twice, because the second pass handles it.
        if (digits != value)
        {
            Code = digits;
            return;
        }
        if (digits.Length == CodeLength) TryAutoStart();
    }

    private void TryAutoStart()
    {
        // Skips while a request is running or before a challenge exists, so typing a code early
        // sends nothing.
        if (IsBusy || !CodeSent) return;
        var validationError = Validate();
        if (validationError != null)
        {
            ShowError(validationError);
            return;
        }
        // The task is stored rather than awaited, which keeps the change handler synchronous while
        // still letting callers observe when the automatic start finishes.
        AutoStartTask = StartCommand.ExecuteAsync(null);
    }

    internal Task? AutoStartTask { get; private set; }

    partial void OnEmailChanged(string value) => OnPropertyChanged(nameof(CanEmailCode));

    partial void OnChallengeIdChanged(Guid value)
    {
        OnPropertyChanged(nameof(CodeSent));
        OnPropertyChanged(nameof(SendCodeText));
        OnPropertyChanged(nameof(CanEmailCode));
        if (value != Guid.Empty)
        {
            // Odak davranışı yeni challenge'da false→true geçişini görsün diye.
            FocusCode = false;
            FocusCode = true;
        }
    }

    /// <summary>
    /// Ağ isteğinden önce form denetimi; ilk hata mesajını, hata yoksa null döner.
    /// </summary>
    internal string? Validate()
    {
        // Checks run in form order and return the first failure. With an empty name and an invalid
        // phone, only the name message appears. The code and consent checks are reached only once
        // a challenge exists.
        if (FullName.Trim().Length < 3)
            return "Ad soyad gerekli.";
        if (BusinessName.Trim().Length < 2)
            return "İşletme adı gerekli.";
        if (TrialForm.NormalizePhone(Phone) == null)
            return "Geçerli bir cep telefonu girin (05XX XXX XX XX).";
        if (!CodeSent)
            return "Önce telefonunuza doğrulama kodu isteyin.";
        if (!TrialForm.IsValidCode(Code))
            return "WhatsApp'a gelen 6 haneli kodu girin.";
        if (!KvkkAccepted)
            return "Devam etmek için sözleşme ve aydınlatma kutusunu işaretleyin.";
        // An optional email is checked only when it is not blank. Once ContactRequired is set, a
        // blank email fails the check below as well.
        if (Email.Trim().Length > 0 && !TrialForm.IsValidEmail(Email))
            return "Geçerli bir e-posta adresi girin ya da alanı boş bırakın.";
        if (ContactRequired)
        {
            if (!TrialForm.IsValidEmail(Email)) return "Geçerli bir e-posta adresi girin.";
            if (string.IsNullOrWhiteSpace(City)) return "İl seçin.";
        }
        return null;
    }

    private void ShowError(string message, string? trace = null, bool retry = false)
    {
        Error = message;
        ErrorTrace = trace;
        CanRetry = retry;
        // Kodla ilgili hatalarda "Yeni kod al" bağlantısı gösterilir.
        ShowNewCodeLink = CodeSent && TrialForm.IsCodeProblem(message);
    }

    private void ClearError()
    {
        Error = null;
        ErrorTrace = null;
        CanRetry = false;
        // The new-code link is hidden as well, so a stale link never outlives its error.
        ShowNewCodeLink = false;
    }

    [RelayCommand]
    private void ToggleMoreInfo() => ShowMoreInfo = !ShowMoreInfo;

    public string MoreInfoToggleText => ShowMoreInfo ? "Daha az bilgi" : "Daha fazla bilgi (isteğe bağlı)";

    [RelayCommand]
    private async Task SendCodeAsync()
    {
        // Errors and the offline notice are cleared before the phone check, so only the current
        // attempt's message is shown.
        ClearError();
        OfflineMessage = null;
        var phone = TrialForm.NormalizePhone(Phone);
        if (phone == null)
        {
            ShowError("Geçerli bir cep telefonu girin (05XX XXX XX XX).");
            return;
        }

        // Assigned after the phone check, so a rejected phone leaves the previous retry target in
        // place.
        _lastAction = SendCodeAsync;
        try
        {
            // An unchecked consent box sends null rather than false, so the request carries the
            // consent field only when it was given.
            IsBusy = true;
            var result = await Ctx.Api.SendTrialOtpAsync(new TrialOtpRequestDto
            {
                Phone = phone,
                WhatsAppTransferConsent = WhatsAppConsent ? true : null
            }, PageToken);
            // The wait is never shorter than 30 seconds. A server value of 10 becomes 30, while 90
            // stays 90. The same value drives both the deadline and the countdown.
            var waitSeconds = Math.Max(30, result.ResendAfterSeconds);
            ResendAvailableAt = Now().AddSeconds(waitSeconds);
            Resend.Start(waitSeconds);
            CodeInfo = result.Message ?? "Doğrulama kodu WhatsApp'ınıza gönderildi.";
            // A new challenge clears the old code and creates a fresh idempotency key, so a start
            // with the new code is not treated as a repeat of one made with the previous code.
            Code = string.Empty;
            _trialKey = Guid.NewGuid().ToString("N");
            // Yeni challenge için e-postayla gönderim yeniden açılır.
            EmailCodeSent = false;
            // Assigned last, because its change handler refreshes derived properties and moves
            // focus to the code box after the code and the email state have been reset.
            ChallengeId = result.ChallengeId;
        }
        catch (ApiException ex) when (ex.Code == "trial_offline")
        {
            OfflineMessage = "Pelrito ücretsiz deneme için internet bağlantısı gerekir. Bağlantınızı kontrol edin ya da lisans anahtarınızla devam edin.";
        }
        catch (OperationCanceledException) when (PageToken.IsCancellationRequested) { }
        catch (Exception ex)
        {
            ShowProblem(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task StartAsync()
    {
        // Guards against re-entry, since the code box, the consent box and the button can all call
        // this method.
        if (IsBusy) return;
        OfflineMessage = null;
        ClearError();
        var validationError = Validate();
        if (validationError != null)
        {
            ShowError(validationError);
            return;
        }

        _lastAction = StartAsync;
        // The idempotency key is reused for the current challenge and created if none exists, so
        // repeated starts with the same code send the same key.
        var request = new TrialStartRequestDto
        {
            ChallengeId = ChallengeId,
            FullName = FullName.Trim(),
            BusinessName = BusinessName.Trim(),
            Phone = TrialForm.NormalizePhone(Phone)!,
            OtpCode = Code.Trim(),
            Email = Email.Trim(),
            City = City?.Trim() ?? string.Empty,
            District = District.Trim(),
            BusinessType = (BusinessType ?? TrialForm.BusinessTypes[0]).Type,
            KvkkAccepted = KvkkAccepted,
            MarketingAccepted = MarketingAccepted,
            AgreementAccepted = KvkkAccepted,
            IdempotencyKey = _trialKey ?? (_trialKey = Guid.NewGuid().ToString("N"))
        };
        TrialStartResultDto? result = null;
        try
        {
            IsBusy = true;
            BusyText = "Kod doğrulanıyor, deneme lisansı alınıyor…";
            // Each Start call gives the retry helper a new IdempotencyToken, while the request
            // body carries the per-challenge key built above.
            result = await IdempotentRetry.RunAsync(
                IdempotencyToken.New(),
                _ => Ctx.Api.StartTrialAsync(request, PageToken),
                ct: PageToken);
        }
        catch (ApiException ex) when (ex.Code == "trial_offline")
        {
            OfflineMessage = "Pelrito ücretsiz deneme için internet bağlantısı gerekir. Bağlantınızı kontrol edin ya da lisans anahtarınızla devam edin.";
        }
        catch (OperationCanceledException) when (PageToken.IsCancellationRequested) { }
        catch (Exception ex) when (SetupTexts.IsMissingContactError(ex) && !HasContactDetails())
        {
            // Sunucu iletişim bilgisi isterse e-posta ve il alanları açılır.
            ContactRequired = true;
            // The filter matches only when the form lacks a valid email or province. If both are
            // already filled, the error falls through to ShowProblem instead.
            ShowMoreInfo = true;
            ShowError("Denemeyi başlatmak için e-posta ve il bilgisi de gerekiyor. \"Daha fazla bilgi\" bölümüne yazıp tekrar deneyin.");
            // Returning here skips the result check, and the finally block still clears IsBusy and
            // BusyText.
            return;
        }
        catch (Exception ex)
        {
            ShowProblem(ex);
        }
        finally
        {
            IsBusy = false;
            BusyText = null;
        }

        // The result stays null after every caught failure, so only a successful response updates
        // the license and navigates.
        if (result == null) return;

        // The license is updated before navigation, and first setup receives the trimmed business
        // and full names from the request.
        _license.Update(result.License);
        await _nav.ToFirstSetupAsync(request.BusinessName, true, request.FullName);
    }

    /// <summary>Formu koruyup yeni doğrulama kodu ister.</summary>
    [RelayCommand]
    private async Task NewCodeAsync()
    {
        // Does nothing while the countdown runs. Otherwise it clears the code and reruns the send
        // with the same form fields.
        if (Resend.IsRunning)
            return;
        Code = string.Empty;
        await SendCodeAsync();
    }

    /// <summary>Kodu aynı challenge için e-postayla gönderir.</summary>
    [RelayCommand]
    private async Task EmailCodeAsync()
    {
        // Also requires a challenge, a valid email and no earlier email for this challenge,
        // because CanEmailCode checks all three.
        if (IsBusy || !CanEmailCode) return;
        ClearError();
        try
        {
            // _lastAction is left unchanged here, so Retry after an email failure replays the last
            // send or start.
            IsBusy = true;
            var result = await Ctx.Api.SendTrialOtpEmailAsync(new TrialOtpEmailRequestDto
            {
                ChallengeId = ChallengeId,
                Phone = TrialForm.NormalizePhone(Phone)!,
                Email = Email.Trim()
            }, PageToken);
            // Marks this challenge as emailed, which turns CanEmailCode off until SendCodeAsync
            // resets it for a new challenge.
            EmailCodeSent = true;
            CodeInfo = result.Message;
        }
        catch (ApiException ex) when (ex.Code == "trial_offline")
        {
            OfflineMessage = "Pelrito ücretsiz deneme için internet bağlantısı gerekir. Bağlantınızı kontrol edin ya da lisans anahtarınızla devam edin.";
        }
        catch (OperationCanceledException) when (PageToken.IsCancellationRequested) { }
        catch (Exception ex)
        {
            ShowProblem(ex);
        }
        finally { IsBusy = false; }
    }

    /// <summary>Geçerli e-posta ve seçili il var mı.</summary>
    private bool HasContactDetails() =>
        TrialForm.IsValidEmail(Email) && !string.IsNullOrWhiteSpace(City);

    private void ShowProblem(Exception ex)
    {
        var problem = SetupTexts.Describe(ex);
        // Retry is offered unless the failure is an API error with status 400, 409 or 422, which
        // are treated as not fixable by resending. Network and other errors stay retryable.
        var retry = ex is not ApiException { Status: System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.Conflict or System.Net.HttpStatusCode.UnprocessableEntity };
        ShowError(problem.Message, problem.TraceText, retry);
    }

    [RelayCommand]
    private Task RetryAsync() => _lastAction?.Invoke() ?? Task.CompletedTask;

    [RelayCommand]
    private void OpenSupport() => _launcher.Open("https://wa.me/905550000000");

    [RelayCommand]
    private void OpenKvkk() => _launcher.Open("https://vendor.example/kvkk");

    [RelayCommand]
    private void OpenAgreement() => _launcher.Open("https://vendor.example/lisans-ve-hizmet-sozlesmesi");

    [RelayCommand]
    private void OpenDpa() => _launcher.Open("https://vendor.example/veri-isleme-sozlesmesi");

    [RelayCommand]
    private void OpenExplicitConsent() => _launcher.Open("https://vendor.example/acik-riza");

    [RelayCommand]
    private Task UseLicenseKeyAsync() => _nav.ToLicenseKeyEntryAsync();

    [RelayCommand]
    private Task BackAsync() => _nav.ToSetupChoiceAsync();

    public override string Title => "14 gün ücretsiz dene";

    /// <summary>
    /// Before a challenge exists the button reads as a send. Afterwards it shows the countdown's
    /// text, which is refreshed on each tick.
    /// </summary>
    public string SendCodeText => CodeSent ? Resend.ResendText : "Kod gönder";

    /// <summary>
    /// All three conditions are re-raised from the Email, ChallengeId and EmailCodeSent handlers
    /// and on each countdown tick.
    /// </summary>
    public bool CanEmailCode => CodeSent && !EmailCodeSent && TrialForm.IsValidEmail(Email);

    public string EmailCodeText => "Kod gelmedi mi? E-postama gönder";

    public string SupportLine => "Destek: WhatsApp 0555 000 00 00";
}
