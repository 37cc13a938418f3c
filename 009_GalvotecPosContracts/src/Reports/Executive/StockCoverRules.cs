/*
 * Sorts a stock item's remaining days into cover states and formats those days and states as
 * Turkish display text; ExecAlertComposer uses the same UrgentDays limit in its alert text.
 */
namespace Galvotec.Pos.Contracts.Reports.Executive;

/// <summary>
/// Stok bitme günü sınıflama kuralı: ≤3 gün Urgent, 4–7 Soon, >7 Ok,
/// null NoData.
/// </summary>
public static class StockCoverRules
{
    public const int UrgentDays = 3;
    public const int SoonDays = 7;

    /// <summary>
    /// Zero or negative days also count as Urgent; 3 gives Urgent, 4 Soon and 8 Ok.
    /// </summary>
    public static StockCoverState Classify(int? daysLeft) => daysLeft switch
    {
        null => StockCoverState.NoData,
        <= UrgentDays => StockCoverState.Urgent,
        <= SoonDays => StockCoverState.Soon,
        _ => StockCoverState.Ok,
    };

    /// <summary>Türkçe gösterim adı.</summary>
    public static string Name(StockCoverState s) => s switch
    {
        StockCoverState.Urgent => "Acil",
        StockCoverState.Soon => "Yakında",
        StockCoverState.Ok => "Yeterli",
        _ => "Veri yetersiz",
    };

    /// <summary>
    /// Zero or fewer reads as running out today, and other values print as the number of days.
    /// </summary>
    public static string DaysText(int? days) => days switch
    {
        null => "—",
        <= 0 => "Bugün biter",
        1 => "1 gün",
        _ => $"{days} gün",
    };
}
