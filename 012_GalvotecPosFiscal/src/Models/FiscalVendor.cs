/*
 * Identifies which device maker an adapter targets, with Simulator as the zero default.
 */
namespace Galvotec.Pos.Fiscal.Models;

public enum FiscalVendor
{
    Simulator = 0,
    Hugin = 1,
    Pavo = 2,
    Beko = 3,
    Ingenico = 4,
    Token = 5,
    Profilo = 6
}
