using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Fiscal;

/// <summary>The device's health with a readable description and the status values behind it.</summary>
public sealed record FiscalHealthReport(FiscalHealth Status, string Description, IReadOnlyDictionary<string, object> Data);

/// <summary>Reads a device's status and grades it for the POS.</summary>
public static class FiscalHealthCheck
{
    /// <summary>
    /// Unhealthy when the device is not connected, out of paper, open or reports an error;
    /// degraded when paper runs low or (with <paramref name="includeZReport"/>) a Z report is due.
    /// </summary>
    public static async Task<FiscalHealthReport> CheckAsync(IFiscalDevice device, bool includeZReport, CancellationToken ct)
    {
        var s = device.ConnectionState == FiscalConnectionState.Connected
            ? await device.GetStatusAsync(ct)
            : await device.ConnectAsync(ct);
        var data = new Dictionary<string, object>
        {
            ["connectionState"] = s.ConnectionState.ToString(),
            ["paperOut"] = s.PaperOut,
            ["paperLow"] = s.PaperLow,
            ["coverOpen"] = s.CoverOpen,
            ["zReportRequired"] = s.ZReportRequired,
        };
        if (!s.IsConnected)
            return new(FiscalHealth.Unhealthy, s.LastErrorMessage ?? "Yazarkasa bağlı değil.", data);
        if (s.PaperOut) return new(FiscalHealth.Unhealthy, "Yazarkasada kâğıt bitti.", data);
        if (s.CoverOpen) return new(FiscalHealth.Unhealthy, "Yazarkasanın kapağı açık.", data);
        if (s.LastError != FiscalErrorCode.None)
            return new(FiscalHealth.Unhealthy, s.LastErrorMessage ?? s.LastError.ToString(), data);
        if (includeZReport && s.ZReportRequired) return new(FiscalHealth.Degraded, "Z raporu alınmalı.", data);
        if (s.PaperLow) return new(FiscalHealth.Degraded, "Yazarkasada kâğıt azaldı.", data);
        return new(FiscalHealth.Healthy, "Yazarkasa hazır.", data);
    }
}
