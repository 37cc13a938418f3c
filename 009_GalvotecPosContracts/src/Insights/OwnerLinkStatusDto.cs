namespace Galvotec.Pos.Contracts.Insights;

/// <summary>Local snapshot of the owner-link queue (returned by /api/v1/insights/status).</summary>
public sealed record OwnerLinkStatusDto(
    bool Enabled,
    string? DisabledReason,
    bool ModuleEnabled,
    string? CloudBaseUrl,
    DateTimeOffset? LastSnapshotAt,
    DateTimeOffset? LastAttemptAt,
    string? LastError,
    DateOnly? LastDayCloseSentDate,
    IReadOnlyList<DateOnly> DayCloseQueue,
    IReadOnlyList<OwnerLinkRejectedDayDto>? RejectedDays = null);

/// <summary>
/// One Cloud-rejected day-close, stored in the local <c>OwnerLink:RejectedDays</c> queue.
/// </summary>
public sealed record OwnerLinkRejectedDayDto(
    DateOnly Date,
    int Status,
    string Code,
    DateTimeOffset RejectedAt);

/// <summary>Result of issuing a fresh link code (returned by POST /api/v1/insights/link-code).</summary>
public sealed record OwnerLinkCodeDto(
    string Code,
    string FormattedCode,
    DateTimeOffset ExpiresAt,
    string BusinessName);
