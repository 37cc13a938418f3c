using Galvotec.Pos.Delivery.Model;

namespace Galvotec.Pos.Delivery.Reliability;

/// <summary>
/// Durable POS→platform command. The executable fields
/// (channel, type, orderId, payload) ride alongside the store identity and delivery state.
/// </summary>
public sealed class OutboundCommand
{
    /// <summary>
    /// Id is fresh per instance unless set explicitly, such as when loading from storage.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Which store this command was enqueued against.
    /// </summary>
    public string TenantId { get; set; } = string.Empty;
    public string BranchId { get; set; } = string.Empty;
    public string ChannelStoreId { get; set; } = string.Empty;

    public DeliveryChannelKind Channel { get; set; }

    /// <summary>Null for commands not tied to an order.</summary>
    public Guid? OrderId { get; set; }

    public OutboundCommandType Type { get; set; }

    /// <summary>JSON payload of the command.</summary>
    public string PayloadJson { get; set; } = "{}";

    /// <summary>
    /// Attempts feeds RetryPolicy.GetDelay to compute the next NextAttemptAt.
    /// </summary>
    public int Attempts { get; set; }

    public DateTimeOffset CreatedAt { get; set; }

    public DateTimeOffset NextAttemptAt { get; set; }

    public OutboundCommandState State { get; set; }

    public string? LastError { get; set; }

    public DateTimeOffset? CompletedAt { get; set; }

    /// <summary>
    /// Sequence orders commands, as compared against RelatedCommand.Sequence.
    /// </summary>
    public long Sequence { get; set; }

    public OutboundCommand WithPayload(string payloadJson)
    {
        // The shallow copy keeps the same Id, Sequence and state, so the copy stands for the same
        // command with only its payload changed.
        var copy = (OutboundCommand)MemberwiseClone();
        copy.PayloadJson = payloadJson;
        return copy;
    }
}
