/*
 * Defines the shared HTTP contract for the connections area: fixed route paths for the fiscal,
 * delivery, loyalty and cloud-backup endpoints, plus the records exchanged over them. Every path
 * sits under Root, and the per-channel delivery path is built from a template instead of being
 * stored whole. FiscalDepartmentDto carries DataAnnotations limits that apply wherever that
 * validation runs.
 */
namespace Galvotec.Pos.Contracts.Connections;

public static class ConnectionsRoutes
{
    public const string Root = "/api/v1/connections";
    public const string Fiscal = "/api/v1/connections/fiscal";
    public const string FiscalTest = "/api/v1/connections/fiscal/test";
    public const string FiscalDiscover = "/api/v1/connections/fiscal/discover";
    public const string FiscalPorts = "/api/v1/connections/fiscal/ports";
    public const string FiscalPendingSales = "/api/v1/connections/fiscal/pending-sales";
    public const string Delivery = "/api/v1/connections/delivery";
    public const string DeliveryTest = "/api/v1/connections/delivery/test";
    public const string DeliveryChannelTemplate = "/api/v1/connections/delivery/channels/{0}";
    public const string Loyalty = "/api/v1/connections/loyalty";
    public const string LoyaltyTest = "/api/v1/connections/loyalty/test";
    public const string CloudBackup = "/api/v1/connections/cloud-backup";
    public const string CloudBackupUploadNow = "/api/v1/connections/cloud-backup/upload-now";
    public const string CloudBackupList = "/api/v1/connections/cloud-backup/list";
    public const string CloudBackupRestore = "/api/v1/connections/cloud-backup/restore";
    public const string RecoveryEmailStart = "/api/v1/connections/cloud-backup/recovery/email/start";
    public const string RecoveryEmailVerify = "/api/v1/connections/cloud-backup/recovery/email/verify";
    public const string RecoveryKitEmail = "/api/v1/connections/cloud-backup/recovery/kit/email";
    public const string RecoveryKitReveal = "/api/v1/connections/cloud-backup/recovery/kit/reveal";

    /// <summary>
    /// The channel's string form replaces {0}; the invariant culture keeps the result the same on
    /// any machine locale. If the channel renders as "X", the result is
    /// "/api/v1/connections/delivery/channels/X".
    /// </summary>
    public static string DeliveryChannel(Delivery.DeliveryChannel channel) =>
        string.Format(System.Globalization.CultureInfo.InvariantCulture, DeliveryChannelTemplate, channel);
}

public sealed record ConnectionCardDto(
    string Key,
    string Title,
    ConnectionState State,
    string StateText,
    string Summary,
    string NextStep);

public sealed record ConnectionsOverviewDto(
    IReadOnlyList<ConnectionCardDto> Cards,
    DateTimeOffset CheckedAt);

public sealed record FiscalVendorOptionDto(
    string Vendor,
    string Name,
    bool Supported,
    string SupportText,
    IReadOnlyList<FiscalLink> Links,
    int? DefaultPort,
    string Guide);

public sealed record FiscalDepartmentDto
{
    /// <summary>
    /// Both bounds are inclusive, so 0 and 100 pass.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Range(0, 100)]
    public decimal VatRate { get; init; }

    /// <summary>
    /// The default of 0 is outside 1 to 99, so a department with no number set fails validation.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Range(1, 99)]
    public int DepartmentNo { get; init; }

    /// <summary>
    /// Limits length to 60 characters; a null category passes this check.
    /// </summary>
    [System.ComponentModel.DataAnnotations.StringLength(60)]
    public string? Category { get; init; }
}
