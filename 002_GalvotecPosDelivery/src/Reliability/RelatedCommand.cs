/*
 * Lightweight snapshot of another command's sequence, state, payload, type and timestamps; type
 * defaults to ItemAvailability.
 */
namespace Galvotec.Pos.Delivery.Reliability;

public readonly record struct RelatedCommand(
    long Sequence,
    OutboundCommandState State,
    string PayloadJson,
    OutboundCommandType Type = OutboundCommandType.ItemAvailability,
    DateTimeOffset CreatedAt = default,
    DateTimeOffset? CompletedAt = null);
