/*
 * Holds a per-device snapshot of the client version it reported, whether that client knows
 * deposits and since when, and when it was seen. It has no behavior, and its values are set only
 * through the public constructor.
 */
namespace Galvotec.Pos.Core.Security;

public sealed class DeviceClientCapability
{
    private DeviceClientCapability() { }

    public DeviceClientCapability(Guid deviceId, string clientVersion, bool knowsDeposits,
        DateTimeOffset? knowsDepositsAt, DateTimeOffset seenAt)
    {
        DeviceId = deviceId;
        ClientVersion = clientVersion;
        KnowsDeposits = knowsDeposits;
        KnowsDepositsAt = knowsDepositsAt;
        SeenAt = seenAt;
    }

    public Guid DeviceId { get; private set; }
    public string ClientVersion { get; private set; }
    public bool KnowsDeposits { get; private set; }
    public DateTimeOffset? KnowsDepositsAt { get; private set; }
    public DateTimeOffset SeenAt { get; private set; }
}
