namespace Galvotec.Pos.Server.Integration.Fiscal;

/// <summary>The server's own fiscal switches, bound from the "Fiscal" section.</summary>
public sealed class FiscalServerOptions
{
    /// <summary>Lets the simulator issue receipts outside Development (demo and training sites).</summary>
    public bool AllowSimulatorInProduction { get; set; }

    /// <summary>Refuses a change of fiscal settings while orders still wait for their receipt.</summary>
    public bool BlockModeChangeWithPendingOrders { get; set; } = true;
}
