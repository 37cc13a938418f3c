/*
 * Enumerates the failure reasons for fiscal operations. None is zero, so an unset code reads as
 * None.
 */
namespace Galvotec.Pos.Fiscal.Models;

public enum FiscalErrorCode
{
    None = 0,
    ValidationError = 1,
    NotConnected = 2,
    ConnectionLost = 3,
    Timeout = 4,
    DeviceBusy = 5,
    PaperOut = 6,
    CoverOpen = 7,
    CashierNotLoggedIn = 8,
    ReceiptAlreadyOpen = 9,
    NoOpenReceipt = 10,
    VatRateNotMapped = 11,
    PaymentExceedsTotal = 12,
    PaymentIncomplete = 13,
    CardDeclined = 14,
    CardCancelled = 15,
    ZReportRequired = 16,
    InvalidState = 17,
    RecoveryRequired = 18,
    NotConfigured = 19,
    PaymentFailed = 20,
    Unknown = 21,
    /// <summary>
    /// DeviceError jumps to 99, so code that maps these numbers must not assume they run without
    /// gaps.
    /// </summary>
    DeviceError = 99
}
