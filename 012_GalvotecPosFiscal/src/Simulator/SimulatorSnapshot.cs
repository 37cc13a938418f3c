/*
 * Immutable record holding the simulator's receipt and Z counters, open-receipt flag, optional
 * cashier and daily totals.
 */
using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Fiscal.Simulator;

public sealed record SimulatorSnapshot(
    int LastReceiptNo,
    int CurrentZNo,
    int ReceiptCount,
    int VoidCount,
    bool ReceiptOpen,
    string? CashierId,
    FiscalTotals DailyTotals);
