using Galvotec.Pos.Fiscal;

namespace Galvotec.Pos.Fiscal.Models;

/// <summary>
/// Real-time state of the connected fiscal unit.
/// </summary>
public sealed record FiscalStatus
{
    public FiscalConnectionState ConnectionState { get; init; }

    /// <summary>
    /// Derived from ConnectionState on every read, so it cannot disagree with it; only the
    /// Connected state counts, any other state reads as not connected.
    /// </summary>
    public bool IsConnected => ConnectionState == FiscalConnectionState.Connected;

    public bool Busy { get; init; }

    public bool PaperOut { get; init; }
    public bool PaperLow { get; init; }
    public bool CoverOpen { get; init; }

    /// <summary>True while a receipt is open on the device.</summary>
    public bool ReceiptOpen { get; init; }
    public bool CashierLoggedIn { get; init; }
    public bool ZReportRequired { get; init; }
    /// <summary>
    /// Null means the device did not report the value, which is distinct from a reported zero.
    /// </summary>
    public int? CurrentZNo { get; init; }
    public int? LastReceiptNo { get; init; }
    public string? EkuNo { get; init; }

    public FiscalErrorCode LastError { get; init; }
    public string? LastErrorMessage { get; init; }

    /// <summary>
    /// Time this status was captured; the flags describe the device at that moment only.
    /// </summary>
    public DateTimeOffset Timestamp { get; init; }
}
