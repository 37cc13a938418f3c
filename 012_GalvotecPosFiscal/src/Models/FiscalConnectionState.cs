/*
 * Lists the states of a device link; a default value reads as Disconnected.
 */
namespace Galvotec.Pos.Fiscal.Models;

public enum FiscalConnectionState
{
    Disconnected = 0,
    Connecting = 1,
    Connected = 2,
    Faulted = 3
}
