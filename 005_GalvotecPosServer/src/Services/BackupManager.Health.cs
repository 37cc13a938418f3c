/*
 * Keeps the backup folder trimmed, judges backup health, records content fingerprints and reports
 * integrity and recovery status to the user. Retention runs three deletion passes in order: the
 * daily and weekly limits, then deltas left without a full backup, then guard orphans. Health
 * evaluation first resumes any pending backup, then stamps the first-seen time, and only then
 * refreshes health. The user actions, confirming suspicious content or acknowledging a recovery
 * notice, write a security event and then return a freshly built integrity DTO. Integrity and
 * recovery data are read from files in the backup directory through BackupGuard,
 * DatabaseRecoveryStore and SchemaAcceptance.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Galvotec.Pos.Contracts.Backup;
using Galvotec.Pos.Data;
using Galvotec.Pos.Data.Auditing;
using Galvotec.Pos.Data.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using Galvotec.Pos.Server.Security;

namespace Galvotec.Pos.Server.Services;

/// <summary>
/// Veritabanı yedeği: saklama temizliği, sağlık durumu ve içerik güvenliği.
/// </summary>
public sealed partial class BackupManager
{
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive property matching when
    /// reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Keys are compared ordinal-ignore-case, so two keys that differ only in letter case share one
    /// entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, PendingStateWrite> PendingStates = new(StringComparer.OrdinalIgnoreCase);
    internal static readonly TimeSpan RetryDelay = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan PendingRetryInterval = TimeSpan.FromMinutes(45);
    /// <summary>
    /// Holds one semaphore per key, and keys that differ only in letter case share a semaphore.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> DirectoryGates = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The internal setter lets the two-minute default be changed at run time.
    /// </summary>
    internal static TimeSpan RestoreGateWait { get; set; } = TimeSpan.FromMinutes(2);

    /// <summary>
    /// This is true as soon as any key name is listed, even if the store holds no value for it;
    /// SnapshotKeys drops such names.
    /// </summary>
    public bool KeysIncluded => BackupKeyBundle.KeyNames.Count > 0;

    /// <summary>Mevcut şifreleme anahtarlarının anlık kopyası.</summary>
    private Dictionary<string, byte[]> SnapshotKeys()
        => BackupKeyBundle.KeyNames
            .Select(Entry)
            .Where(x => x.Item2 is not null)
            .ToDictionary(x => x.Item1, x => x.Item2!, StringComparer.Ordinal);

    /// <summary>
    /// Installs only the keys that are missing or differ from the stored ones. Field encryption is
    /// reconfigured only if at least one key changed. For example, with two incoming keys where one
    /// is identical and one is new, there is one Install call, changed becomes true, and the
    /// protector is rebuilt.
    /// </summary>
    private void InstallKeys(IReadOnlyDictionary<string, byte[]> keys)
    {
        var changed = false;
        foreach (var (name, value) in keys)
        {
            var current = this.keys.TryRead(name);
            // FixedTimeEquals returns false when the lengths differ, so a key whose length changed
            // is also reinstalled.
            if (current is not null && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(current, value)) continue;
            this.keys.Install(name, value);
            changed = true;
        }

        if (!changed) return;
        // Both keys are requested at 32 bytes, the AES-256 key size, and are created if absent.
        // The new protector replaces the global field encryption configuration.
        Galvotec.Pos.Data.Security.FieldEncryption.Configure(new AesGcmFieldProtector(
            this.keys.GetOrCreate(KeyStore.FieldKeyName, 32), this.keys.GetOrCreate(KeyStore.FieldSearchKeyName, 32)));
        logger.LogWarning("Yedekten geri yazılan şifreleme anahtarlarıyla yeniden şifrelendi; sihirbaz tamamlanmamış olabilir.");
    }

    // Çalışma zamanı bağlantısıyla yeni bir veritabanı bağlamı.
    private PosDbContext CreateDbContext()
        => new(new DbContextOptionsBuilder<PosDbContext>().UseSqlServer(connection.Runtime).Options, audit, null, null);

    /// <summary>
    /// A failed delete in any pass is logged and skipped, and the file stays for the next run.
    /// </summary>
    private void ApplyRetention(string directory, BackupSettingsRecord settings)
    {
        // The scan is materialized once, so later deletions do not change this list while it is
        // enumerated.
        List<(FileInfo File, BackupKind Kind, BackupKeyKind Key, DateTime At)> backups = ScanDirectory(directory).ToList();

        // Protected names are read once, before any deletion. A name in this set survives even
        // when the retention rules would remove it.
        IReadOnlySet<string> protect = ProtectedNames(directory);
        foreach (string file in RetentionDeletes(backups.Select(f => (f.File.Name, f.Kind, f.At)), settings.KeepDaily, settings.KeepWeekly)
                     .Where(n => !protect.Contains(n)))
        {
            try
            {
                // File.Delete does not throw when the file is already gone.
                File.Delete(Path.Combine(directory, file));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                logger.LogWarning(ex, "Yedek silinemedi, sonraki çalışmada tekrar denenecek: {File}", file);
            }
        }

        // Hiçbir tam yedeğe bağlanmayan yetim deltalar silinir.
        List<(string Name, DateTime At)> remaining = ScanDirectory(directory).Select(f => (f.File.Name, f.At)).ToList();
        // The directory is scanned again after the first pass, so files deleted there are not
        // counted when orphan deltas are looked for.
        List<(string Name, DateTime At)> all = BackupFilesService.Scan(directory).Select(a => (a.File.Name, a.Stamp)).ToList();
        foreach (string orphan in BackupFilesService.RetentionDeletes(remaining, all))
        {
            try
            {
                File.Delete(Path.Combine(directory, orphan));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                logger.LogWarning(ex, "Yetim delta silinemedi, sonraki çalışmada tekrar denenecek: {File}", orphan);
            }
        }

        // Runs last, after both backup deletion passes.
        BackupGuard.DeleteOrphans(directory, logger);
    }

    /// <summary>Bugünkü yedek durumu — sihirbaz, durum raporu ve uyarı için.</summary>
    public (bool Ok, string Message) Health(BackupSettingsRecord settings, BackupStateRecord state)
    {
        // The setting is clamped to between 12 and 168 hours. A setting of 6 gives 12, 200 gives
        // 168, and 48 stays 48.
        TimeSpan limit = TimeSpan.FromHours(Math.Clamp(settings.HealthWarningHours, 12, 168));
        // With no success and no first-seen time, the reference is now, so the difference is zero
        // and the result is healthy.
        DateTimeOffset reference = state.LastSuccessAt ?? state.FirstSeenAt ?? time.GetUtcNow();
        // The comparison is strictly greater, so an age exactly equal to the limit still counts as
        // healthy.
        if (time.GetUtcNow() - reference > limit)
        {
            // ToLocalTime uses the process's local zone here, whereas FormatLocal uses
            // time.LocalTimeZone.
            string last = state.LastSuccessAt is { } at
                ? $"Son başarılı yedek {at.ToLocalTime():dd.MM.yyyy HH:mm}, {limit.TotalHours:0} saat içinde yedek alınmadı."
                : $"Bugüne kadar hiç başarılı yedek alınmamış, {limit.TotalHours:0} saat içinde yedek alınmadı.";
            return (false, last);
        }

        string ok = state.LastSuccessAt is { } success
            ? $"Son başarılı yedek: {success.ToLocalTime():dd.MM.yyyy HH:mm}."
            : "Veri güvende.";
        return (true, ok);
    }

    /// <summary>Otomatik yedek denetiminden sonra sağlık durumunu değerlendirir ve uyarıyı günceller.</summary>
    public async Task<(bool Warning, string Message)> EvaluateHealthAsync(CancellationToken ct)
    {
        // Runs before state is loaded, so the state read next reflects any backup it completes.
        await ResumePendingBackupAsync(ct);

        BackupSettingsRecord settings = await LoadSettingsAsync(ct);
        BackupStateRecord state = await LoadStateAsync(ct);

        // İlk görülme anı damgalanır; uyarı süresi buradan hesaplanır.
        if (state.FirstSeenAt is null)
        {
            // Persisted only once. Later calls find the value set and skip the save.
            state.FirstSeenAt = time.GetUtcNow();
            await SaveStateAsync(state, ct);
        }

        var (healthy, message) = await RefreshHealthAsync(settings, state, ct);
        // The health flag is inverted into a warning flag.
        return (!healthy, message);
    }

    /// <summary>Yedeğin içerik parmak izini kaydeder; şüpheli içerik güvenlik olayı olarak işlenir.</summary>
    private void SaveFingerprint(string file, BackupContentSummary? summary)
    {
        // A null summary means nothing is saved, logged or recorded.
        if (summary is null) return;
        try
        {
            BackupGuard.Save(directory, file, summary);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(ex, "Yedek parmak izi kaydedilemedi, sonraki işlemde içerik güvenliği aşamasız devam edecek: {File}", file);
            // Returning here means a suspicious summary that could not be saved is neither logged
            // as suspicious nor recorded as an event.
            return;
        }

        if (!summary.Suspicious) return;
        logger.LogWarning("İçerik uyarısı; şüpheli yedek asla varsayılan yedek haline getirilmiyor: {File}: {Reasons} ({Baseline})", file, string.Join(", ", summary.Reasons), summary.BaselineFile);

        // Günlüğün kendisi de uyarıyı iletmeli; olay güvenlik kaydına da yazılır.
        db.AddSecurityEvent(
            "Backup.ContentAnomaly",
            "critical",
            file,
            new { reasons = summary.Reasons, baselineFile = summary.BaselineFile });
    }

    /// <summary>Saklama temizliğinde silinmemesi gereken yedek dosyaları.</summary>
    private static IReadOnlySet<string> ProtectedNames(string directory)
        => BackupGuard.ProtectedNames(directory);

    /// <summary>Zamanı yerel saat dilimine çevirip biçimlendirir.</summary>
    private string FormatLocal(DateTimeOffset value)
        => TimeZoneInfo.ConvertTime(value, time.LocalTimeZone).ToString("dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("tr-TR"));

    /// <summary>Yedek içerik bütünlüğü ve geri yükleme durumu.</summary>
    public BackupIntegrityDto GetIntegrity()
    {
        BackupIntegrityStatus g = BackupGuard.Status(directory);
        string? warning = null;
        if (g.Suspicious)
        {
            // A warning is produced only for suspicious content, and its text depends on whether a
            // last sound backup time exists.
            warning = g.LastSoundAt is { } last
                ? "Son yedek yedek yedeği ohuya yedek kaydı: " + FormatLocal(last) + ". "
                : "Son yedek yedeği yerel uydu yedek kaydı yok. Güvenli alma koordinatı (Uydu yedek). ";
        }

        DatabaseRecoveryRecord recovery = DatabaseRecoveryStore.Load(directory);
        string? result = null;
        // Recovery text is built only while the record is unacknowledged.
        if (recovery.AcknowledgedAt is null)
        {
            // A failure is shown only when SeenAt is later than AttemptAt. If either is missing,
            // no text is produced.
            if (recovery.State == "AutoRestored" && recovery.SourceAt is { } restored) result = RecoveryTexts.Restored(FormatLocal(restored));
            else if (recovery.IsFailure && recovery.SeenAt is { } failed && recovery.AttemptAt is { } attempt && failed > attempt) result = RecoveryTexts.AfterFailure(recovery);
        }

        // The recovery state is reported only when a result text exists; the source and restore
        // times are passed through regardless.
        return new BackupIntegrityDto(g.Suspicious, g.SuspiciousAt, g.LastSoundAt, g.LastSoundFile, g.Reasons, warning, result is null ? null : recovery.State, recovery.SourceAt, recovery.RestoredAt, result, SchemaAcceptanceText());
    }

    /// <summary>Kabul edilen şema uyumsuzluğu için bilgi metni.</summary>
    private string? SchemaAcceptanceText()
    {
        SchemaAcceptanceRecord? acceptance = SchemaAcceptance.Load(directory);
        // Returns null when no acceptance record is stored.
        return acceptance is null ? null : $"Dikkat: bu sürüm için şema kabul edildi ({FormatLocal(acceptance.At)}, {acceptance.Backup})";
    }

    /// <summary>Şüpheli içeriği kullanıcı onayıyla kabul eder ve güvenlik olayı olarak kaydeder.</summary>
    public async Task<BackupIntegrityDto> ConfirmDeletionAsync(string userName, CancellationToken ct)
    {
        // The status is captured before Accept, so the event records the reasons and baseline that
        // were in effect.
        BackupIntegrityStatus before = BackupGuard.Status(directory);
        DateTimeOffset now = time.GetUtcNow();
        // Null means nothing was accepted. In that case no copy, event or log is written, and only
        // the current integrity is returned.
        string? file = BackupGuard.Accept(directory, userName, now);
        if (file is not null)
        {
            // The acceptance is also applied to the external directory taken from the settings.
            BackupGuard.AcceptCopy((await LoadSettingsAsync(ct)).ExternalDirectory, file, userName, now);
            db.AddSecurityEvent("Backup.ContentConfirmed", "critical", file, new { userName, reasons = before.Reasons, baselineFile = before.LastSoundFile });
            await db.SaveChangesAsync(ct);
            logger.LogWarning("Şüpheli içerik bilinçli onaylı: {File}. Onaylayan: {User}", file, userName);
        }

        return GetIntegrity();
    }

    /// <summary>Otomatik geri yükleme veya başarısız kurtarma bildirimini kullanıcı adına onaylar.</summary>
    public async Task<BackupIntegrityDto> AcknowledgeAutoRestoreAsync(string userName, CancellationToken ct)
    {
        DatabaseRecoveryRecord s = DatabaseRecoveryStore.Load(directory);
        // Only an unacknowledged auto-restore or failure is acknowledged, so a repeated call
        // changes nothing.
        if (s.AcknowledgedAt is null && (s.State == "AutoRestored" || s.IsFailure))
        {
            DatabaseRecoveryStore.Update(directory, record => { record.AcknowledgedAt = time.GetUtcNow(); record.AcknowledgedBy = userName; });
            db.AddSecurityEvent("Backup.ValidationConfirmed", "critical", s.SourceFile ?? "(elektronik sarmal)", new { userName, state = s.State });
            await db.SaveChangesAsync(ct);
        }

        return GetIntegrity();
    }

    /// <summary>Geri yüklemeden sonra içerik tabanını yeniden kurar; onaylanmamış kurtarma hatası kapatılır.</summary>
    private void ResetBaselineAfterRestore(string source, string userName)
    {
        // A single timestamp is used for both the baseline reset and the acknowledgment.
        DateTimeOffset now = time.GetUtcNow();
        try
        {
            BackupGuard.ResetBaseline(directory, now, "Geri yükleme sonrası taban: " + source);
            DatabaseRecoveryRecord r = DatabaseRecoveryStore.Load(directory);
            // The acknowledger is recorded as the user name with " (kayıt)" appended.
            if (r.IsFailure && r.AcknowledgedAt is null) DatabaseRecoveryStore.Update(directory, record => { record.AcknowledgedAt = now; record.AcknowledgedBy = userName + " (kayıt)"; });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Errors are logged, not rethrown, so the caller continues after a failed baseline
            // reset.
            logger.LogWarning(ex, "İçerik taban yeniden kurulamadı, sonraki alma koordinatına kadar kritik uyarı gösteri.");
        }
    }

    /// <summary>
    /// Delegates to the overload with the current UTC time and the configured local zone.
    /// </summary>
    private void MergeState(BackupStateRecord current, BackupStateRecord incoming)
        => MergeState(current, incoming, time.GetUtcNow(), time.LocalTimeZone);

    /// <summary>
    /// Surrounding whitespace is trimmed first, then every trailing forward slash is removed: "
    /// /a/b// " becomes "/a/b". Backslashes are kept.
    /// </summary>
    internal static string TrimTrailingSlash(string value)
        => value.Trim().TrimEnd('/');

    /// <summary>
    /// The value is null when the store has no key of that name.
    /// </summary>
    private (string, byte[]?) Entry(string name)
        => (name, this.keys.TryRead(name));

    private sealed record PendingStateWrite(string FileName, BackupStateRecord State);

    /// <summary>
    /// The constructor sets UserName only when it is unset and always sets Operation to "Backup".
    /// Dispose is empty, so both values remain after disposal.
    /// </summary>
    private sealed class AuditScope : IDisposable
    {
        public AuditScope(AuditContext audit, string userName)
        {
            audit.UserName ??= userName;
            audit.Operation = "Backup";
        }

        public void Dispose()
        {
        }
    }
}
