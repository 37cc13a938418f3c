using Galvotec.Pos.Core.Common;

/// <summary>The day-close messages of <c>ReportService</c> (another piece of <c>Msg</c>).</summary>
public static partial class Msg
{
    public const string CloseDayNothingToClose = ErrorCodes.DayAlreadyClosed;
    public const string CloseDayHasOpenOrders = ErrorCodes.OpenOrdersExist;
    public const string CloseDayHasUnresolvedCounterTopUps = "counter_topups_unresolved";
    public const string CloseDayFiscalUnreachable = ErrorCodes.FiscalUnreachable;
    public const string CloseDayFiscalBusy = ErrorCodes.FiscalBusy;
    public const string CloseDayFiscalNotConfigured = ErrorCodes.FiscalNotConfigured;
    public const string CloseDayFiscalUnreachableHintPrefix = "Yazarkasa: ";
    public const string CloseDayFiscalUnreachableAdminHint = "Yazarkasa bağlantısını yöneticinize kontrol ettirin.";
    public const string SimulatorPrefix = Galvotec.Pos.Contracts.Fiscal.FiscalReceiptNumbering.SimulatorPrefix;
    public const string TrialReceiptUnknownError = "Yazarkasa hatası bilinmiyor.";
    public const string ConfirmedByReclose = "Gün sonu yeniden alınarak onaylandı.";

    public static string CloseDayAlreadyRecordedAsZReport(int zNo) => $"Z{zNo}";
}
