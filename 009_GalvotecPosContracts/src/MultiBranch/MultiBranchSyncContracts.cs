/*
 * Records exchanged for multi-branch sync: a critical stock line, a menu package received but not
 * yet applied, a DevMenuPackageRequest and a branch's sync status. They carry data only, and the
 * DataAnnotations attributes on DevMenuPackageRequest are the only rules they declare.
 */
using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Menu;

namespace Galvotec.Pos.Contracts.MultiBranch;

public sealed record BranchCriticalStockItem
{
    public Guid StockItemId { get; init; }
    public string Name { get; init; } = string.Empty;
    public decimal Quantity { get; init; }
    /// <summary>
    /// Nullable, so an item can carry no minimum at all.
    /// </summary>
    public decimal? MinQuantity { get; init; }
    public Galvotec.Pos.Contracts.Inventory.StockUnit Unit { get; init; }
    public Galvotec.Pos.Contracts.Inventory.StockLevelStatus Status { get; init; }
}

/// <summary>
/// "Menü Yenile" kontrolünden bekleyen, henüz uygulanmamış paket.
/// <see cref="PreviewError"/> doluysa paket alındı ama okunamadı.
/// </summary>
public sealed record PendingMenuPackageDto(
    Guid PackageId,
    long Version,
    DateTime IssuedAt,
    DateTimeOffset ReceivedAt,
    MenuPackageImportResultDto Preview,
    string? PreviewError,
    string? Note = null,
    IReadOnlyList<string>? BranchCodes = null);

public sealed record DevMenuPackageRequest
{
    /// <summary>
    /// A null Version passes validation, because Range checks only a value that is present.
    /// </summary>
    [Range(1, long.MaxValue)] public long? Version { get; init; }
    /// <summary>
    /// Falls back to 5 when omitted; 0 or anything above 200 fails validation.
    /// </summary>
    [Range(1, 200)] public int ProductCount { get; init; } = 5;
    [StringLength(200)] public string? Note { get; init; }

    /// <summary>
    /// MaxLength on a list caps the number of codes at 20, not the length of each code.
    /// </summary>
    [MaxLength(20)] public List<string>? BranchCodes { get; init; }
}

public sealed record BranchSyncStatusDto(
    bool Enabled,
    string? DisabledReason,
    string? CloudBaseUrl,
    DateTimeOffset? LastPullAt,
    string? LastPullError,
    long? PendingPackageVersion,
    DateOnly? LastReportSentDate,
    IReadOnlyList<DateOnly> ReportQueue,
    DateTimeOffset? LastPushAt,
    string? LastPushError,
    string BranchCode,
    bool CodeIsAutomatic,
    string? CloudBranchCode);
