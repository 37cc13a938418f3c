using System.Text.Json;

namespace Galvotec.Pos.Server.Services;

/// <summary>States the automatic database recovery records.</summary>
public static class DatabaseRecoveryState
{
    public const string Checked = "Checked";
    public const string Restoring = "Restoring";
    public const string Restored = "AutoRestored";
    public const string Failed = "Failed";
    public const string PasswordRequired = "PasswordRequired";
    public const string NoPermission = "NoPermission";
}

/// <summary>What the automatic recovery knows of this installation's database: when it was last
/// seen, the last restore attempt and its outcome, and who acknowledged a failure.</summary>
public sealed class DatabaseRecoveryRecord
{
    public string? Database { get; set; }
    public DateTimeOffset? SeenAt { get; set; }
    public DateTimeOffset? AttemptAt { get; set; }
    public DateTimeOffset? RestoredAt { get; set; }
    public string? State { get; set; }
    public string? Detail { get; set; }
    public string? Source { get; set; }
    public string? SourceFile { get; set; }
    public DateTimeOffset? SourceAt { get; set; }
    public DateTimeOffset? AcknowledgedAt { get; set; }
    public string? AcknowledgedBy { get; set; }
    /// <summary>Set when a check found the database must not be restored automatically.</summary>
    public bool Blocked { get; set; }

    public bool IsFailure => State is DatabaseRecoveryState.Failed or DatabaseRecoveryState.PasswordRequired
        or DatabaseRecoveryState.NoPermission;
}

/// <summary>The recovery record, kept as a JSON file in the backup folder so it outlives the database.</summary>
public static class DatabaseRecoveryStore
{
    public const string FileName = "database-recovery.json";
    private static readonly object Gate = new();

    public static DatabaseRecoveryRecord Load(string directory)
    {
        var path = Path.Combine(directory, FileName);
        lock (Gate)
        {
            try
            {
                return File.Exists(path)
                    ? JsonSerializer.Deserialize<DatabaseRecoveryRecord>(File.ReadAllText(path)) ?? new DatabaseRecoveryRecord()
                    : new DatabaseRecoveryRecord();
            }
            catch (JsonException)
            {
                // A damaged record reads as no record.
                return new DatabaseRecoveryRecord();
            }
        }
    }

    public static DatabaseRecoveryRecord Update(string directory, Action<DatabaseRecoveryRecord> change)
    {
        lock (Gate)
        {
            var record = Load(directory);
            change(record);
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, FileName);
            var temporary = path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(record));
            File.Move(temporary, path, overwrite: true);
            return record;
        }
    }
}

/// <summary>Settings of the automatic database recovery (section <see cref="RecoveryText.RecoverySection"/>).</summary>
public sealed class DatabaseRecoveryOptions
{
    public bool Enabled { get; set; } = true;
    public int MaxLocalCandidates { get; set; } = 5;
}

/// <summary>Texts of the automatic database recovery.</summary>
public static class RecoveryTexts
{
    public const string StateRestoring = DatabaseRecoveryState.Restoring;
    public const string StateRestored = DatabaseRecoveryState.Restored;
    public const string StateFailed = DatabaseRecoveryState.Failed;
    public const string StatePasswordRequired = DatabaseRecoveryState.PasswordRequired;
    public const string StateNoPermission = DatabaseRecoveryState.NoPermission;
    public const string AuditAction = "database.auto-restore";
    public const string NoticeRestoring = "Veritabanı yedekten geri yükleniyor";
    public const string NoticeRestoringDetail = "Veritabanı bulunamadı; son yedekten geri yükleniyor. Lütfen bekleyin.";
    public const string DetailRestoreCancelled = "Geri yükleme iptal edildi.";
    public const string DetailRestoreComplete = "Geri yükleme tamamlandı.";
    public const string DetailNoUsableCandidate = "Geri yüklenebilecek yedek bulunamadı.";
    public const string DetailPasswordRequired = "Yedek parolayla şifreli; geri yüklemek için parolayı girin.";
    public const string DetailPassphraseKeyMissing = "Yedeğin ana anahtarı bu bilgisayarda yok; parolayı girin.";
    public const string DetailKeyMissing = "Yedeğin anahtarı bu bilgisayarda yok.";
    public const string DetailBackupUnavailable = "Yedek okunamıyor.";
    public const string DetailBackupUnreadablePrefix = "Yedek okunamadı: ";
    public const string DetailBackupNotForThisInstallation = "Yedek bu kuruluma ait değil.";
    public const string WrongDatabasePrefix = "Yedek başka bir veritabanına ait (";
    public const string WrongDatabaseSuffix = ").";

    public static string Restored(string when) => $"Veritabanı {when} tarihli yedekten otomatik geri yüklendi.";

    public static string AfterFailure(DatabaseRecoveryRecord record)
        => $"Otomatik geri yükleme başarısız oldu: {record.Detail ?? record.State}";

    /// <summary>The startup notice for the recorded outcome; empty when there is nothing to show.</summary>
    public static (string Title, string Message) StartupNotice(DatabaseRecoveryRecord record) => record.State switch
    {
        DatabaseRecoveryState.Restored => ("Veritabanı geri yüklendi", record.Detail ?? DetailRestoreComplete),
        DatabaseRecoveryState.Restoring => (NoticeRestoring, NoticeRestoringDetail),
        null => (string.Empty, string.Empty),
        _ => ("Veritabanı geri yüklenemedi", record.Detail ?? record.State),
    };
}

/// <summary>Names and SQL of the SQL Server side of the recovery.</summary>
public static class RecoveryText
{
    public const string RecoverySection = "DatabaseRecovery";
    public const string Master = "master";
    public const string DatabaseParameterName = "@db";
    /// <summary>Column 0 is 1 when the database is missing; column 1 is 1 when it exists.</summary>
    public const string ProbeDatabaseDetailsSql =
        "SELECT CASE WHEN DB_ID(@db) IS NULL THEN 1 ELSE 0 END, CASE WHEN DB_ID(@db) IS NULL THEN 0 ELSE 1 END";
    public const string ProbeDbPresenceDiagnostic = "database recovery: the presence probe failed";
    public const string ServerAuditUser = "server";
    public const string SecurityEventActor = "Server";
}
