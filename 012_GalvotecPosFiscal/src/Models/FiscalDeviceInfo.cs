namespace Galvotec.Pos.Fiscal.Models;

/// <summary>
/// Identity of a connected fiscal device — vendor, serial/EKU, firmware.
/// Reported on Status and Z-Report flows.
/// </summary>
public sealed record FiscalDeviceInfo(
    FiscalVendor Vendor,
    string DeviceId,
    string? Model = null,
    string? SerialNo = null,
    string? FirmwareVersion = null);
