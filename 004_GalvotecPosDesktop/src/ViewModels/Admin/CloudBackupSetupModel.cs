/*
 * Drives an admin panel for cloud backup and disaster recovery. It loads a status object from the
 * API and turns it into display texts, lists the backups stored in the cloud, and restores a
 * selected one. It also runs the recovery flow: verify an email address with a one-time code, then
 * print or email a recovery kit. Every server call goes through the owner's Runner, and the
 * restore and kit commands also pass a ManageSettings approval that supplies a PIN. After an
 * upload or a kit command, the status is reloaded through LoadAsync so the texts follow the
 * server.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Backup;
using Galvotec.Pos.Contracts.Connections;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Licensing.Protocol;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Bulut yedek ayarları: durum, kurtarma e-postası, kurtarma kiti ve
/// buluttaki yedekler.</summary>
public sealed partial class CloudBackupSetupModel : ObservableObject
{
    /// <summary>
    /// Owning section; supplies the API context, dialogs, approvals, the Runner that wraps calls,
    /// status messages through Say, the optional printer and the local recovery state.
    /// </summary>
    private readonly ConnectionsAdminSection _owner;

    /// <summary>Doğrulama kodunun yeniden gönderilme geri sayımı (bkz. ResendCountdown).</summary>
    public ResendCountdown Resend { get; } = new();

    /// <summary>
    /// Starts true until Apply copies the server's value.
    /// </summary>
    [ObservableProperty] private bool _moduleEnabled = true;
    [ObservableProperty] private string? _message;
    [ObservableProperty] private bool _uploadEnabled;
    [ObservableProperty] private string? _statusText;
    [ObservableProperty] private bool _statusIsError;
    [ObservableProperty] private string? _lastUploadText;
    [ObservableProperty] private string? _lastLocalText;
    [ObservableProperty] private string? _pendingText;
    [ObservableProperty] private string? _keysText;
    [ObservableProperty] private string? _lastError;
    [ObservableProperty] private string? _quotaText;
    [ObservableProperty] private CloudBackupItemModel? _selectedCloudItem;
    [ObservableProperty] private string? _restorePassword;
    [ObservableProperty] private bool _cloudListLoaded;

    [ObservableProperty] private string? _emailMasked;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EmailStateText), nameof(KitEmailText))] private bool _emailVerified;
    [ObservableProperty] private string? _email;
    [ObservableProperty] private string? _code;

    /// <summary>
    /// Non-null while a verification code is outstanding; that makes AwaitingCode true and switches
    /// the send button text to the countdown.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AwaitingCode), nameof(SendCodeText))] private Guid? _challengeId;

    /// <summary>Bu kasada kurtarma kodu yoksa kurtarma kiti için yazılan yedek parolası.</summary>
    [ObservableProperty] private string? _kitPassphrase;
    [ObservableProperty] private string? _reminderText;
    [ObservableProperty] private string? _lastKitText;

    public ObservableCollection<CloudBackupItemModel> CloudItems { get; } = [];

    public CloudBackupSetupModel(ConnectionsAdminSection owner)
    {
        _owner = owner;
        // SendCodeText reads Resend.ResendText, so each SecondsLeft change must be forwarded or
        // the button label would stay frozen during the countdown.
        Resend.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == "SecondsLeft")
                OnPropertyChanged(nameof(SendCodeText));
        };
    }

    public string SendCodeText => AwaitingCode ? Resend.ResendText : "Doğrulama kodu gönder";

    public bool AwaitingCode => ChallengeId is not null;

    public string EmailStateText => EmailVerified ? $"Doğrulandı: {EmailMasked}" : "E-postanızı doğrulayın";

    /// <summary>
    /// Offers "send again" only when the address is verified and a previous kit send time exists.
    /// </summary>
    public string KitEmailText => EmailVerified && LastKitText is not null ? "E-postama tekrar gönder" : "E-postama gönder";

    /// <summary>Bu kasada kurtarma kodu üretilmiş mi.</summary>
    public bool HasLocalCode => _owner.Recovery?.HasCode == true;

    /// <summary>Yerel kurtarma kodu yok: yedek parolası sorulur.</summary>
    public bool AskPassphrase => !HasLocalCode;

    /// <summary>
    /// Fetches the status and hands it to Apply; its (CancellationToken) signature lets it be
    /// passed straight to Runner.Invoke, as the kit commands do.
    /// </summary>
    public async Task LoadAsync(CancellationToken ct)
        => Apply(await _owner.Context.Api.GetCloudBackupAsync(ct));

    internal void Apply(CloudBackupStatusDto c)
    {
        ModuleEnabled = c.ModuleEnabled;
        // The server message is hidden when the license lacks the module, the device is not
        // paired, or the module is off; in those cases the status line alone explains the state.
        Message = c.State is "no_license_module" or "not_paired" || !c.ModuleEnabled ? null : c.Message;
        UploadEnabled = c.UploadEnabled;
        LastUploadText = c.LastUploadAt is null ? "Henüz yüklenmedi" : $"{ConnectionsTexts.Date(c.LastUploadAt)} · {c.LastUploadedFile}";
        LastLocalText = ConnectionsTexts.Date(c.LastLocalBackupAt);
        // For example, 0 pending gives "Yok", and 3 gives "3 dosya (bağlantı gelince yüklenecek)".
        PendingText = c.PendingUploads == 0 ? "Yok" : $"{c.PendingUploads} dosya (bağlantı gelince yüklenecek)";
        KeysText = c.KeysIncluded ? "Yedekte (yeni bilgisayarda müşteri telefon/adres bilgileri okunur)" : "Yedekte değil (eski sürüm)";
        var status = Status(c);
        StatusText = status.Text;
        StatusIsError = status.IsError;
        // The last error is shown separately only while uploads are queued and the status is not
        // an error; in the failing state the error is already inside StatusText.
        LastError = c.PendingUploads > 0 && !StatusIsError ? c.LastError : null;
        ApplyRecovery(c.Recovery);
        // These two read the owner's recovery state, which raises no notice here, so they are
        // refreshed by hand on every load.
        OnPropertyChanged(nameof(HasLocalCode));
        OnPropertyChanged(nameof(AskPassphrase));
    }

    internal void ApplyRecovery(RecoveryStatusDto r)
    {
        EmailMasked = r.EmailMasked;
        EmailVerified = r.EmailVerified;
        ReminderText = r.ReminderText;
        LastKitText = r.LastKitSentAt is { } sent ? "Son gönderim: " + ConnectionsTexts.Date(sent) : null;
        // KitEmailText also depends on LastKitText, which has no notify attribute for it, so it is
        // raised explicitly.
        OnPropertyChanged(nameof(KitEmailText));
    }

    internal static (string Text, bool IsError) Status(CloudBackupStatusDto c)
    {
        // A free plan with the module off wins over whatever State says.
        if (c.FreePlan && !c.ModuleEnabled) return ("Bulut yedek Pelrito Standart pakette. Pelrito Deneme'de yedekleriniz bu bilgisayarda otomatik alınır.", false);
        // Unknown states fall to the last arm, which decides from the flags: for example, module
        // on with upload off gives the "starts when the license activates" text.
        return c.State switch
        {
            "ok" => (string.Format("Bulut yedek: açık · son yükleme {0}", ConnectionsTexts.Date(c.LastUploadAt)), false),
            "pending" => (c.LastUploadAt is null && c.PendingUploads == 0 ? "Bulut yedek: açık · ilk yükleme bekliyor" : "Bulut yedek: açık · bekliyor", false),
            "failing" => (string.Format("Bulut yedek: yüklenemedi: {0}", c.LastError ?? "-"), true),
            "no_license_module" => ("\"Bulut Yedek\" modülü lisansınızda açık değil; yedekler yalnız bu bilgisayarda tutuluyor. Pelrito destekle görüşün.", false),
            _ => c.ModuleEnabled
                ? (c.UploadEnabled ? (c.LastUploadAt is null ? "Bulut yedek: açık · ilk yükleme bekliyor" : string.Format("Bulut yedek: açık · son yükleme {0}", ConnectionsTexts.Date(c.LastUploadAt))) : "Bulut yedek, lisans etkinleşince başlar", false)
                : ("\"Bulut Yedek\" modülü lisansınızda açık değil; yedekler yalnız bu bilgisayarda tutuluyor. Pelrito destekle görüşün.", false),
        };
    }

    // ---------------------------------------------------------------- buluta yedekleme

    [RelayCommand]
    private async Task UploadNowAsync()
    {
        // The result is captured from the lambda; a false from Invoke or a null result ends the
        // command before any message.
        CloudBackupUploadResultDto? result = null;
        if (!await _owner.Runner.Invoke(async ct =>
        {
            result = await _owner.Context.Api.UploadBackupNowAsync(ct);
        }) || result is null)
            return;
        _owner.Say(result.Message);
        // Reloads both this panel and the owner's overview so both show the new upload.
        await _owner.Runner.Invoke(async ct =>
        {
            await LoadAsync(ct);
            await _owner.LoadOverviewAsync(ct);
        });
    }

    [RelayCommand]
    private Task ShowCloudListAsync() => _owner.Runner.Invoke(async ct =>
    {
        var cloud = await _owner.Context.Api.ListCloudBackupsAsync(ct);
        // Clearing first replaces the list; the selection moves to the first item, or null when
        // the cloud holds none.
        CloudItems.Clear();
        foreach (var item in cloud.Items)
            CloudItems.Add(new CloudBackupItemModel(item));
        SelectedCloudItem = CloudItems.FirstOrDefault();
        // With KeepDaily 7 and KeepWeekly 4 a retention suffix is appended; when KeepDaily is null
        // only the used/quota sizes appear.
        QuotaText = $"{ConnectionsTexts.Size(cloud.UsedBytes)} / {ConnectionsTexts.Size(cloud.QuotaBytes)}" +
                    (cloud.KeepDaily is { } d ? $" · son {d} gün + {cloud.KeepWeekly} hafta saklanır" : string.Empty);
        CloudListLoaded = true;
    });

    [RelayCommand]
    private async Task RestoreAsync()
    {
        var item = SelectedCloudItem;
        if (item is null) return;
        // The user must confirm the destructive replacement before any approval or server call
        // happens.
        if (!await _owner.Context.Dialogs.ConfirmAsync("Buluttan geri yükleme",
                "Bu bilgisayardaki tüm veriler seçtiğiniz yedektekilerle değişecek. Önce otomatik güvenlik yedeği alınır. Devam edilsin mi?",
                null, null, true))
            return;
        // An empty password is sent as null rather than as an empty string.
        var request = new RestoreFromCloudRequest
        {
            BackupId = item.Item.Id,
            Password = string.IsNullOrEmpty(RestorePassword) ? null : RestorePassword,
            Confirm = true,
        };
        RestoreBackupResultDto? result = null;
        if (!await _owner.Runner.Invoke(async ct =>
        {
            // The value is taken only when the approval completed, so a cancelled PIN prompt
            // leaves result null and the command stops.
            var approved = await _owner.Context.Approvals.RunAsync(
                Permission.ManageSettings,
                "Buluttan geri yükleme",
                pin => _owner.Context.Api.RestoreFromCloudAsync(request, pin, ct),
                true);
            if (approved.Completed)
                result = approved.Value;
        }) || result is null)
            return;
        // Clears the typed password once the restore succeeded.
        RestorePassword = null;
        await _owner.Context.Dialogs.ShowMessageAsync("Buluttan geri yükleme", result.Message);
        // The local data has been replaced, so the session is ended and the user is sent back to
        // the login screen.
        _owner.Context.Session.SignOut();
        await _owner.Context.Navigator.ToLoginAsync(Strings.Bkp_ReLogin);
    }

    // ---------------------------------------------------------------- kurtarma kiti

    [RelayCommand]
    private async Task SendCodeAsync()
    {
        // Presses are ignored while the resend countdown is running.
        if (Resend.IsRunning) return;
        if (!RecoveryKitContent.IsValidEmail(Email))
        {
            _owner.Say("Geçerli bir e-posta adresi girin.");
            return;
        }
        RecoveryEmailStartResultDto? r = null;
        if (!await _owner.Runner.Invoke(async ct =>
            r = await _owner.Context.Api.StartRecoveryEmailAsync(new RecoveryEmailStartDto { Email = Email!.Trim() }, ct))
            || r is null) return;
        // The 60-second cooldown starts only after the server accepted the request; setting
        // ChallengeId switches the panel to code entry, and any old code is cleared.
        Resend.Start(60);
        ChallengeId = r.ChallengeId;
        Code = null;
        _owner.Say(r.Message);
    }

    [RelayCommand]
    private async Task VerifyCodeAsync()
    {
        // Needs a pending challenge plus a non-blank code and email; otherwise the command
        // silently does nothing.
        if (ChallengeId is not { } id || string.IsNullOrWhiteSpace(Code) || string.IsNullOrWhiteSpace(Email))
            return;
        RecoveryStatusDto? r = null;
        if (!await _owner.Runner.Invoke(async ct =>
            r = await _owner.Context.Api.VerifyRecoveryEmailAsync(
                new RecoveryEmailVerifyDto { ChallengeId = id, Email = Email.Trim(), Code = Code.Trim() }, ct))
            || r is null) return;
        ApplyRecovery(r);
        // Clearing the challenge ends the code-entry state and returns the button to its plain
        // text.
        ChallengeId = null;
        Code = null;
        _owner.Say("E-posta doğrulandı. Şimdi Kurtarma Kitini e-postanıza gönderebilirsiniz.");
    }

    /// <summary>
    /// A locally generated code wins; otherwise the typed passphrase is used, and an empty one
    /// becomes null so the kit commands stop with a prompt.
    /// </summary>
    private string? Passphrase() => HasLocalCode ? _owner.Recovery!.Code : (string.IsNullOrEmpty(KitPassphrase) ? null : KitPassphrase);

    [RelayCommand]
    private async Task PrintKitAsync()
    {
        var passphrase = Passphrase();
        if (passphrase is null)
        {
            _owner.Say("Yedek parolasını yazın.");
            return;
        }
        RecoveryKitDocumentDto? doc = null;
        if (!await _owner.Runner.Invoke(async ct =>
        {
            var approved = await _owner.Context.Approvals.RunAsync(Permission.ManageSettings, "Kurtarma Kitini gösterme",
                pin => _owner.Context.Api.RevealRecoveryKitAsync(new RecoveryKitRequest { Passphrase = passphrase }, pin, ct),
                true);
            if (approved.Completed)
                doc = approved.Value;
        }) || doc is null)
            return;
        // The typed passphrase is dropped as soon as the kit was revealed.
        KitPassphrase = null;
        var printed = false;
        // The printer is optional; PrintText reports success as a bool, and any exception except
        // OutOfMemoryException is shown as a message and leaves printed false.
        if (_owner.Printer is { } printer)
        {
            try { printed = printer.PrintText(doc.Title, doc.Text); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { _owner.Say("Yazdırılamadı; metni ekrandan not alın."); }
        }
        // Whenever printing did not happen, the kit text is shown in a preview instead, so the
        // user still gets it.
        if (!printed)
            await _owner.Context.Dialogs.ShowPreviewAsync(doc.Title, doc.Text);
        // The kit counts as saved only when a local code exists on this machine.
        if (_owner.Recovery is { HasCode: true } recovery)
            await recovery.MarkSavedAsync();
        _owner.Say(printed ? "Kurtarma Kiti yazdırıldı. Güvenli bir yerde saklayın." : "Kurtarma Kiti gösterildi.");
        // Reloads the status so the reminder and last-send texts update.
        await _owner.Runner.Invoke(LoadAsync);
    }

    [RelayCommand]
    private async Task EmailKitAsync()
    {
        // The kit can be emailed only to an address already verified with a code.
        if (!EmailVerified)
        {
            _owner.Say("E-postanızı doğrulayın: önce doğrulama kodu isteyin.");
            return;
        }
        var passphrase = Passphrase();
        if (passphrase is null)
        {
            _owner.Say("Yedek parolasını yazın.");
            return;
        }
        RecoveryKitEmailResultDto? result = null;
        if (!await _owner.Runner.Invoke(async ct =>
        {
            var approved = await _owner.Context.Approvals.RunAsync(Permission.ManageSettings, "Kurtarma Kitini e-postayla gönderme",
                pin => _owner.Context.Api.EmailRecoveryKitAsync(new RecoveryKitRequest { Passphrase = passphrase }, pin, ct),
                true);
            if (approved.Completed)
                result = approved.Value;
        }) || result is null)
            return;
        // The passphrase is cleared after the server accepted the request, as in PrintKitAsync.
        KitPassphrase = null;
        if (_owner.Recovery is { HasCode: true } recovery)
            await recovery.MarkSavedAsync();
        _owner.Say(result.Message);
        // Reloads the status so LastKitText and KitEmailText show the new send time.
        await _owner.Runner.Invoke(LoadAsync);
    }
}
