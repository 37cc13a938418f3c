/*
 * Operations report metrics, numbered implicitly from zero in declaration order.
 */
namespace Galvotec.Pos.Desktop.ViewModels.Reports.Ops;

/// <summary>Operasyon (4.6) ölçütleri.</summary>
public enum DensityMetric
{
    OccupiedTables,
    OrdersPerHour,
    NetSales,
    OccupancyPercent
}
