/*
 * Decides whether a fiscal cash-register device may issue fiscal receipts, from server-side device
 * records and a trusted current time. Evaluate finds the record by vendor and serial, and returns
 * Unknown when there are no records, no vendor or no match. A matched device whose paid period has
 * passed is treated as expired and given a grace window. Inside that window the verdict stays open
 * with a day countdown; after it, the verdict is closed.
 */
using System;
using System.Linq;

namespace Galvotec.Pos.Licensing;

/// <summary>
/// Known is false only for an unmatched lookup; Closed is true once grace is absent or over;
/// DaysLeft is set only while grace is still running.
/// </summary>
public sealed record FiscalDeviceVerdict(
    bool Known,
    FiscalDeviceStatus? Status,
    bool Closed,
    DateTime? GraceUntil,
    int? DaysLeft,
    string? Warning,
    string? Vendor = null,
    string? Serial = null)
{
    /// <summary>
    /// The placeholder takes the rounded-up days left; Evaluate appends a status-specific text
    /// after it.
    /// </summary>
    public const string UnpaidWarningFormat =
        "Bu yazarkasa cihazının hizmet bedeli ödenmemiş. {0} gün içinde ödenmezse fişler bilgi fişi olarak basılır.";
    public const string UnpaidClosedMessage =
        "Bu yazarkasa cihazının hizmet bedeli ödenmediği için fişler \"Bilgi fişi — mali değeri yoktur\" olarak basılıyor. " +
        "Mali fişi yazarkasanızdan kesmeniz zorunludur.";
    public const string NoSerialHint =
        "Yönetim → Bağlantılar → ÖKC'de cihaz seri numarasını yazın; Hesabım'daki hizmete de aynı numarayı girin.";

    public static FiscalDeviceVerdict Unknown { get; } = new(false, null, false, null, null, null);
}

public static class FiscalDevicePolicy
{
    public const int DefaultGraceDays = 7;

    public static FiscalDeviceVerdict Evaluate(FiscalServices? fs, string? vendor, string? serial, DateTime trustedNow)
    {
        var devices = fs?.Devices;
        if (devices is null || string.IsNullOrWhiteSpace(vendor))
        {
            return FiscalDeviceVerdict.Unknown;
        }

        var s = FiscalDeviceSerials.Normalize(serial);
        // A blank serial matches only a record with no serial; otherwise both serials are
        // normalized and compared, and the vendor is matched case-insensitively.
        var dev = devices.FirstOrDefault(d =>
            string.Equals(d.Vendor, vendor, StringComparison.OrdinalIgnoreCase)
            && (s.Length == 0
                ? string.IsNullOrEmpty(d.Serial)
                : FiscalDeviceSerials.Same(d.Serial, s)));

        if (dev is null)
        {
            return FiscalDeviceVerdict.Unknown;
        }

        var status = dev.Status;
        var graceUntil = dev.GraceUntil;

        // Example: paid until the 10th and DeviceGraceDays null gives grace until the 17th.
        if (status == FiscalDeviceStatus.Matched && dev.PaidUntil is DateTime paidUntil && trustedNow >= paidUntil)
        {
            status = FiscalDeviceStatus.Expired;
            graceUntil = paidUntil.AddDays(fs!.DeviceGraceDays ?? DefaultGraceDays);
        }

        if (status == FiscalDeviceStatus.Matched)
        {
            return new FiscalDeviceVerdict(true, status, false, null, null, null, dev.Vendor, dev.Serial);
        }

        // NoSerial gets the setup hint; every other non-matched status gets the closed message
        // appended.
        var extra = status == FiscalDeviceStatus.NoSerial
            ? FiscalDeviceVerdict.NoSerialHint
            : FiscalDeviceVerdict.UnpaidClosedMessage;

        if (graceUntil is DateTime graceEnd && trustedNow < graceEnd)
        {
            // Example: 2.5 days remaining rounds up to 3.
            var daysLeft = Math.Max(1, (int)Math.Ceiling((graceEnd - trustedNow).TotalDays));
            return new FiscalDeviceVerdict(
                true,
                status,
                false,
                graceEnd,
                daysLeft,
                string.Format(System.Globalization.CultureInfo.InvariantCulture, FiscalDeviceVerdict.UnpaidWarningFormat, daysLeft) + extra,
                dev.Vendor,
                dev.Serial);
        }

        // Reached when grace is null or trustedNow is at or past its end.
        return new FiscalDeviceVerdict(
            true,
            status,
            true,
            graceUntil,
            null,
            FiscalDeviceVerdict.UnpaidClosedMessage + extra,
            dev.Vendor,
            dev.Serial);
    }
}
