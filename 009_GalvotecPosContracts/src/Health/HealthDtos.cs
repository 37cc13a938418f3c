/*
 * Serializable shapes for the health report sections, the verdict and its reasons, client error
 * reports, and error signatures. Most are mutable classes whose strings and sub-objects start with
 * set defaults, so a new instance carries "off", "ok" or "not_configured" states rather than null.
 * The static helpers supply the text that is derived from these values: ClientErrorKinds gives the
 * warning rule and templates for client error kinds, and HealthOperationsDto builds its display
 * text through OpenOrderText.
 */
namespace Galvotec.Pos.Contracts.Health;

/// <summary>
/// Each reason carries its own level next to the verdict's overall Level.
/// </summary>
public sealed record HealthVerdict(HealthLevel Level, IReadOnlyList<HealthReason> Reasons);

public sealed record HealthReason(string Code, HealthLevel Level, string Text);

/// <summary>
/// Yedek durumu.
/// </summary>
public sealed class HealthBackupDto
{
    /// <summary>
    /// A new backup section reports the cloud state as "off" until it is set.
    /// </summary>
    public string CloudState { get; set; } = "off";
    public DateTimeOffset? LastLocalAt { get; set; }
    public bool LastLocalFailed { get; set; }
    public int LocalBackupCount { get; set; }
    public long LocalBackupBytes { get; set; }
    public DateTimeOffset? LastCloudAt { get; set; }
    public bool Suspicious { get; set; }
    public DateTimeOffset? LastSoundAt { get; set; }
    public DateTimeOffset? AutoRestoredAt { get; set; }
    public string? AutoRestoreState { get; set; }
    public DateTimeOffset? SchemaAcceptedAt { get; set; }
}

/// <summary>
/// Panonun döktüğü hatanın ŞEKLİ — ham ileti değil.
/// </summary>
public sealed class HealthErrorSignatureDto
{
    /// <summary>
    /// HealthCategories.Classify only applies its fatal-template rule when Origin equals
    /// OriginDesktop. New signatures default to OriginServer.
    /// </summary>
    public const string OriginServer = "server";
    public const string OriginDesktop = "desktop";

    /// <summary>
    /// These lengths are the max arguments that ErrorSignatureText passes to Identifier. Longer
    /// names are cut to this length, not rejected.
    /// </summary>
    public const int MaxSource = 80;
    public const int MaxTemplate = 200;
    public const int MaxType = 120;
    public const int MaxFrame = 160;

    public string Origin { get; set; } = OriginServer;
    public string Source { get; set; } = "";
    public string Template { get; set; } = "";
    public string? ExceptionType { get; set; }
    public string? InnerExceptionType { get; set; }
    public int? SqlNumber { get; set; }
    public string? Frame { get; set; }
    public int Count { get; set; }
    public DateTimeOffset FirstSeenAt { get; set; }
    public DateTimeOffset LastSeenAt { get; set; }
}

/// <summary>
/// Kasanın yakalamadığı hataları servise bildiren istemci zarfı.
/// </summary>
public sealed class ClientErrorReportDto
{
    /// <summary>
    /// These are the limits declared for one client error report: item count, body size, per-error
    /// count and request rate.
    /// </summary>
    public const int MaxItems = 10;
    public const int MaxBodyBytes = 8192;
    public const int MaxCount = 50;
    public const int MaxRequestsPerMinute = 10;

    public List<ClientErrorDto> Errors { get; set; } = [];
}

public sealed class ClientErrorDto
{
    /// <summary>
    /// A client error with no explicit values is a UI error from the "Kasa" source, counted once.
    /// </summary>
    public string Source { get; set; } = ClientErrorKinds.DefaultSource;
    public string Kind { get; set; } = ClientErrorKinds.Ui;
    public string ExceptionType { get; set; } = "";
    public int Count { get; set; } = 1;
    public string? InnerExceptionType { get; set; }
    public string? Frame { get; set; }
}

public static class ClientErrorKinds
{
    public const string Ui = "ui";
    public const string Task = "task";
    public const string Fatal = "fatal";
    public const string DefaultSource = "Kasa";

    /// <summary>
    /// This is an exact name match, so a namespace-qualified name such as
    /// "System.OperationCanceledException" returns false.
    /// </summary>
    public static bool IsCancellation(string exceptionType) =>
        exceptionType is "OperationCanceledException" or "TaskCanceledException";

    /// <summary>
    /// Only the Task kind is a warning; Ui, Fatal and any unknown kind return false.
    /// </summary>
    public static bool IsWarning(string kind) => kind == Task;

    /// <summary>
    /// A kind outside the three constants gives null rather than a default template.
    /// </summary>
    public static string? Template(string kind) => kind switch
    {
        Ui => "Kasa: Yakalanmamış UI hatası",
        Task => "Kasa: Gözlenmeyen görev hatası",
        Fatal => "Kasa: Ölümcül hata",
        _ => null,
    };
}

public sealed class HealthConnectionsDto
{
    public string Fiscal { get; set; } = "not_configured";
    public string? FiscalDetail { get; set; }
    public string Printer { get; set; } = "not_configured";
    public int PendingPrintJobs { get; set; }
    public string Delivery { get; set; } = "off";
}

