/*
 * Keeps the backup settings and backup state as JSON rows in db.IntegrationSettings under
 * SettingsKey and StateKey, and supports the local and cloud backup flow around them. Every load
 * normalizes the values. Saving state folds in the row already stored through MergeState, so two
 * writers do not wipe out each other's facts, and RememberState also keeps a merged copy per
 * directory in RecentStates. The passphrase goes through keyRing, with security events written to
 * db. Cloud uploads use the custom or default URL and a pending-retry check, and backup files are
 * found and sorted by parsing their names with KindRegex.
 */
using System.Text.Json;
using Galvotec.Pos.Server.Plans;

using System.Text.RegularExpressions;
using Galvotec.Pos.Contracts.Backup;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration;
using Galvotec.Pos.Server.Integration.Connections;
using Galvotec.Pos.Server.Realtime;
using Galvotec.Pos.Server.Security;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

using Galvotec.Pos.Core.Settings;

namespace Galvotec.Pos.Server.Services;

/// <summary>Yedekleme ayarları, anahtarı ve zamanlama durumunun tek yuvası.</summary>
public sealed partial class BackupManager
{
    /// <summary>
    /// Row keys in db.IntegrationSettings; LoadSettingsAsync, LoadStateAsync, SaveAsync and
    /// SaveStateAsync all look rows up by these exact strings.
    /// </summary>
    public const string SettingsKey = "backup.settings";
    public const string StateKey = "backup.state";

    private const int BackupTimeoutSeconds = 20;

    private const int RawSizeSampleSize = 5;

    private readonly PosDbContext db;
    private readonly BackupService raw;

    private readonly string directory;

    private readonly IntegrationSecrets secrets;
    private readonly KeyStore keys;
    private readonly IBackupUploader cloud;
    private readonly PosEventPublisher events;
    private readonly MaintenanceMode maintenance;
    private readonly HubConnectionRegistry hubs;
    private readonly SessionCache sessions;
    private readonly SettingsCache settingsCache;
    private readonly MenuService menu;
    private readonly BusinessClock clock;
    private readonly DatabaseConnectionInfo connection;
    private readonly Data.Auditing.AuditContext audit;
    private readonly TimeProvider time;
    private readonly ILogger<BackupManager> logger;
    private readonly BackupKeyRing keyRing;
    /// <summary>
    /// These optional collaborators can be null when not supplied; members that use them go through
    /// ?. or an explicit null check.
    /// </summary>
    private readonly CloudBackupDefaults? cloudDefaults;
    private readonly RecoveryKitService? recovery;
    private readonly BackupFilesService? files;
    private readonly IDatabaseAdmin databaseAdmin;
    private readonly Plans.PlanLimitService? planLimits;

    public const string FilesMissingNote = "Görseller bu yedekte yok, yeniden yükleyin.";

    /// <summary>
    /// True only when the plan sets an upload interval longer than one day and the last successful
    /// upload is within that interval minus one hour. For example, with 7 days, a success 6 days 22
    /// hours ago is under 6 days 23 hours, so true; at 6 days 23½ hours it is false. A null plan,
    /// or an interval of one day or less, always gives false.
    /// </summary>
    internal bool CloudScheduleSatisfied()
    {
        var days = planLimits?.CloudBackupIntervalDays;
        if (days is null or <= 1)
            return false;
        var last = CloudBackupUploader.LoadState(directory).LastSuccessAt;
        return last is { } at && time.GetUtcNow() - at < TimeSpan.FromDays(days.Value) - TimeSpan.FromHours(1);
    }

    public BackupManager(
        PosDbContext db, BackupService raw, BackupDirectory directory, IntegrationSecrets secrets, KeyStore keys,
        IBackupUploader uploader, PosEventPublisher events, MaintenanceMode maintenance, HubConnectionRegistry hubs,
        SessionCache sessions, SettingsCache settingsCache, MenuService menu, BusinessClock clock,
        DatabaseConnectionInfo connection, Data.Auditing.AuditContext audit, TimeProvider time,
        ILogger<BackupManager> logger, BackupKeyRing keyRing, CloudBackupDefaults? cloudDefaults = null,
        RecoveryKitService? recovery = null, BackupFilesService? files = null,
        IDatabaseAdmin? databaseAdmin = null, Plans.PlanLimitService? planLimits = null)
    {
        this.planLimits = planLimits;
        // With no admin supplied, a DatabaseAdmin is built here with a null logger and its
        // optional arguments left null.
        this.databaseAdmin = databaseAdmin ?? new DatabaseAdmin(
            connection, keys, time, NullLogger<DatabaseAdmin>.Instance, null, null, null, null, null, null);
        this.files = files;
        this.cloudDefaults = cloudDefaults;
        this.recovery = recovery;
        this.keyRing = keyRing;
        this.db = db;
        this.raw = raw;
        // Only the path of the BackupDirectory is kept, and every file and state lookup below uses
        // it.
        this.directory = directory.Path;
        this.secrets = secrets;
        this.keys = keys;
        cloud = uploader;
        this.events = events;
        this.maintenance = maintenance;
        this.hubs = hubs;
        this.sessions = sessions;
        this.settingsCache = settingsCache;
        this.menu = menu;
        this.clock = clock;
        this.connection = connection;
        this.audit = audit;
        this.time = time;
        this.logger = logger;
    }

