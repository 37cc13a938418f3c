/*
 * Records that hold day-close bookkeeping (pending dates, last sent date, snapshot time, rejected
 * days) and an exception carrying the numeric status and code that a rejected day stores.
 */
namespace Galvotec.Pos.Server.Insights;

public sealed record InsightsState
{
    public DateOnly? LastDayCloseSentDate { get; init; }

    /// <summary>
    /// Starts empty, so it is never null unless set so; a `with` copy shares this same mutable
    /// list.
    /// </summary>
    public List<DateOnly> DayCloseQueue { get; init; } = new();

    public DateTimeOffset? LastSnapshotAt { get; init; }

    public List<InsightsRejectedDay> RejectedDays { get; init; } = new();
}

public sealed record InsightsRejectedDay(
    DateOnly Date,
    int Status,
    string Code,
    DateTimeOffset RejectedAt);

public sealed class InsightsCloudException : Exception
{
    public InsightsCloudException(int status, string code, string message) : base(message)
    {
        Status = status;
        Code = code;
    }

    public int Status { get; }

    public string Code { get; }
}
