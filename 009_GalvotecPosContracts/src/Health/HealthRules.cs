/*
 * Turns a device's health report and the time of its last signal into a Green/Yellow/Red verdict.
 * Evaluate checks each report area against the static thresholds and adds one HealthReason per
 * problem found. Verdict then takes the highest level among those reasons and sorts them.
 * IsVersionRelated marks which reason codes point at startup, SQL, crash, error or permission
 * trouble.
 */
namespace Galvotec.Pos.Contracts.Health;

/// <summary>
/// Sağlık raporundan ve son sinyal zamanından Yeşil/Sarı/Kırmızı karar üreten kurallar.
/// </summary>
public static class HealthRules
{
    /// <summary>
    /// Signal age is compared with &gt;=, so exactly 48 hours is Red and anything from 2 hours up
    /// to just under 48 hours is Yellow.
    /// </summary>
    public static readonly TimeSpan NoSignalRed = TimeSpan.FromHours(48);
    public static readonly TimeSpan NoSignalYellow = TimeSpan.FromHours(2);
    /// <summary>
    /// Backup ages are measured against the report's own At timestamp, not the evaluation time. An
    /// age of 36 hours or more is Yellow, and 72 hours or more is Red.
    /// </summary>
    public static readonly TimeSpan BackupYellow = TimeSpan.FromHours(36);
    public static readonly TimeSpan BackupRed = TimeSpan.FromHours(72);

    /// <summary>
    /// Disk usage is compared with &gt;=, so 80.0 is Yellow and 90.0 is Red.
    /// </summary>
    public const double DiskYellowPercent = 80;
    public const double DiskRedPercent = 90;
    public const int ErrorSpikePerHour = 20;
    /// <summary>
    /// Three or more crashes in 24 hours is Red, one or two is Yellow, and zero adds nothing.
    /// </summary>
    public const int CrashLoopPerDay = 3;
    /// <summary>
    /// Applied in both directions around report.At, so a restore stamped up to a day ahead still
    /// counts.
    /// </summary>
    public static readonly TimeSpan AutoRestoredWindow = TimeSpan.FromDays(1);
    /// <summary>
    /// Two or more days without a day close gives a Yellow reason.
    /// </summary>
    public const int NoDayCloseDays = 2;

