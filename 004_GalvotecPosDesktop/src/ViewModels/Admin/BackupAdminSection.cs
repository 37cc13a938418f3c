/*
 * Admin section for backups: it loads backup settings, the backup list and integrity status from
 * the API, and lets the user take a manual backup, set or change the passphrase, save settings,
 * restore a listed backup, confirm a suspicious deletion, and export or import backup files. Each
 * server call goes through the `Run` delegate handed to the base class, and the code treats a
 * false result as failure. Operations that change backup state go through `Ctx.Approvals` with
 * `forceApproval: true`, so a PIN is always asked. Incoming settings pass through `ApplySettings`,
 * and the resulting `Settings` change hook refreshes the passphrase-derived properties and may
 * autofill the current passphrase from the `Recovery` store. File I/O uses replaceable delegates,
 * and a restore that goes through signs the user out and returns to login.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Backup;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Setup;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Otomatik yedek: son başarılı/başarısız koşu, manuel "şimdi yedekle", geçiş şifresi
/// durumu ve ayarlar.</summary>
public sealed partial class BackupAdminSection : AdminSection
{
    /// <summary>
    /// Rebuilt in full by `LoadListAsync` on every reload, newest entry first.
    /// </summary>
    public ObservableCollection<BackupRow> Backups { get; } = [];

    /// <summary>
    /// Assigning this runs `OnSettingsChanged`, which refreshes `HasPassphrase`,
    /// `PassphraseStatus`, `ChangePassphraseTitle` and `FilesFolderNote` and may autofill
    /// `CurrentPassphrase`.
    /// </summary>
    [ObservableProperty] private BackupSettingsDto? _settings;
    [ObservableProperty] private string _dailyTime = "03:00";
    [ObservableProperty] private string? _externalDirectory;
    /// <summary>
    /// Passphrase sent with `SaveSettingsAsync`; it is separate from the three change-passphrase
    /// fields and is cleared after a successful save.
    /// </summary>
    [ObservableProperty] private string? _newPassphrase;
    /// <summary>
    /// Optional password for a single manual backup; blank means none, otherwise at least 8
    /// characters.
    /// </summary>
    [ObservableProperty] private string? _manualPassword;
    [ObservableProperty] private string? _healthText;
    [ObservableProperty] private bool _healthy = true;
    [ObservableProperty] private BackupRow? _selected;
    [ObservableProperty] private string? _restorePassword;
    [ObservableProperty] private bool _restoreUnderstood;

    /// <summary>
    /// Inputs of the change-passphrase form, checked by `ValidatePassphraseChange`; they are
    /// non-null and reset to empty after a successful change.
    /// </summary>
    [ObservableProperty] private string _currentPassphrase = string.Empty;
    [ObservableProperty] private string _changePassphrase = string.Empty;
    [ObservableProperty] private string _changePassphraseRepeat = string.Empty;
    /// <summary>Mevcut şifre alanı kasadaki kodla otomatik dolduruldu mu.</summary>
    [ObservableProperty] private bool _currentPassphraseAutofilled;
    /// <summary>
    /// True while `ChangePassphrase` holds a code produced by `GeneratePassphrase`; its negation is
    /// passed to `Recovery.StoreAsync`, and `OnChangePassphraseChanged` clears it once the text is
    /// no longer a generated code.
    /// </summary>
    private bool _generatedNewPassphrase;

    /// <summary>
    /// The file delegates are internal and settable so they can be replaced; the defaults open
    /// async streams with a 64 KB buffer, and `FileMode.Create` truncates an existing file.
    /// </summary>
    internal Func<string, Stream> CreateFile { get; set; } = path => new FileStream(
        path, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
    internal Func<string, bool> FileExists { get; set; } = File.Exists;
    internal Func<string, Stream> OpenFile { get; set; } = path => new FileStream(
        path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
    /// <summary>
    /// `overwrite: true` lets an export replace a file that already exists at the chosen path.
    /// </summary>
    internal Action<string, string> MoveFile { get; set; } = (from, to) => File.Move(
        from, to, overwrite: true);
    /// <summary>
    /// Failures are swallowed so that cleanup inside a catch block cannot replace the exception
    /// that is being rethrown.
    /// </summary>
    internal Action<string> DeleteFile { get; set; } = path =>
    {
        try { File.Delete(path); }
        catch (IOException) { } // yarım dosya temizliği: en iyi çaba
        catch (UnauthorizedAccessException) { }
    };

    /// <summary>
    /// `run` executes work with a cancellation token and reports success as a bool; every server
    /// call in this section is wrapped in it.
    /// </summary>
    public BackupAdminSection(PageContext ctx, Func<Func<CancellationToken, Task>, Task<bool>> run)
        : base(Galvotec.Pos.Desktop.Resources.Strings.Bkp_Title,
            "\uE8F7", ctx, run)
    {
    }

    /// <summary>Kurtarma kodunun tutulduğu yerel kasa. Verilmeyebilir (Recovery = null).</summary>
    public IRecoveryCodeStore? Recovery { get; init; }

    /// <summary>Kurtarma kodu paneline verilen yazıcı. Verilmeyebilir.</summary>
    public IDocumentPrinter? Printer { get; init; }

    /// <summary>
    /// Created lazily on the first read of `RecoveryPanel` while `Recovery` is set, then reused.
    /// </summary>
    private RecoveryCodePanel? _recoveryPanel;

    /// <summary>Kasadaki kurtarma kodunun paneli; kasa yoksa null.</summary>
    public RecoveryCodePanel? RecoveryPanel =>
        Recovery is null ? null
            : _recoveryPanel ??= new RecoveryCodePanel(
                Recovery, Ctx.Dialogs, Printer, () => null, false);

    [RelayCommand]
    private void GeneratePassphrase()
    {
        // Both fields receive the same code so the repeat check passes. The flag is set after the
        // assignments, so the change hook that runs during the assignment cannot leave it false.
        ChangePassphrase = ChangePassphraseRepeat = RecoveryCode.Generate();
        _generatedNewPassphrase = true;
    }

    /// <summary>Geçiş şifresi kuruluysa ve Mevcut şifre alanı boşsa, kasadaki kodu bu alana
    /// kendiliğinden doldurur. Kasa yoksa ya da boşsa hiçbir şey yapmaz.</summary>
    private void AutofillCurrentPassphrase()
    {
        // Never overwrites what the user typed. It also does nothing when the server reports no
        // passphrase or when the store is missing or empty.
        if (!HasPassphrase || Recovery?.Code is not { Length: > 0 } stored
            || CurrentPassphrase.Length > 0)
        {
            return;
        }

        CurrentPassphrase = stored;
        CurrentPassphraseAutofilled = true;
    }

    public string? FilesPolicyNote => "Bulut yedeği yalnız veritabanını içerir. Ürün fotoğrafları ve müşteri ekranı görselleri bu bilgisayardaki yedekte tutulur; disk arızasına karşı yedek klasörünü ikinci bir diske/USB'ye kopyalamanız önerilir.";

    /// <summary>Yedeklerin bulunduğu klasörü ve harici kopya durumunu açıklar.</summary>
    public string? FilesFolderNote =>
        string.Format("Yedek klasörü: {0}. {1}",
            Settings?.LocalDirectory ?? "-",
            string.IsNullOrWhiteSpace(Settings?.ExternalDirectory)
                ? "Aşağıdaki 'Harici klasör' ayarına ikinci bir disk ya da USB seçerseniz her yedek oraya da otomatik kopyalanır."
                : string.Format("Her yedek ayrıca harici klasöre de kopyalanıyor: {0}", Settings.ExternalDirectory));

    public bool HasPassphrase => Settings?.HasPassphrase == true;
    public string PassphraseStatus => HasPassphrase
        ? Galvotec.Pos.Desktop.Resources.Strings.Bkp_PassphraseIsSet
        : Galvotec.Pos.Desktop.Resources.Strings.Bkp_PassphraseNotSet;

    public string ChangePassphraseTitle => HasPassphrase
        ? Galvotec.Pos.Desktop.Resources.Strings.Bkp_ChangePassphrase
        : Galvotec.Pos.Desktop.Resources.Strings.Bkp_SetPassphrase;

    /// <summary>
    /// Checks in order and returns the first failing message, or null when valid: the current
    /// passphrase is required only if one is already set, then at least 12 characters, then an
    /// exact ordinal match with the repeat. Example: no passphrase set and an 11-character entry
    /// gives `Bkp_PassphraseShort`.
    /// </summary>
    internal string? ValidatePassphraseChange() => HasPassphrase && string.IsNullOrEmpty(CurrentPassphrase)
        ? Galvotec.Pos.Desktop.Resources.Strings.Bkp_PassphraseCurrentRequired
        : ChangePassphrase.Length < 12
            ? Galvotec.Pos.Desktop.Resources.Strings.Bkp_PassphraseShort
            : !string.Equals(ChangePassphrase, ChangePassphraseRepeat, StringComparison.Ordinal)
                ? Galvotec.Pos.Desktop.Resources.Strings.Bkp_PassphraseMismatch
                : null;

    [RelayCommand]
    private async Task ChangePassphraseAsync()
    {
        if (ValidatePassphraseChange() is { } validation) { Message = validation; return; }
        // A first-time setup sends null for the current passphrase, because `HasPassphrase` is
        // false.
        var request = new ChangeBackupPassphraseRequest
        {
            CurrentPassphrase = HasPassphrase ? CurrentPassphrase : null,
            NewPassphrase = ChangePassphrase,
            ConfirmPassphrase = ChangePassphraseRepeat
        };
        // `Run` can succeed even when the approval was cancelled, so `done` records whether the
        // server actually returned new settings.
        var done = false;
        if (await Run(async ct =>
        {
            var result = await Ctx.Approvals.RunAsync<BackupSettingsDto>(
                    Permission.ManageSettings, ChangePassphraseTitle,
                    pin => Ctx.Api.ChangeBackupPassphraseAsync(request, pin, ct), forceApproval: true);
            if (result is { Completed: true, Value: { } settings })
            {
                ApplySettings(settings);
                done = true;
            }
        }) && done)
        {
            // The new passphrase goes to the local store only after the server accepted it; the
            // second argument is true when the user typed it rather than generating it.
            if (Recovery is not null)
                await Recovery.StoreAsync(request.NewPassphrase, !_generatedNewPassphrase);
            _generatedNewPassphrase = false;
            // The autofill flag is reset before the fields are cleared, so the next line's
            // autofill marks only a refill from the store.
            CurrentPassphraseAutofilled = false;
            CurrentPassphrase = ChangePassphrase = ChangePassphraseRepeat = string.Empty;
            AutofillCurrentPassphrase();
            Message = Galvotec.Pos.Desktop.Resources.Strings.Bkp_PassphraseChanged;
        }
    }

    /// <summary>
    /// Restore needs a selected row and the acknowledgement, plus a non-empty password when the row
    /// requires one.
    /// </summary>
    public bool CanRestore => Selected is not null && RestoreUnderstood
        && (!Selected.NeedsPassword || !string.IsNullOrEmpty(RestorePassword));

    public bool HasSelection => Selected is not null;

    /// <summary>
    /// Loads settings, then the list, then integrity; a failure in any step throws out of the whole
    /// load.
    /// </summary>
    protected override async Task LoadAsync(CancellationToken ct)
    {
        ApplySettings(await Ctx.Api.GetBackupSettingsAsync(ct));
        await LoadListAsync(ct);
        Integrity = await Ctx.Api.GetBackupIntegrityAsync(ct);
    }

    /// <summary>
    /// Same load as the page refresh, but wrapped in `Run`, so callers get a success flag instead
    /// of an exception.
    /// </summary>
    internal Task<bool> ReloadForCaptureAsync() =>
        Run(LoadAsync);

    /// <summary>
    /// Changes to `Integrity` also refresh the three properties that are derived from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IntegrityMessage))]
    [NotifyPropertyChangedFor(nameof(RestoreNotice))]
    [NotifyPropertyChangedFor(nameof(CanConfirmDeletion))]
    private BackupIntegrityDto? _integrity;

    public string? IntegrityMessage => Integrity is { Suspicious: true } i ? i.Message : null;
    public string? RestoreNotice => Integrity?.RecoveryMessage;
    public bool CanConfirmDeletion => Integrity?.Suspicious == true;

    [RelayCommand]
    private async Task ConfirmDeletionAsync()
    {
        // A snapshot is taken so the dialog text uses the state that was current when the command
        // started.
        if (Integrity is not { Suspicious: true } snapshot) return;
        // The local time is formatted as day.month.year hour:minute in Turkish culture, with "—"
        // when no sound backup time is known.
        var lastSoundAt = snapshot.LastSoundAt?.ToLocalTime()
            .ToString("dd.MM.yyyy HH:mm", Money.Turkish) ?? "—";
        if (!await Ctx.Dialogs.ConfirmAsync("Silmenin bilerek yapıldığını onayla",
                $"Verileri siz mi sildiniz? Onaylarsanız şimdiki durum sağlam kabul edilir, yeni bir " +
                $"yedek alınır ve son sağlam yedeğin ({lastSoundAt}) özel koruması kalkar (normal " +
                "saklama kuralına döner). Yanlışlıkla silindiyse onaylamayın: listeden o yedeği seçip " +
                "geri yükleyin.", "Evet, bilerek sildim",
                Galvotec.Pos.Desktop.Resources.Strings.Common_Cancel, true)) return;
        var done = false;
        if (await Run(async ct =>
        {
            var result = await Ctx.Approvals.RunAsync<BackupIntegrityDto>(
                    Permission.ManageSettings, "Silmenin bilerek yapıldığını onayla",
                    pin => Ctx.Api.ConfirmSuspiciousDeletionAsync(pin, ct), forceApproval: true);
            // On completion the server's returned integrity replaces the local one, which clears
            // or updates the warning bindings.
            if (result.Completed)
            {
                Integrity = result.Value;
                done = true;
            }
        }) && done)
            Message = "Onaylandı: şimdiki durum sağlam kabul edildi; yeni bir yedek alınıyor.";
    }

    [RelayCommand]
    private Task AckRestoreNoticeAsync() => Run(async ct => Integrity = await Ctx.Api.AcknowledgeAutoRestoreAsync(ct));

    private async Task LoadListAsync(CancellationToken ct)
    {
        var entries = await Ctx.Api.GetBackupsAsync(ct);
        // Clearing first avoids duplicate rows; entries are sorted by `CreatedAt` descending.
        Backups.Clear();
        foreach (var e in entries.OrderByDescending(b => b.CreatedAt)) Backups.Add(new BackupRow(e));
    }

    /// <summary>Geri yüklemeyi onayla çalıştırır; başarılıysa oturumu kapatıp girişe döner.</summary>
    private async Task<bool> RestoreWithApprovalAsync(RestoreBackupRequest request)
    {
        RestoreBackupResultDto? result = null;
        // Returns false when `Run` fails, when the approval is not completed, or when no result
        // came back; true only after sign-out and navigation.
        if (!await Run(async ct =>
        {
            var approval = await Ctx.Approvals.RunAsync<RestoreBackupResultDto>(
                Permission.ManageSettings, Galvotec.Pos.Desktop.Resources.Strings.Bkp_RestoreTitle,
                pin => Ctx.Api.RestoreBackupAsync(request, pin, ct), forceApproval: true);
            if (approval.Completed) result = approval.Value;
        }) || result is null) return false;
        await Ctx.Dialogs.ShowMessageAsync(Galvotec.Pos.Desktop.Resources.Strings.Bkp_RestoreTitle,
            string.Format(Galvotec.Pos.Desktop.Resources.Strings.Bkp_Restored, result.RestoredFrom,
                result.SafetyBackup, result.Message), false);
        // The session ends before navigating, so the login page opens with no signed-in user.
        Ctx.Session.SignOut();
        await Ctx.Navigator.ToLoginAsync(Galvotec.Pos.Desktop.Resources.Strings.Bkp_ReLogin);
        return true;
    }

    internal void ApplySettings(BackupSettingsDto s)
    {
        Settings = s;
        DailyTime = s.DailyTime;
        ExternalDirectory = s.ExternalDirectory;
        Healthy = s.Healthy;
        // The last success time is shown in local time, or "—"; the unhealthy text adds
        // `LastError`, or "-".
        HealthText = s.Healthy
            ? string.Format(Galvotec.Pos.Desktop.Resources.Strings.Bkp_Healthy, s.LastSuccessAt?.ToLocalTime().ToString("dd.MM.yyyy HH:mm", Money.Turkish) ?? "—")
            : string.Format(Galvotec.Pos.Desktop.Resources.Strings.Bkp_Unhealthy, s.LastSuccessAt?.ToLocalTime().ToString("dd.MM.yyyy HH:mm", Money.Turkish) ?? "—", s.LastError ?? "-");
    }

    [RelayCommand]
    private async Task BackupNowAsync()
    {
        // Whitespace-only input counts as no password. Example: "abc" is rejected as too short,
        // while "   " makes an unprotected backup.
        var password = string.IsNullOrWhiteSpace(ManualPassword) ? null : ManualPassword;
        if (password is not null && password.Length < 8)
        {
            Message = Galvotec.Pos.Desktop.Resources.Strings.Bkp_PasswordShort;
            return;
        }
        BackupEntryDto? entry = null;
        // The list and settings are refreshed inside the same `Run`, so a failure there also
        // suppresses the success message.
        if (await Run(async ct =>
        {
            entry = await Ctx.Api.CreateBackupAsync(new CreateBackupNowRequest { Password = password }, ct);
            await LoadListAsync(ct);
            var s = await Ctx.Api.GetBackupSettingsAsync(ct);
            ApplySettings(s);
        }) && entry is not null)
        {
            // The manual password is cleared only after a successful backup.
            ManualPassword = null;
            Message = string.Format(Galvotec.Pos.Desktop.Resources.Strings.Bkp_Created, entry.FileName, BackupTexts.Size(entry.SizeBytes));
        }
    }

    internal UpdateBackupSettingsRequest? BuildSettings(out string? error)
    {
        error = null;
        var time = DailyTime?.Trim() ?? string.Empty;
        // Only 24-hour HH:mm is accepted: "03:00" and "23:59" pass, while "3:00" and "24:00" fail.
        if (!System.Text.RegularExpressions.Regex.IsMatch(time, "^([01][0-9]|2[0-3]):[0-5][0-9]$"))
        {
            error = Galvotec.Pos.Desktop.Resources.Strings.AdmDlv_TimeInvalid;
            return null;
        }
        // Null or empty keeps the current passphrase; 1 to 11 characters is rejected.
        if (NewPassphrase is { Length: > 0 and < 12 })
        {
            error = Galvotec.Pos.Desktop.Resources.Strings.Bkp_PassphraseShort;
            return null;
        }
        return new UpdateBackupSettingsRequest
        {
            DailyTime = time,
            ExternalDirectory = string.IsNullOrWhiteSpace(ExternalDirectory) ? null : ExternalDirectory.Trim(),
            Passphrase = string.IsNullOrEmpty(NewPassphrase) ? null : NewPassphrase
        };
    }

    [RelayCommand]
    private async Task SaveSettingsAsync()
    {
        // Read-only access is checked before validation, so no validation message appears in that
        // mode.
        if (!CanWrite) { Message = Galvotec.Pos.Desktop.Resources.Strings.Lic_ReadOnly; return; }
        var req = BuildSettings(out var err);
        if (req is null) { Message = err; return; }
        if (await Run(async ct =>
        {
            var s = await Ctx.Api.SaveBackupSettingsAsync(req, ct);
            ApplySettings(s);
        }))
        {
            // The local store is updated only after the server saved the passphrase, and always
            // with true as its second argument.
            if (Recovery is not null && !string.IsNullOrEmpty(req.Passphrase))
                await Recovery.StoreAsync(req.Passphrase, true);
            NewPassphrase = null;
            Saved();
        }
    }

    [RelayCommand]
    private async Task RestoreAsync()
    {
        // `CanRestore` is checked again because the command can run without going through the
        // bound state.
        if (Selected is not { } row || !CanRestore) return;
        if (!await Ctx.Dialogs.ConfirmAsync(Galvotec.Pos.Desktop.Resources.Strings.Bkp_RestoreTitle,
                string.Format(Galvotec.Pos.Desktop.Resources.Strings.Bkp_RestoreWarning, row.When, row.Dto.FileName),
                Galvotec.Pos.Desktop.Resources.Strings.Bkp_RestoreConfirm,
                Galvotec.Pos.Desktop.Resources.Strings.Common_Cancel, true)) return;

        // `Confirm` is set because the user has just accepted the warning dialog.
        var request = new RestoreBackupRequest { FileName = row.Dto.FileName, Password = string.IsNullOrEmpty(RestorePassword) ? null : RestorePassword, Confirm = true };
        if (!await RestoreWithApprovalAsync(request)) return;
        // Reached only when the restore succeeded, after navigation to login has already happened.
        RestorePassword = null;
        RestoreUnderstood = false;
    }

    // --- Dışa aktar / içe aktar ---

    public bool CanImport => ImportUnderstood;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanImport))]
    private string? _importPassword;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanImport))]
    private bool _importUnderstood;

    [RelayCommand]
    private async Task ExportAsync()
    {
        var entry = Selected?.Dto;
        // With no row selected, a fresh backup is created and exported instead; if that fails, the
        // export stops.
        if (entry is null && !await Run(async ct =>
            {
                entry = await Ctx.Api.CreateBackupAsync(new CreateBackupNowRequest(), ct);
                await LoadListAsync(ct);
            })) return;
        if (entry is null) return;
        var chosen = await Ctx.Dialogs.PickSaveFileAsync(entry.FileName, "Lokmo yedeği (*.k16bak)|*.k16bak");
        if (string.IsNullOrWhiteSpace(chosen)) return;
        // The extension is appended when missing: "x" becomes "x.k16bak".
        var path = chosen.EndsWith(".k16bak", StringComparison.OrdinalIgnoreCase) ? chosen : chosen + ".k16bak";
        // The download goes to a ".part" file first, so an interrupted export never leaves a
        // partial file under the final name.
        var part = path + ".part";
        var fileName = entry.FileName;
        if (!await Run(async ct =>
            {
                try
                {
                    // The stream is disposed before the move so the file handle is closed when
                    // `MoveFile` runs.
                    await using (Stream output = CreateFile(part))
                        await Ctx.Api.DownloadBackupAsync(fileName, output, ct);
                    MoveFile(part, path);
                }
                catch
                {
                    DeleteFile(part);
                    throw;
                }
            })) return;
        Message = string.Format("Yedek dışa aktarıldı: {0}", path);
        // Görsel dosya yedeği varsa yanına ayrıca indirilir; yoksa yalnız veritabanı dışa aktarılır.
        if (entry.FilesFileName is not { } filesName) return;
        // The files backup is saved next to the database export, under the paired name derived
        // from the entry's server file name.
        var filesPath = Path.Combine(Path.GetDirectoryName(path) ?? string.Empty, BackupTransferTexts.FilesPairName(entry.FileName));
        var filesPart = filesPath + ".part";
        if (await Run(async ct =>
            {
                try
                {
                    await using (Stream output = CreateFile(filesPart))
                        await Ctx.Api.DownloadBackupAsync(filesName, output, ct);
                    MoveFile(filesPart, filesPath);
                }
                catch
                {
                    DeleteFile(filesPart);
                    throw;
                }
            }))
            Message = string.Format("Yedek dışa aktarıldı: {0} (görsel dosya yedeği: {1})", path, filesPath);
    }

    [RelayCommand]
    private async Task ImportAsync()
    {
        // Importing requires the user to acknowledge first that current data will be replaced.
        if (!ImportUnderstood) { Message = "Önce mevcut verilerin değişeceğini onaylayın."; return; }
        var chosen = await Ctx.Dialogs.PickOpenFileAsync("Lokmo yedeği (*.k16bak)|*.k16bak");
        if (string.IsNullOrWhiteSpace(chosen)) return;
        // Only the extension is checked here; the content is validated by the server import.
        if (!chosen.EndsWith(".k16bak", StringComparison.OrdinalIgnoreCase)) { Message = "Lütfen .k16bak uzantılı bir Lokmo yedeği seçin."; return; }
        var fileName = Path.GetFileName(chosen);
        if (!await Ctx.Dialogs.ConfirmAsync(Galvotec.Pos.Desktop.Resources.Strings.Bkp_RestoreTitle,
                string.Format("{0} dosyası geri yüklenecek. Bu bilgisayardaki mevcut veriler dosyadakilerle değişir; öncesinde otomatik güvenlik yedeği alınır. Devam edilsin mi?", fileName),
                Galvotec.Pos.Desktop.Resources.Strings.Bkp_RestoreConfirm,
                Galvotec.Pos.Desktop.Resources.Strings.Common_Cancel, true)) return;
        BackupImportResultDto? imported = null;
        // Eşlik eden dosyalar yedeği aynı klasörde de varsa önce o içe aktarılır (yoksa akış
        // veritabanı-yalnız kalır).
        var siblingFiles = Path.Combine(Path.GetDirectoryName(chosen) ?? string.Empty, BackupTransferTexts.FilesPairName(fileName));
        // The companion files backup is imported first; if that fails, the main import is not
        // attempted.
        if (FileExists(siblingFiles))
        {
            var siblingName = Path.GetFileName(siblingFiles);
            if (!await Run(async ct =>
                {
                    await using Stream filesInput = OpenFile(siblingFiles);
                    // 2147483648 bytes is 2 GiB; the size is checked only when the stream can
                    // report its length.
                    if (filesInput.CanSeek && filesInput.Length > 2147483648L) throw new InvalidOperationException("Yedek dosyası 2 GB'tan büyük olamaz.");
                    await Ctx.Api.ImportBackupAsync(filesInput, siblingName, ct);
                })) return;
        }
        if (!await Run(async ct =>
            {
                await using Stream input = OpenFile(chosen);
                if (input.CanSeek && input.Length > 2147483648L) throw new InvalidOperationException("Yedek dosyası 2 GB'tan büyük olamaz.");
                // After the import the list is reloaded so the imported entry appears among
                // `Backups`.
                imported = await Ctx.Api.ImportBackupAsync(input, fileName, ct);
                await LoadListAsync(ct);
            }) || imported is null) return;
        // A warning is shown but does not stop the restore.
        if (imported.Warning is { } warning) Message = warning;
        var request = new RestoreBackupRequest
        {
            FileName = imported.Entry.FileName,
            Password = string.IsNullOrEmpty(ImportPassword) ? null : ImportPassword,
            Confirm = true
        };
        // If the restore fails or is declined, the imported row is selected in the refreshed list;
        // selecting it also clears the restore fields.
        if (!await RestoreWithApprovalAsync(request)) { Selected = Backups.FirstOrDefault(b => b.Dto.FileName == imported.Entry.FileName); return; }
        ImportPassword = null;
        ImportUnderstood = false;
    }

    /// <summary>
    /// Autofill runs first, then the passphrase- and folder-derived properties are raised so their
    /// bindings reread the new settings.
    /// </summary>
    partial void OnSettingsChanged(BackupSettingsDto? value)
    {
        AutofillCurrentPassphrase();
        OnPropertyChanged(nameof(HasPassphrase));
        OnPropertyChanged(nameof(PassphraseStatus));
        OnPropertyChanged(nameof(ChangePassphraseTitle));
        OnPropertyChanged(nameof(FilesFolderNote));
    }
    /// <summary>
    /// A new selection drops the previous acknowledgement and password, so they never carry over to
    /// another backup.
    /// </summary>
    partial void OnSelectedChanged(BackupRow? value)
    {
        RestoreUnderstood = false;
        RestorePassword = null;
        OnPropertyChanged(nameof(CanRestore)); OnPropertyChanged(nameof(HasSelection));
    }
    partial void OnRestorePasswordChanged(string? value) => OnPropertyChanged(nameof(CanRestore));
    partial void OnRestoreUnderstoodChanged(bool value) => OnPropertyChanged(nameof(CanRestore));
    partial void OnChangePassphraseChanged(string value)
    {
        // Any edit that makes the text empty or not a generated code marks the passphrase as
        // user-chosen.
        if (value.Length == 0 || !RecoveryCode.IsGenerated(value)) _generatedNewPassphrase = false;
    }
}