    /// <summary>
    /// An EF concurrency exception and the SQL Server duplicate-key errors 2601 and 2627 are
    /// treated as the same kind of conflict.
    /// </summary>
    private static bool IsConcurrencyConflict(Exception ex)
        => ex is DbUpdateConcurrencyException
           || ex is DbUpdateException { InnerException: SqlException { Number: 2601 or 2627 } };

    /// <summary>
    /// The JSON round trip makes a separate snapshot, so later changes to the caller's object do
    /// not reach the cached entry. The full path is the key, so different spellings of one folder
    /// share an entry. On update, the old state is merged into the snapshot, and the old file name
    /// is kept when the new one is null.
    /// </summary>
    private void RememberState(string? fileName, BackupStateRecord state)
    {
        var snapshot = JsonSerializer.Deserialize<BackupStateRecord>(JsonSerializer.Serialize(state, JsonOptions), JsonOptions)!;
        var now = time.GetUtcNow();
        RecentStates.AddOrUpdate(Path.GetFullPath(directory),
            _ => new RecentState(fileName, snapshot),
            (_, old) =>
            {
                MergeState(snapshot, old.State, now, time.LocalTimeZone);
                return new RecentState(fileName ?? old.FileName, snapshot);
            });
    }

    /// <summary>
    /// Settings always pass through BackupStandard.Apply on the way out, so callers never see the
    /// raw stored record.
    /// </summary>
    public async Task<BackupSettingsRecord> LoadSettingsAsync(CancellationToken ct)
        => BackupStandard.Apply(await LoadSettingAsync<BackupSettingsRecord>(SettingsKey, ct));

    public async Task<BackupStateRecord> LoadStateAsync(CancellationToken ct)
    {
        var state = await LoadSettingAsync<BackupStateRecord>(StateKey, ct);
        // Timestamps from a clock that was set ahead are cleared here before anyone reads them.
        NormalizeState(state, time.GetUtcNow(), time.LocalTimeZone);
        return state;
    }

    /// <summary>
    /// MergeState is passed as the reconcile step, so the stored row is folded into the new state
    /// before it overwrites that row.
    /// </summary>
    internal Task SaveStateAsync(BackupStateRecord state, CancellationToken ct)
        => SaveAsync<BackupStateRecord>(StateKey, state, "system", ct, MergeState);

    /// <summary>
    /// Merges other into target. LastError comes from whichever record has the later LastEventAt,
    /// success and attempt times take the later value, LastScheduledDate takes the later day, and
    /// FirstSeenAt takes the earlier. Example: target succeeded at 10:00 with no error, and other
    /// failed at 11:00 with error "x". 11:00 beats 10:00, so target gets "x" and an 11:00 attempt
    /// but keeps its 10:00 success. Both sides are normalized first, so a bogus future value cannot
    /// win.
    /// </summary>
    internal static void MergeState(
        BackupStateRecord target, BackupStateRecord other, DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        NormalizeState(target, now, zone);
        NormalizeState(other, now, zone);
        if (LastEventAt(other) > LastEventAt(target))
            target.LastError = other.LastError;
        target.LastSuccessAt = Latest(target.LastSuccessAt, other.LastSuccessAt);
        target.LastAttemptAt = Latest(target.LastAttemptAt, other.LastAttemptAt);
        if (other.LastScheduledDate is { } otherDate
            && (target.LastScheduledDate is not { } ownDate || otherDate > ownDate))
            target.LastScheduledDate = otherDate;
        if (other.FirstSeenAt is { } otherSeen
            && (target.FirstSeenAt is not { } ownSeen || otherSeen < ownSeen))
            target.FirstSeenAt = otherSeen;
    }