    /// <summary>
    /// The now parameter is used only for the signal-age check; every report-based age uses
    /// report.At instead.
    /// </summary>
    public static HealthVerdict Evaluate(HealthReportDto? report, DateTimeOffset? lastSignalAt, DateTimeOffset now)
    {
        var reasons = new List<HealthReason>();

        // Sunucudan hiç haber yok / çok eski
        if (lastSignalAt is { } last)
        {
            // For example, a last signal 30 hours ago gives Yellow "30 saattir sinyal yok". A
            // signal stamped in the future gives a negative age and adds nothing.
            var age = now - last;
            if (age >= NoSignalRed) reasons.Add(new("no_signal_48h", HealthLevel.Red, $"{(int)age.TotalHours} saattir sinyal yok"));
            else if (age >= NoSignalYellow) reasons.Add(new("no_signal", HealthLevel.Yellow, $"{(int)age.TotalHours} saattir sinyal yok"));
        }

        // With no report, only signal reasons are possible. A recent signal with no report
        // therefore comes out Green.
        if (report is null)
        {
            // Rapor yok; hiç sinyal de gelmediyse henüz raporlanmamış demektir.
            if (lastSignalAt is null)
                reasons.Add(new("never_reported", HealthLevel.Yellow, "Henüz sağlık sinyali gelmedi"));
            // Returns early because every check below reads report fields.
            return Verdict(reasons);
        }

        // Açılış
        if (report.StartupPhase == "failed")
            reasons.Add(new("server_start_failed", HealthLevel.Red, "Sunucu başlatılamadı"));

        // SQL
        if (report.Sql.State == "unavailable")
            reasons.Add(new("sql_unavailable", HealthLevel.Red, "SQL Server'a ulaşılamıyor"));
        else if (report.Sql.State == "slow")
            reasons.Add(new("sql_slow", HealthLevel.Yellow, $"SQL yavaş ({report.Sql.LatencyMs} ms)"));

        // Beklenmeyen kapanış (crash) döngüsü
        if (report.Counters.Crashes24h >= CrashLoopPerDay) reasons.Add(new("crash_loop", HealthLevel.Red, $"Son 24 saatte {report.Counters.Crashes24h} beklenmeyen kapanış"));
        else if (report.Counters.Crashes24h > 0) reasons.Add(new("crash", HealthLevel.Yellow, $"Son 24 saatte {report.Counters.Crashes24h} beklenmeyen kapanış"));

        // Hata sıçramaları
        if (report.Counters.Errors1h >= ErrorSpikePerHour)
            reasons.Add(new("error_spike", HealthLevel.Yellow, $"Son 1 saatte {report.Counters.Errors1h} hata"));

        // İzin sorunu
        if (report.Counters.PermissionErrors24h > 0)
            reasons.Add(new("permission_errors", HealthLevel.Yellow, "Klasör/kayıt izni hatası (onarım istendi)"));

        // Yedek
        var backupBase = report.At;
        // With a timestamp, 80 hours gives Red with (int)TotalDays = 3 in the message, and 40
        // hours gives Yellow. With no backup at all, Red is raised only once uptime exceeds 129600
        // seconds (36 hours). A freshly started server with no backup stays silent.
        if (report.Backup.LastLocalAt is { } backupAt)
        {
            var age = backupBase - backupAt;
            if (age >= BackupRed) reasons.Add(new("no_backup", HealthLevel.Red, $"{(int)age.TotalDays} gündür yedek yok"));
            else if (age >= BackupYellow) reasons.Add(new("backup_old", HealthLevel.Yellow, $"{(int)age.TotalHours} saattir yedek yok"));
        }
        else if (report.UptimeSeconds > BackupYellow.TotalSeconds)
        {
            // Uses the same "no_backup" code as the age-based Red, so callers cannot tell the two
            // cases apart by code alone.
            reasons.Add(new("no_backup", HealthLevel.Red, "Hiç yedek alınmamış"));
        }

        // These backup flags are checked on their own, whatever the backup age, so one report can
        // carry several backup reasons.
        if (report.Backup.LastLocalFailed)
            reasons.Add(new("backup_failed", HealthLevel.Yellow, "Son yedek denemesi başarısız"));
        if (report.Backup.CloudState == "failing")
            reasons.Add(new("cloud_backup_failing", HealthLevel.Yellow, "Bulut yedek yüklenemiyor"));
        if (report.Backup.Suspicious)
            reasons.Add(new("backup_suspicious", HealthLevel.Yellow, "Son yedekte verilerin büyük kısmı silinmiş görünüyor"));

        // Yedekten otomatik geri kurtarma — "hayatı kurtaran" durum; ANLAŞILIR anlat
        if (report.Backup.AutoRestoredAt is { } restoredAt)
        {
            // Uzak tarafın saati geriye gitmiş olabilir (age negatif)
            // — o yüzden iki taraflı değerlendirilir.
            var age = backupBase - restoredAt;
            // Both bounds are strict. A restore 23 hours before or after report.At counts, but one
            // exactly 24 hours away does not.
            if (age < AutoRestoredWindow && age > -AutoRestoredWindow)
                reasons.Add(new("auto_restored", HealthLevel.Yellow,
                    "Veritabanı silinmişti; yedekten otomatik geri yüklendi"));
        }

        // Güncelleme geri alma DURDURULDU
        if (report.Update?.RollbackHaltedAt is not null)
            reasons.Add(new("update_rollback_halted", HealthLevel.Red,
                "Güncelleme (" + report.Update.RollbackHaltedTo + ") geri alınamadı; geri alma durduruldu, sunucu yeni sürümde — GALVOTEC destek gerekli"));

        // Başka-sürüm yedekten geri yükleme (onaylı): YEŞİL değil, kalır
        if (report.Backup.SchemaAcceptedAt is not null)
            reasons.Add(new("restore_schema_accepted", HealthLevel.Yellow,
                "Veritabanı şema farkı kabul edilerek geri yüklendi; GALVOTEC destek incelemeli"));

        // Only these three exact states raise Red. Any other value, including null, adds nothing.
        if (report.Backup.AutoRestoreState is "password_required" or "no_permission" or "failed")
            reasons.Add(new("auto_restore_failed", HealthLevel.Red,
                report.Backup.AutoRestoreState == "password_required"
                    ? "Veritabanı silinmiş; otomatik geri yükleme için yedek parolası gerekiyor"
                    : "Veritabanı silinmiş; otomatik geri yükleme yapılamadı"));

        // Bağlantılar
        if (report.Connections.Fiscal is "disconnected" or "faulted")
            reasons.Add(new("fiscal_error", HealthLevel.Red, report.Connections.FiscalDetail is { Length: > 0 } d ? "ÖKC bağlantı hatası (" + d + ")" : "ÖKC bağlantı hatası"));
        // The printer and delivery states are exact, case-sensitive string matches on "failing".
        if (report.Connections.Printer == "failing")
            reasons.Add(new("printer_failing", HealthLevel.Yellow, $"Yazıcıya ulaşılamıyor ({report.Connections.PendingPrintJobs} iş bekliyor)"));
        if (report.Connections.Delivery == "failing")
            reasons.Add(new("delivery_failing", HealthLevel.Yellow, "Paket servis bağlantısı hatalı"));

        // Disk
        if (report.Disk.UsedPercent >= DiskRedPercent)
            reasons.Add(new("disk_90", HealthLevel.Red, $"Disk %{report.Disk.UsedPercent:0} dolu"));
        else if (report.Disk.UsedPercent >= DiskYellowPercent)
            reasons.Add(new("disk_80", HealthLevel.Yellow, $"Disk %{report.Disk.UsedPercent:0} dolu"));

        // Güncelleme bekliyor — YEŞİL DEĞİL
        if (report.Update?.WaitingReason is { Length: > 0 } uw)
            reasons.Add(new("update_waiting", HealthLevel.Yellow, "Güncelleme bekliyor — bekleme sebebi: " + uw));

        // İşletme
        var ops = report.Operations;
        // When Operations is null, the stale-order, time-zone and day-close checks are all
        // skipped.
        if (ops is not null)
        {
            if (ops.StaleOpenOrders > 0)
                reasons.Add(new("stale_open_order", HealthLevel.Yellow,
                    ops.StaleOpenOrders == 1
                        ? "Önceki günden kalan açık adisyon (" + ops.OldestStaleOrderText + "): ödeyin ya da iptal edin"
                        : $"Önceki günlerden kalan {ops.StaleOpenOrders} açık adisyon (en eskisi {ops.OldestStaleOrderText}): ödeyin ya da iptal edin"));
            // Saat dilimi Türkiye değil — bakım saati PC saatini kullanır
            if (ops.TimeZoneIsTurkey == false)
                reasons.Add(new("timezone_not_turkey", HealthLevel.Yellow,
                    "Sunucu bilgisayarının saat dilimi Türkiye değil (" + ops.UtcOffsetText + "): bakım saati ve iş günü kayıyor — Windows saat dilimini (UTC+03:00) İstanbul yapın"));
            // For example, DaysWithoutDayClose = 2 gives "2 gündür gün sonu alınmamış", while 1
            // adds nothing.
            if (ops.DaysWithoutDayClose >= NoDayCloseDays)
                reasons.Add(new("no_day_close", HealthLevel.Yellow, $"{ops.DaysWithoutDayClose} gündür gün sonu alınmamış"));
        }

        // Lisans
        switch (report.License.State)
        {
            // These case labels are exact, case-sensitive matches. Any other spelling, or a null
            // state, falls to the default branch.
            case "Locked":
            case "Expired":
            case "Suspended":
            case "Revoked":
                reasons.Add(new("license_locked", HealthLevel.Red, "Lisans kilitli/süresi dolmuş")); break;
            case "Restricted":
                reasons.Add(new("license_restricted", HealthLevel.Yellow, "Lisans kısıtlı modda")); break;
            default:
                // The default branch warns when DaysLeft is 7 or fewer, which also covers zero and
                // negative values. A null DaysLeft adds nothing.
                if (report.License.DaysLeft is { } days && days <= 7)
                    reasons.Add(new("license_expiring", HealthLevel.Yellow, $"Lisansın bitmesine {days} gün"));
                break;
        }

        return Verdict(reasons);
    }

    /// <summary>
    /// An empty list yields Green. Otherwise the overall level is the highest Level value among the
    /// reasons. OrderByDescending is a stable sort, so reasons of equal level keep the order
    /// Evaluate added them in.
    /// </summary>
    private static HealthVerdict Verdict(List<HealthReason> reasons)
        => new(reasons.Count == 0 ? HealthLevel.Green : reasons.Max(r => r.Level),
               reasons.OrderByDescending(r => r.Level).ToList());

    /// <summary>
    /// Kodu verilen uyarı bu sürüme bağlı mı.
    /// </summary>
    public static bool IsVersionRelated(string code)
        => code is "server_start_failed" or "sql_unavailable" or "crash_loop" or "crash"
            or "error_spike" or "permission_errors";
}
