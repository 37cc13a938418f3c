/*
 * Marks whether an adjustment value is a percentage or a fixed amount.
 */
namespace Galvotec.Pos.Fiscal.Models;

public enum FiscalAdjustmentKind
{
    Percent = 0,
    Amount = 1
}
