/*
 * Records that a backup was restored even though its database schema differed, and reads that
 * record back. RecordAsync writes the acceptance to three independent places in turn: a JSON file
 * in the backup folder, a security audit row written through the maintenance connection, and a
 * Windows Application event-log warning. Each step catches its own expected exceptions and reports
 * them through the log callback, so a failed step does not stop the later ones. Load reads back
 * only the JSON file, returning null when it is absent or unreadable.
 */
namespace Galvotec.Pos.Server.Services;

/// <summary>
/// Şema farkı kabul edilerek yapılan geri yüklemenin yedek klasöründeki kaydı (schema-accepted.json).
/// </summary>
public sealed class SchemaAcceptanceRecord
{
    /// <summary>
    /// Load and RecordAsync both use this name, so the record sits at a fixed path inside each
    /// backup folder.
    /// </summary>
    public const string FileName = "schema-accepted.json";

    /// <summary>
    /// These attributes fix the lowercase JSON keys, because Load and RecordAsync serialize with
    /// default options.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("at")]
    public DateTimeOffset At { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("by")]
    public string By { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("backup")]
    public string Backup { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("differences")]
    public List<string> Differences { get; set; } = new();
}

public static class SchemaAcceptance
{
    /// <summary>
    /// The same string names both the AuditContext operation and the security event written in step
    /// two.
    /// </summary>
    public const string AuditOperation = "backup.restore-schema-accepted";
    public const string NoticeText =
        "Veritabanı şema farkı kabul edilerek geri yüklendi — GALVOTEC destekle görüşün.";
    public const string EventSource = "Galvotec.Pos.Server";
    /// <summary>
    /// Identifies the warning entries written under EventSource in the Application log.
    /// </summary>
    public const int EventId = 4190;

    /// <summary>Yedek klasöründeki kabul kaydını okur; yoksa ya da okunamazsa null.</summary>
    public static SchemaAcceptanceRecord? Load(string backupDirectory)
    {
        try
        {
            var path = Path.Combine(backupDirectory, SchemaAcceptanceRecord.FileName);
            // A missing file yields null with no exception. IO, access and malformed-JSON errors
            // are caught below and also yield null.
            return File.Exists(path)
                ? System.Text.Json.JsonSerializer.Deserialize<SchemaAcceptanceRecord>(File.ReadAllText(path))
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>Kabulü üç kanala yazar: yedek klasörü, denetim izi ve Windows olay günlüğü.
    /// Bir kanalın başarısızlığı yalnız loglanır, diğerlerini engellemez.</summary>
    public static async Task RecordAsync(
        string backupDirectory, string adminConnection, string backupFile, string by,
        IReadOnlyList<string> differences, DateTimeOffset now, Action<string> log)
    {
        // Each channel caps the list differently: 250 differences give 200 in the file, a count of
        // 250 with 50 samples in the audit row, and 60 in the event-log text.
        var record = new SchemaAcceptanceRecord
        {
            At = now, By = by, Backup = backupFile,
            Differences = differences.Take(200).ToList(),
        };

        // (1) Yedek klasöründe kalıcı kayıt.
        try
        {
            // Creates the folder when it is missing and does nothing when it exists, so the write
            // below has a target.
            Directory.CreateDirectory(backupDirectory);
            await File.WriteAllTextAsync(
                Path.Combine(backupDirectory, SchemaAcceptanceRecord.FileName),
                System.Text.Json.JsonSerializer.Serialize(record));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The failure is only logged, and the audit step still runs.
            log(Strings.DenetimYazılamadıServis + ex.Message);
        }

        // (2) Denetim izi — bakım bağlantısıyla.
        try
        {
            // A separate short-lived context is built on the admin connection string, with the
            // caller's name and this operation set in AuditContext.
            await using var db = new Galvotec.Pos.Data.PosDbContext(
                Microsoft.EntityFrameworkCore.SqlServerDbContextOptionsExtensions
                    .UseSqlServer(new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<Galvotec.Pos.Data.PosDbContext>(), adminConnection)
                    .Options,
                new Galvotec.Pos.Data.Auditing.AuditContext { UserName = by, Operation = SchemaAcceptance.AuditOperation });
            db.AddSecurityEvent(SchemaAcceptance.AuditOperation, "Backup", backupFile,
                new { by, count = differences.Count, samples = differences.Take(50) });
            await db.SaveChangesAsync();
        }
        catch (Exception ex) when (ex is Microsoft.Data.SqlClient.SqlException
                                   or Microsoft.EntityFrameworkCore.DbUpdateException
                                   or InvalidOperationException)
        {
            // Database failures are logged, and the event-log step still runs.
            log(Strings.DenetimYazılamadıDb + ex.Message);
        }

        // (3) Windows Application olay günlüğü.
        if (OperatingSystem.IsWindows())
        {
            try
            {
                // Registering a new source needs administrative rights. A SecurityException or
                // other failure here is caught below and only logged.
                if (!System.Diagnostics.EventLog.SourceExists(EventSource))
                    System.Diagnostics.EventLog.CreateEventSource(EventSource, "Application");
                var msg = $"Veritabanı şema farkı kabul edilerek geri yüklendi — yedek: {backupFile}; yönetici: {by}. GALVOTEC destek bilgilendirmesi.\n"
                    + string.Join("; ", differences.Take(60));
                // The text is cut to its first 30000 characters, which bounds the entry size
                // however long the backup path and difference strings are.
                System.Diagnostics.EventLog.WriteEntry(EventSource,
                    msg.Length > 30000 ? msg[..30000] : msg,
                    System.Diagnostics.EventLogEntryType.Warning, EventId);
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or InvalidOperationException
                                       or ArgumentException or System.ComponentModel.Win32Exception)
            {
                log(Strings.DenetimYazılamadıSis + ex.Message);
            }
        }
    }
}
