using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Server.Health;

/// <summary>
/// Connection states the health report carries; the desktop and <c>HealthRules</c> read these
/// values ("faulted" and "disconnected" raise the fiscal alarm).
/// </summary>
public static class ConnectionStates
{
    public const string Connected = "connected";
    public const string Degraded = "faulted";
    public const string Disconnected = "disconnected";
    public const string Busy = "busy";
    public const string NotConfigured = "not_configured";
    public const string Simulator = "simulator";
}

/// <summary>The fiscal gateway's connection text (the device state's name).</summary>
public static class FiscalConnectionStates
{
    public const string Ok = nameof(FiscalConnectionState.Connected);
    public const string CommFail = nameof(FiscalConnectionState.Faulted);
}
