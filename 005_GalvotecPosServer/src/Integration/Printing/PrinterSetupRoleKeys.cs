using Galvotec.Pos.Contracts.Realtime;

namespace Galvotec.Pos.Server.Integration.Printing;

/// <summary>The roles the printer setup screen shows for a printer; the routing roles are the hub's <see cref="PrinterRoles"/>.</summary>
public static class PrinterSetupRoleKeys
{
    public const string Kitchen = PrinterRoles.Kitchen;
    public const string Receipt = PrinterRoles.Receipt;
    public const string Packaging = PrinterRoles.Delivery;
    public const string Report = PrinterRoles.Report;
    /// <summary>A customer display, not a paper printer.</summary>
    public const string Display = "display";
}
