/*
 * Relay link lifecycle; Disconnected is zero and so the default.
 */
namespace Galvotec.Pos.Delivery.Relay;

public enum RelayConnectionState
{
    Disconnected = 0,
    Connecting = 1,
    Connected = 2,
    Reconnecting = 3
}