public sealed class HealthOperationsDto
{
    public int StaleOpenOrders { get; set; }
    public int? OldestStaleOrderNo { get; set; }
    public string? OldestStaleOrderTable { get; set; }
    public DateTimeOffset? OldestStaleOrderOpenedAt { get; set; }
    public DateOnly? OldestStaleOrderBusinessDate { get; set; }

    public DateOnly? BusinessDate { get; set; }
    public string? TimeZoneId { get; set; }
    public int? UtcOffsetMinutes { get; set; }
    public bool? TimeZoneIsTurkey { get; set; }
    public DateOnly? LastClosedDay { get; set; }
    public int DaysWithoutDayClose { get; set; }

    /// <summary>
    /// Text exists only when an order number is present; the table and opening time are optional
    /// and passed on as they are.
    /// </summary>
    public string? OldestStaleOrderText =>
        OldestStaleOrderNo is int orderNo
            ? OpenOrderText.Describe(orderNo, OldestStaleOrderTable, OldestStaleOrderOpenedAt)
            : null;

    /// <summary>
    /// The sign comes from minutes and the hours and minutes from its absolute value. For example,
    /// 180 gives "UTC+03:00", 0 gives "UTC+00:00", and -330 gives 5 and 30, that is "UTC−05:30"
    /// with a minus-sign character.
    /// </summary>
    public string? UtcOffsetText =>
        UtcOffsetMinutes is int minutes
            ? $"UTC{(minutes < 0 ? "−" : "+")}{Math.Abs(minutes) / 60:00}:{Math.Abs(minutes) % 60:00}"
            : null;
}

/// <summary>
/// Açık siparişin kısa tanımı, örn.
/// <c>No 149, Masa 5, 14.05 açıldı</c>.
/// </summary>
public static class OpenOrderText
{
    /// <summary>
    /// For example, (149, "5", 14 May) gives "No 149, Masa 5, 14.05 açıldı". A table that already
    /// starts with "Masa" in any case is kept trimmed as it is, so "masa 5" is not prefixed twice.
    /// </summary>
    public static string Describe(int orderNo, string? table, DateTimeOffset? openedAt)
    {
        var parts = new[]
        {
            $"No {orderNo}",
            string.IsNullOrWhiteSpace(table)
                ? null
                : table.Trim().StartsWith("Masa", StringComparison.OrdinalIgnoreCase)
                    ? table.Trim()
                    : "Masa " + table.Trim(),
            openedAt is { } opened ? $"{opened:dd.MM} açıldı" : null,
        };
        // Null parts are dropped before joining, so a missing table or time leaves no empty ", "
        // segment; a bare number gives "No 149".
        return string.Join(", ", parts.Where(part => part is not null));
    }
}

public sealed class HealthPlanDto
{
    /// <summary>
    /// The plan defaults to "Full", and the limit and count fields stay null until they are filled.
    /// </summary>
    public string Plan { get; set; } = "Full";
    public int? OrdersThisMonth { get; set; }
    public int? MonthlyOrderSoftLimit { get; set; }
    public int? MonthlyOrderLimit { get; set; }
    public bool OrderWarn { get; set; }
    public bool OrderLimitReached { get; set; }
    public int? ProductCount { get; set; }
    public int? MaxProducts { get; set; }
    public bool OrderLimitExceeded { get; set; }
    public bool FiscalLinkClosed { get; set; }
    public string? FiscalVendor { get; set; }
    public string? FiscalSerialNo { get; set; }
    public string? Stage { get; set; }
    public DateTime? FiscalSupportRequestedAt { get; set; }
    public int? ActiveDesktops { get; set; }
    public int? ActiveWaiters { get; set; }
    public int? ActiveKitchenDisplays { get; set; }
    public int? Printers { get; set; }
}

public sealed class HealthSqlDto
{
    /// <summary>
    /// State starts as "ok", and LastOutageSecondsAgo stays null when no outage time is set.
    /// </summary>
    public int LatencyMs { get; set; }
    public string State { get; set; } = "ok";
    public long? LastOutageSecondsAgo { get; set; }
}

public sealed class HealthLicenseDto
{
    public string State { get; set; } = "";
    public int? DaysLeft { get; set; }
    public bool IsTrial { get; set; }
}

public sealed class HealthCountersDto
{
    public int Errors1h { get; set; }
    public int Errors24h { get; set; }
    public int Warnings24h { get; set; }
    public int Crashes24h { get; set; }
    public int Crashes7d { get; set; }
    public int ServiceRestarts24h { get; set; }
    public int SqlErrors24h { get; set; }
    public int FiscalErrors24h { get; set; }
    public int PrintErrors24h { get; set; }
    public int PermissionErrors24h { get; set; }
}

public sealed class SelfHealActionDto
{
    public DateTimeOffset At { get; set; }
    public string Action { get; set; } = "";
    public string Result { get; set; } = "ok";
    public string? Detail { get; set; }
}

public sealed class HealthUpdateDto
{
    public DateTimeOffset? RollbackHaltedAt { get; set; }
    public string? RollbackHaltedFrom { get; set; }
    public string? RollbackHaltedTo { get; set; }
    public string? WaitingReason { get; set; }
}

public sealed class HealthDiskDto
{
    public string Drive { get; set; } = "";
    public long TotalMb { get; set; }
    public long FreeMb { get; set; }
    public double UsedPercent { get; set; }
    public long LogsMb { get; set; }
    public long BackupsMb { get; set; }
}
