namespace Galvotec.Pos.Delivery.Simulation;

/// <summary>
/// One simulated channel operation, recorded for test/demo assertions.
/// </summary>
public sealed record SimulatedCall(
    string Operation,
    string ChannelStoreId,
    string? ChannelOrderId,
    DateTimeOffset At,
    string Detail);
