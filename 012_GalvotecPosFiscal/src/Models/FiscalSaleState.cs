namespace Galvotec.Pos.Fiscal.Models;

/// <summary>
/// Cihazdan okunan satış (fiş) durumu. Vendor mantığı bununla karar verir —
/// sadece Open/None bakmak yetmez.
/// </summary>
public enum FiscalSaleState
{
    /// <summary>
    /// NotFound is 0, so a default value means no sale was found on the device, not that one is in
    /// progress.
    /// </summary>
    NotFound = 0,
    InProgress = 1,
    Completed = 2,
    Cancelled = 3,
    CancelFailed = 4,
    Abandoned = 5,
    Suspended = 6,
    Unknown = 9
}
