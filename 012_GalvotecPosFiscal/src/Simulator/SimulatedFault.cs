/*
 * Lists faults the simulator can inject; the values are implicit, starting at zero.
 */
namespace Galvotec.Pos.Fiscal.Simulator;

public enum SimulatedFault
{
    PaperOut,
    CoverOpen,
    ConnectionLost,
    CardDeclined,
    CardCancelled
}
