/*
 * Selectable views of the cash report; values number from zero in declared order.
 */
namespace Galvotec.Pos.Desktop.ViewModels.Reports.Ops;

/// <summary>Kasa raporu (4.5) görünümleri.</summary>
public enum CashView
{
    Sessions,
    Users,
    Days,
    Months,
    Statement
}
