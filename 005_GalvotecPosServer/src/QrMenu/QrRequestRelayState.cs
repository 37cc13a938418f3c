/*
 * Mutable holder for the relay's active flag, last poll time and last error.
 */
using System;

namespace Galvotec.Pos.Server.QrMenu;

public sealed class QrRequestRelayState
{
    public bool Active { get; set; }
    public DateTimeOffset? LastPollAt { get; set; }
    public string? LastError { get; set; }
}