    /// <summary>
    /// Values beyond now plus FutureTolerance are dropped. Success and attempt become null, and
    /// FirstSeenAt becomes UnixEpoch, so it reads as long ago rather than unknown. A
    /// LastScheduledDate after today in the given zone, or the local zone when none is given,
    /// becomes yesterday. If today is day D, a stored D+3 becomes D−1.
    /// </summary>
    internal static void NormalizeState(BackupStateRecord state, DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        var limit = now + FutureTolerance;
        if (state.LastSuccessAt > limit)
            state.LastSuccessAt = null;
        if (state.LastAttemptAt > limit)
            state.LastAttemptAt = null;
        if (state.FirstSeenAt > limit)
            state.FirstSeenAt = DateTimeOffset.UnixEpoch;
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, zone ?? TimeZoneInfo.Local).DateTime);
        if (state.LastScheduledDate > today)
            state.LastScheduledDate = today.AddDays(-1);
    }

    /// <summary>
    /// The attempt time counts only when there is a non-empty error and the attempt is later than
    /// the last success, or there is no success. Otherwise the success time is used, or MinValue
    /// when there is neither.
    /// </summary>
    private static DateTimeOffset LastEventAt(BackupStateRecord state)
    {
        if (state.LastError is { Length: > 0 }
            && state.LastAttemptAt is { } attempt
            && (state.LastSuccessAt is not { } success || attempt > success))
            return attempt;
        return state.LastSuccessAt ?? DateTimeOffset.MinValue;
    }

    /// <summary>
    /// Null-aware maximum, where a null on one side returns the other side.
    /// </summary>
    private static DateTimeOffset? Latest(DateTimeOffset? first, DateTimeOffset? second)
    {
        if (first is null) return second;
        if (second is null) return first;
        return first > second ? first : second;
    }

    private bool HasPassphrase => keyRing.HasPassphrase;

    /// <summary>
    /// Builds the settings screen view by combining the stored settings, the health warning that
    /// Health derives from the state, and the effective cloud target.
    /// </summary>
    public async Task<BackupSettingsDto> GetSettingsAsync(CancellationToken ct)
    {
        var s = await LoadSettingsAsync(ct);
        var st = await LoadStateAsync(ct);
        var (warning, _) = Health(s, st);
        var (configured, url) = EffectiveCloud(s);
        return new BackupSettingsDto(
            s.Enabled, s.DailyTime,
            s.AfterEndOfDay, s.KeepDaily,
            s.KeepWeekly, s.ExternalDirectory,
            configured, url,
            HasPassphrase,
            s.HealthWarningHours,
            st.LastSuccessAt, st.LastError,
            warning, directory);
    }

    /// <summary>
    /// Configured needs both an available uploader and a URL that resolves; the URL is returned
    /// even when the uploader is unavailable.
    /// </summary>
    public (bool Configured, string? Url) EffectiveCloud(BackupSettingsRecord s)
    {
        var url = CloudUrl(s);
        return (cloud.IsAvailable && url is not null, url);
    }

    /// <summary>Ulaşılmıyorken biriken yedek işaretçileri sessizce ölmesin.</summary>
    public async Task<Task?> StartPendingUploadRetryAsync(DateTimeOffset utcNow, CancellationToken ct)
    {
        var settings = await LoadSettingsAsync(ct);
        var eff = EffectiveCloud(settings);
        if (!eff.Configured)
            return null;
        var url = eff.Url;
        if (url is null)
            return null;
        var state = CloudBackupUploader.LoadState(directory);
        if (state.Pending.Count == 0
            || state.LastAttemptAt is { } last && utcNow - last < PendingRetryInterval)
            return null;
        var dir = directory;
        var up = cloud;
        var log = logger;
        return Task.Run(
            () => CloudBackupUploader.Retry(dir, url, up, log),
            CancellationToken.None);
    }

    public CloudBackupReadiness CloudReadiness => cloud.Readiness;

    public string CloudState(BackupSettingsRecord s, DateTimeOffset now)
        => CloudBackupUploader.HealthState(
            cloud.Readiness, CloudUrl(s) is not null,
            CloudBackupUploader.LoadState(directory), now);

    /// <summary>
    /// A stored custom URL takes priority; without one the default base URL is used, which may also
    /// be null.
    /// </summary>
    public string? CloudUrl(BackupSettingsRecord s)
    {
        var v = Standard(s.CloudUploadUrl);
        return v ?? cloudDefaults?.BaseUrl;
    }

    /// <summary>
    /// Returns null for blank input or for a URL equal, ignoring case and a trailing slash, to a
    /// built-in or configured default URL. A saved default therefore becomes null and keeps
    /// following cloudDefaults through CloudUrl. Example: the default base URL with a slash
    /// appended gives null.
    /// </summary>
    private string? Standard(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var t = TrimTrailingSlash(raw);
        return CloudBackupDefaults.BuiltIn.Append(cloudDefaults?.BaseUrl).OfType<string>()
                   .Any(k => string.Equals(TrimTrailingSlash(k), t, StringComparison.OrdinalIgnoreCase))
            ? null : t;
    }

    public string LocalDirectory => directory;

    public async Task<BackupSettingsDto> SaveSettingsAsync(
        UpdateBackupSettingsRequest r, string userName, CancellationToken ct)
    {
        // A passphrase of 1 to 11 characters is rejected. An empty string passes this check and is
        // only rejected by the next check when a passphrase is already set.
        if (r.Passphrase is { Length: > 0 and < 12 })
            throw Reject(nameof(r.Passphrase), "Parola en az 12 karakter olmalı.");

        // Once a passphrase exists, any non-null value here is refused; replacing it goes through
        // ChangePassphraseAsync.
        if (r.Passphrase is not null && HasPassphrase)
            throw Reject(nameof(r.Passphrase), r.Passphrase.Length == 0
                ? "Şifreyi bu ekrandan kaldırma, parola değiştir... ile değiştir."
                : "Parola zaten kurulu — değiştir... ile değiştir.");
        // Only a fully qualified path is accepted, so a relative path cannot resolve against the
        // server's working directory.
        if (!string.IsNullOrWhiteSpace(r.ExternalDirectory) && !Path.IsPathFullyQualified(r.ExternalDirectory))
            throw new DomainException("errors.backup.externalPathInvalid");

        // KeepDaily and KeepWeekly are carried over from the stored record, and the stored cloud
        // URL is standardized again. The remaining fields come from the request or the record
        // defaults.
        var current = await LoadSettingsAsync(ct);
        await SaveAsync(SettingsKey, BackupStandard.Apply(new BackupSettingsRecord
        {
            DailyTime = r.DailyTime,
            KeepDaily = current.KeepDaily, KeepWeekly = current.KeepWeekly,
            ExternalDirectory = string.IsNullOrWhiteSpace(r.ExternalDirectory) ? null : r.ExternalDirectory.Trim(),
            CloudUploadUrl = Standard(current.CloudUploadUrl),
        }), userName, ct);

        // The key is set only after the settings row is saved, and the enabling event is saved as
        // its own SaveChanges call.
        if (r.Passphrase is { Length: > 0 })
        {
            keyRing.Set(r.Passphrase, time.GetUtcNow());
            db.AddSecurityEvent(AuditedActions.BackupEncryptionEnabled, SecurityEventOutcomes.Success,
                nameof(BackupManager), null);
            await db.SaveChangesAsync(ct);
        }
        return await GetSettingsAsync(ct);
    }

    public async Task<BackupSettingsDto> ChangePassphraseAsync(
        ChangeBackupPassphraseRequest r, string userName, CancellationToken ct)
    {
        // When no passphrase is set, no current passphrase is asked for, and the new one is set
        // directly.
        if (HasPassphrase)
        {
            if (string.IsNullOrEmpty(r.CurrentPassphrase))
                throw Reject(nameof(r.CurrentPassphrase), "Mevcut parola girilmedi.");
            if (!keyRing.Verify(r.CurrentPassphrase))
            {
                // A wrong current passphrase is written as a security event with the user, and
                // that event is saved before the exception is thrown.
                db.AddSecurityEvent(AuditedActions.BackupPassphraseChangeFailed, SecurityEventOutcomes.Success,
                    nameof(BackupManager), new { User = userName });
                await db.SaveChangesAsync(ct);
                throw new DomainException("errors.backup.currentIsWrong");
            }
        }

        // The stored key is derived from the new passphrase; the plain passphrase is only passed
        // on to the recovery service.
        var key = BackupKeyRing.Derive(r.NewPassphrase);
        keyRing.Set(key, time.GetUtcNow());

        db.AddSecurityEvent(AuditedActions.BackupPassphraseChanged, SecurityEventOutcomes.Success,
            nameof(BackupManager), new { User = userName });
        await db.SaveChangesAsync(ct);
        logger.LogInformation("Yedek anahtarı {User} tarafından değiştirildi", userName);

        // The recovery step runs only after the change and its event are saved, and only when a
        // recovery service was supplied.
        if (recovery is not null)
            await recovery.TrySendAfterChangeAsync(r.NewPassphrase, userName, ct);
        return await GetSettingsAsync(ct);
    }

    /// <summary>
    /// The field name gets a lowercase first letter to form the error key, so "CurrentPassphrase"
    /// becomes "currentPassphrase".
    /// </summary>
    private static RequestValidationException Reject(string field, string message) => new(
        new Dictionary<string, string[]> { [char.ToLowerInvariant(field[0]) + field[1..]] = [message] });

    /// <summary>
    /// Matches the prefix, a yyyyMMdd-HHmmss stamp, and an optional pair of kind and key letter (m,
    /// p or u), ending in .k16bak. Anything else, including other extensions, does not match.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^Kod16Pos-(?<ts>\d{8}-\d{6})(-(?<kind>manual|scheduled|eod|prerestore)-(?<key>[mpu]))?\.k16bak$")]
    private static partial Regex KindRegex();

    /// <summary>File pattern of the backups <see cref="KindRegex"/> reads.</summary>
    internal const string FilePattern = "Kod16Pos-*.k16bak";

    /// <summary>
    /// Kinds other than Manual, PreRestore and EndOfDay are written as "scheduled", the same
    /// fallback that ParseName uses when reading.
    /// </summary>
    private static string KeyName(BackupKind kind) => kind switch
    {
        BackupKind.Manual => "manual", BackupKind.PreRestore => "prerestore",
        BackupKind.EndOfDay => "eod", _ => "scheduled",
    };

    /// <summary>
    /// The value zero maps to "u", Password maps to "p", and every other value maps to "m".
    /// ParseName applies the reverse mapping.
    /// </summary>
    private static string KeyName(BackupKeyKind kind) => kind switch
    {
        (BackupKeyKind)0 => "u", BackupKeyKind.Password => "p", _ => "m",
    };

    /// <summary>
    /// Stores a backup setting or state row under its key. With <paramref name="reconcile"/> the
    /// stored value is first folded into the new one, so facts a concurrent writer saved are kept.
    /// </summary>
    private async Task SaveAsync<T>(string key, T value, string by, CancellationToken ct, Action<T, T>? reconcile = null)
    {
        // The write inserts or updates a single row. reconcile(value, stored) changes the new
        // value in place before it is serialized, and it is skipped when there is no row or the
        // stored JSON deserializes to null.
        var now = time.GetUtcNow();
        var row = await db.IntegrationSettings.FirstOrDefaultAsync(s => s.Key == key, ct);
        if (row is not null && reconcile is not null && JsonSerializer.Deserialize<T>(row.ValueJson, JsonOptions) is { } stored)
            reconcile(value, stored);
        var json = JsonSerializer.Serialize(value, JsonOptions);
        if (row is null)
            db.IntegrationSettings.Add(new IntegrationSetting(key, json, now, by));
        else
            row.Set(json, now, by);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>The backup files in <paramref name="folder"/> whose names parse, newest first.</summary>
    private static IEnumerable<(FileInfo File, BackupKind Kind, BackupKeyKind Key, DateTime At)> ScanDirectory(string? folder)
        => string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)
            ? []
            : new DirectoryInfo(folder).EnumerateFiles()
                .Select(f => (File: f, Parsed: ParseName(f.Name)))
                .Where(x => x.Parsed is not null)
                .Select(x => (File: x.File, Kind: x.Parsed!.Value.Kind, Key: x.Parsed.Value.Key, At: x.Parsed.Value.Timestamp))
                .OrderByDescending(x => x.At);

    /// <returns>Dosya adı biçimi bir Galvotec yedeği ise tür ve anahtar kipi; değilse null.</returns>
    public static (BackupKind Kind, BackupKeyKind Key, DateTime Timestamp)? ParseName(string fileName)
    {
        // The regex checks only that the stamp is digits. A name with an impossible date, such as
        // month 13, makes ParseExact throw instead of returning null.
        var match = KindRegex().Match(fileName);
        if (!match.Success) return null;

        var timestamp = DateTime.ParseExact(
            match.Groups["ts"].Value, "yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        // A name without the suffix is read as a scheduled backup under the machine key.
        if (!match.Groups["kind"].Success)
            return (BackupKind.Scheduled, BackupKeyKind.Machine, timestamp);

        var kind = match.Groups["kind"].Value switch
        {
            "manual" => BackupKind.Manual, "eod" => BackupKind.EndOfDay, "prerestore" => BackupKind.PreRestore,
            _ => BackupKind.Scheduled,
        };
        var key = match.Groups["key"].Value switch { "u" => (BackupKeyKind)0, "p" => BackupKeyKind.Password, _ => BackupKeyKind.Machine };
        return (kind, key, timestamp);
    }
}
