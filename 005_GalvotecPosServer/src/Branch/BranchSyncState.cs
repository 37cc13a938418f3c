using System.Text.Json;

namespace Galvotec.Pos.Server.Branch;

public sealed record BranchSyncState
{
    public DateTimeOffset? LastPullAt { get; init; }

    public string? LastPullError { get; init; }

    public DateTimeOffset? LastPushAt { get; init; }

    public string? LastPushError { get; init; }

    public DateOnly? LastReportSentDate { get; init; }

    /// <summary>
    /// Starts as an empty list. Init-only guards the reference, not the contents, and a `with` copy
    /// shares the same list.
    /// </summary>
    public List<DateOnly> ReportQueue { get; init; } = new();

    /// <summary>
    /// Cached cloud-assigned branch code.
    /// </summary>
    public string? CloudBranchCode { get; init; }

    /// <summary>
    /// Which source the current effective CloudBranchCode was loaded from.
    /// </summary>
    public string? CodeSource { get; init; }

    public string? CodeSourceFor { get; init; }
}
