/*
 * Keeps the store's report thresholds in a single row whose Id is SingletonId. Construction and
 * later edits both go through Update, which checks every value against its range before assigning
 * any. A rejected edit therefore leaves all previous values in place.
 */
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Reporting;

/// <summary>
/// Rapor ayarları: mağazanın rapor eşikleri. Garson/kasiyer başına makul
/// sipariş sayısı, asgari personel sayıları ve kasa farkı için üst sınır.
/// Tek satırlı (sabit Id).
/// </summary>
public sealed class ReportSettings : Entity
{
    // ── Sabit id (tek satırlı tablo). ──
    public static readonly Guid SingletonId = new("00000000-0000-0000-0000-0000000000c1");

    /// <summary>
    /// These initializers give the default thresholds to instances built through the parameterless
    /// constructor.
    /// </summary>
    public int MaxTablesPerWaiter { get; private set; } = DefaultMaxTablesPerWaiter;
    public int MaxOrdersPerCashierHour { get; private set; } = DefaultMaxOrdersPerCashierHour;
    public int MinWaiters { get; private set; } = DefaultMinWaiters;
    public int MinCashiers { get; private set; } = DefaultMinCashiers;
    public decimal CashDifferenceThreshold { get; private set; } = DefaultCashDifferenceThreshold;

    public const int DefaultMaxTablesPerWaiter = 6;
    public const int DefaultMaxOrdersPerCashierHour = 40;
    public const int DefaultMinWaiters = 1;
    public const int DefaultMinCashiers = 1;
    public static readonly decimal DefaultCashDifferenceThreshold = 50m;

    private ReportSettings()
    {
    }

    public ReportSettings(int maxTablesPerWaiter, int maxOrdersPerCashierHour,
        int minWaiters, int minCashiers, decimal cashDifferenceThreshold)
    {
        // The public constructor fixes the Id and then validates through Update, so Defaults also
        // passes the same range check.
        Id = SingletonId;
        Update(maxTablesPerWaiter, maxOrdersPerCashierHour, minWaiters, minCashiers,
            cashDifferenceThreshold);
    }

    public static ReportSettings Defaults() => new(
        DefaultMaxTablesPerWaiter, DefaultMaxOrdersPerCashierHour,
        DefaultMinWaiters, DefaultMinCashiers, DefaultCashDifferenceThreshold);

    public void Update(int maxTablesPerWaiter, int maxOrdersPerCashierHour,
        int minWaiters, int minCashiers, decimal cashDifferenceThreshold)
    {
        // Allowed ranges: tables per waiter 1–50, orders per cashier-hour 1–500, waiters 0–20,
        // cashiers 0–10, cash difference 0–100,000; a minimum staff count of zero is accepted.
        if (maxTablesPerWaiter is < 1 or > 50
            || maxOrdersPerCashierHour is < 1 or > 500
            || minWaiters is < 0 or > 20
            || minCashiers is < 0 or > 10
            || cashDifferenceThreshold is < 0 or > 100_000)
        {
            throw new DomainException("validation_failed");
        }

        MaxTablesPerWaiter = maxTablesPerWaiter;
        MaxOrdersPerCashierHour = maxOrdersPerCashierHour;
        MinWaiters = minWaiters;
        MinCashiers = minCashiers;
        // The threshold is stored as returned by MoneyMath.Round, not exactly as passed in.
        CashDifferenceThreshold = MoneyMath.Round(cashDifferenceThreshold);
    }
}
