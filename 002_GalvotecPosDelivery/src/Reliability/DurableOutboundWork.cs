/*
 * Result records pair an outbound command with lists of what was dropped, replaced or deferred.
 */
namespace Galvotec.Pos.Delivery.Reliability;

public sealed record LatestIntentResult(
    OutboundCommand Command,
    IReadOnlyList<string> Dropped,
    IReadOnlyList<string> Replaced,
    string? Note = null)
{
    /// <summary>
    /// Both lists empty, no note.
    /// </summary>
    public static LatestIntentResult Unchanged(OutboundCommand command) => new(command, [], []);
}

public sealed record DeadLetterNoticeResult(OutboundCommand Command, IReadOnlyList<string> Deferred);
