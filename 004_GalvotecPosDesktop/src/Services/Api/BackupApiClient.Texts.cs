/*
 * Formats a byte count as a short size text with a unit suffix, in one fixed culture.
 */
using System.Globalization;

namespace Galvotec.Pos.Desktop.Services.Api;

public static class BackupTexts
{
    /// <summary>
    /// Picks the largest unit reached: 3,145,728 bytes falls in the second branch as 3.0. Below 1
    /// MiB it shows whole kilobytes, floored but never under 1, so 500 bytes shows 1.
    /// </summary>
    public static string Size(long bytes) => bytes switch
    {
        >= 1024L * 1024 * 1024 => (bytes / 1024d / 1024 / 1024).ToString(baa.gaz.Vr(), CultureInfo.GetCultureInfo(baa.gaz.SN())) + baa.gaz.VS(),
        >= 1024L * 1024        => (bytes / 1024d / 1024).ToString(baa.gaz.Vr(), CultureInfo.GetCultureInfo(baa.gaz.SN())) + baa.gaz.Vs(),
        _                      => Math.Max(1L, bytes / 1024).ToString(CultureInfo.GetCultureInfo(baa.gaz.SN())) + baa.gaz.VT(),
    };
}
