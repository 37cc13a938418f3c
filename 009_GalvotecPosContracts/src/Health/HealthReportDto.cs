/*
 * The root document of the periodic health report. It gathers version, uptime, backup, connection,
 * counter, disk, SQL, license, update and self-heal sections into one object. Those sections start
 * as new instances, so they are never null by default. The schema number defaults to
 * CurrentSchema, while the top errors, plan and operations sections stay null unless they are
 * filled.
 */
namespace Galvotec.Pos.Contracts.Health;

/// <summary>
/// Periyodik sağlık raporu: sürüm, çalışma süresi, yedek, bağlantılar, sayaçlar,
/// disk, SQL, lisans, güncelleme, otomatik müdahaleler ve en sık hatalar.
/// </summary>
public sealed class HealthReportDto
{
    /// <summary>
    /// A new report gets this value as its Schema, so a reader can tell which report layout it
    /// received.
    /// </summary>
    public const int CurrentSchema = 1;

    public int Schema { get; set; } = CurrentSchema;
    public DateTimeOffset At { get; set; }
    public string ServerVersion { get; set; } = "";
    public string? DesktopVersion { get; set; }
    public string? SetupToolsVersion { get; set; }
    public string StartupPhase { get; set; } = "";
    public long UptimeSeconds { get; set; }
    public DateTimeOffset ProcessStartedAt { get; set; }
    public int ActiveTerminals { get; set; }
    public HealthBackupDto Backup { get; set; } = new();
    public HealthConnectionsDto Connections { get; set; } = new();
    public HealthCountersDto Counters { get; set; } = new();
    public HealthDiskDto Disk { get; set; } = new();
    public HealthSqlDto Sql { get; set; } = new();
    public HealthLicenseDto License { get; set; } = new();
    public HealthUpdateDto Update { get; set; } = new();
    public List<SelfHealActionDto> SelfHeal { get; set; } = [];
    /// <summary>
    /// This list is nullable, unlike SelfHeal, so a report can carry no error list at all rather
    /// than an empty one.
    /// </summary>
    public List<HealthErrorSignatureDto>? TopErrors { get; set; }
    public HealthPlanDto? Plan { get; set; }
    public HealthOperationsDto? Operations { get; set; }
}
