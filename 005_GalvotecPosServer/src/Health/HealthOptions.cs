namespace Galvotec.Pos.Server.Health;

/// <summary>Ustawienia stałego monitoringu serwera.</summary>
public sealed class HealthOptions
{
    public const string Section = "Health";

    /// <summary>Wysyłać raport do chmury?</summary>
    public bool ReportEnabled { get; set; } = true;
    /// <summary>Co ile minut wysyłać raport.</summary>
    public int ReportIntervalMinutes { get; set; } = 15;
    /// <summary>Pierwszy raport nie startuje od razu — najpierw chwila na ruszenie całego serwera.</summary>
    public int FirstReportDelaySeconds { get; set; } = 90;
    /// <summary>Adres chmury; gdy brak — adres z ustawień licencji.</summary>
    public string? CloudBaseUrl { get; set; }

    /// <summary>
    /// Options below are read elsewhere; only the report settings are used by the reporter shown
    /// here, which clamps the first delay to 0–3600 s and the interval to 1–1440 min.
    /// </summary>
    public bool SqlWatchEnabled { get; set; } = true;
    public int SqlWatchSeconds { get; set; } = 30;
    public int SqlSlowMs { get; set; } = 2000;

    public bool DiskJanitorEnabled { get; set; } = true;
    public int DiskCheckMinutes { get; set; } = 30;
    /// <summary>
    /// Disk values mix units: percentages are 0–100 and sizes are in megabytes, so 5 * 1024 means 5
    /// GB.
    /// </summary>
    public double DiskCleanupPercent { get; set; } = 90;
    public long DiskMinFreeMb { get; set; } = 2048;
    public long DiskTargetFreeMb { get; set; } = 5 * 1024;
    public double DiskTargetFreePercent { get; set; } = 15;

    public bool FiscalReconnectEnabled { get; set; } = true;
    public int FiscalCheckSeconds { get; set; } = 60;
    public int FiscalMaxBackoffMinutes { get; set; } = 10;

    public bool PermissionRepairEnabled { get; set; } = true;
    public int PermissionRepairMinHours { get; set; } = 6;

    /// <summary>Cloud link of the health loops.</summary>
    public HealthCloudOptions Cloud { get; set; } = new();
}

public sealed class HealthCloudOptions
{
    /// <summary>Client name whose pins (CloudTls:Pins) the health loops' TLS handler applies.</summary>
    public string Tls { get; set; } = "health";
}
