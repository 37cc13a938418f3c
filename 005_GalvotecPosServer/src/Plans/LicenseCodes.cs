namespace Galvotec.Pos.Server.Plans;

/// <summary>The kinds of the package rights rows (<c>LicenseRightUsageDto.Kind</c>) that <see cref="LicenseRightsService"/> reports.</summary>
public static class LicenseCodes
{
    public const string RightDevices = "devices";
    public const string RightWaiterTerminals = "waiter_terminals";
    public const string RightKdsDisplays = "kds_displays";
    public const string RightAdminSeats = "admin_seats";
    public const string RightPrinters = "printers";
    public const string RightFiscalDevices = "fiscal_devices";
    public const string RightDelivery = "delivery_channels";
}
