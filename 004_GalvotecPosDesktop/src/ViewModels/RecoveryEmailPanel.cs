/*
 * A view model for a two-step recovery flow. First the server emails a code to the entered
 * address. Once that code is verified, and a permission approval with a PIN succeeds, the server
 * is asked to email a recovery kit built from a passphrase. SendCodeAsync opens a challenge and
 * starts a 60-second resend countdown. VerifyAndSendAsync needs that challenge id and a typed
 * code, clears the challenge after verification, then runs the approval. Both commands share
 * IsBusy to block overlapping calls, and both report through Status and StatusKind.
 */
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Connections;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Licensing.Protocol;

namespace Galvotec.Pos.Desktop.ViewModels;

public sealed partial class RecoveryEmailPanel : ObservableObject
{
    private readonly PageContext _ctx;
    /// <summary>
    /// The passphrase is read only when verification starts; an empty result stops the flow before
    /// any server call.
    /// </summary>
    private readonly Func<string> _passphrase;

    [ObservableProperty] private string? _email;
    [ObservableProperty] private string? _code;
    /// <summary>
    /// A non-null value means a code was sent and is still unverified, so changing it re-raises
    /// AwaitingCode and SendCodeText.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AwaitingCode), nameof(SendCodeText))]
    private Guid? _challengeId;
    [ObservableProperty] private string? _status;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _sent;

    /// <summary>Yeniden gönderim geri sayımı.</summary>
    public ResendCountdown Resend { get; } = new(null);

    [ObservableProperty] private bool _sendToEmail = true;

    /// <summary>
    /// The kinds used here are Info, Warning, Error and Success.
    /// </summary>
    [ObservableProperty] private string? _statusKind = "Info";

    public RecoveryEmailPanel(PageContext ctx, Func<string> passphrase, string? email = null)
    {
        _ctx = ctx;
        _passphrase = passphrase;
        _email = email;
        // Geri sayım ilerledikçe düğme metnini yenile.
        Resend.PropertyChanged += (_, e) =>
        {
            // Only SecondsLeft changes refresh the button text.
            if (e.PropertyName == nameof(ResendCountdown.SecondsLeft))
                OnPropertyChanged(nameof(SendCodeText));
        };
    }

    /// <summary>Kod gönderme düğmesi metni; bekleyen doğrulama varken geri sayıma döner.</summary>
    public bool AwaitingCode => ChallengeId is not null;

    public string SendCodeText => AwaitingCode ? Resend.ResendText : "Doğrulama kodu gönder";

    public static string Title => "Kurtarma bilgilerimi e-postama gönder";

    public static string Hint =>
        "Yedek parolanız ve yeni bilgisayara geri yükleme adımları e-postanıza gelir (PDF ekli). Önce e-postanıza gelen kodu girersiniz; doğrulanmadan gönderilmez.";
    public static string Tip => "E-posta hesabınızı güçlü bir şifre ve iki adımlı doğrulamayla koruyun.";

    /// <summary>
    /// Sets the text and its kind together so they never disagree.
    /// </summary>
    private void Say(string? text, string kind) { Status = text; StatusKind = kind; }

    [RelayCommand]
    private async Task SendCodeAsync()
    {
        // Returns silently while the email option is off, a call is in flight, or the countdown is
        // running, so a new code cannot be requested within the 60 seconds.
        if (!SendToEmail || IsBusy || Resend.IsRunning) return;   // yeniden gönderim sayacı
        if (!RecoveryKitContent.IsValidEmail(Email))
        { Say("Geçerli bir e-posta adresi girin.", "Warning"); return; }

        IsBusy = true;
        try
        {
            var start = await _ctx.Api.StartRecoveryEmailAsync(new RecoveryEmailStartDto { Email = Email!.Trim() });
            // The countdown starts only after the server accepts the request, so a failed start
            // can be retried at once.
            Resend.Start(60);   // doğrulama kodu geri sayımı
            ChallengeId = start.ChallengeId;
            // Drops any code typed for an earlier challenge.
            Code = null;
            Say(start.Message, "Info");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { Say(ErrorText(ex), "Error"); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task VerifyAndSendAsync()
    {
        if (ChallengeId is not { } id || string.IsNullOrWhiteSpace(Code) || string.IsNullOrWhiteSpace(Email) || IsBusy)
            return;
        var passphrase = _passphrase();
        if (string.IsNullOrEmpty(passphrase))
        { Say("Bu bilgisayarda kurtarma kodu bulunamadı; kiti Yönetim → Bağlantılar → Bulut yedek'ten gönderin.", "Warning"); return; }

        IsBusy = true;
        try
        {
            // 1) Kod doğrulanmadan kit hiçbir zaman gönderilmez.
            await _ctx.Api.VerifyRecoveryEmailAsync(new RecoveryEmailVerifyDto
            {
                ChallengeId = id, Email = Email!.Trim(), Code = Code!.Trim(),
            });
            // Cleared only after verification succeeds. If verification throws, the challenge
            // stays open so the user can correct the code.
            ChallengeId = null;

            // 2) Kit gönderimi yetki onayı (PIN) ister.
            var action = await _ctx.Approvals.RunAsync(Permission.ManageSettings,
                "Kurtarma Kitini e-postayla gönderme",
                pin => _ctx.Api.EmailRecoveryKitAsync(
                    new RecoveryKitRequest { Passphrase = passphrase }, pin), true);
            // A cancelled or unfinished approval is not an error here; the address remains
            // verified and the kit can be sent later.
            if (action.Completed && action.Value is { } result)
            {
                Sent = true;
                Say(result.Message, "Success");
            }
            else
                Say("E-posta doğrulandı. Kiti daha sonra Yönetim → Bağlantılar → Bulut yedek'ten gönderebilirsiniz.", "Info");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { Say(ErrorText(ex), "Error"); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// API errors prefer the server's detail text, and network failures and timeouts get a fixed
    /// message.
    /// </summary>
    private static string ErrorText(Exception ex) => ex switch
    {
        ApiException api => api.Detail ?? api.Message,
        HttpRequestException or TimeoutException => "Sunucuya ulaşılamadı; daha sonra Bağlantılar ekranından gönderin.",
        _ => ex.Message,
    };
}
