/*
 * Heartbeat request; unset init-only properties keep the defaults null, false and zero.
 */
namespace Galvotec.Pos.Contracts.CallerId;

public sealed record BridgeHeartbeatRequest
{
    public string? AppVersion { get; init; }
    public bool RoleHeld { get; init; }
    public int Queued { get; init; }
}
