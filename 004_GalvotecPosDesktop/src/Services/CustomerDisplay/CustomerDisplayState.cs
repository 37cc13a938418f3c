/*
 * Immutable records describe what the customer display shows: a mode, receipt lines, money
 * amounts, optional totals breakdown and heading. The feed derives new states with
 * with-expressions rather than changing them.
 */
using Galvotec.Pos.Contracts;

namespace Galvotec.Pos.Desktop.Services.CustomerDisplay;

public sealed record CustomerDisplayLine(string Name, string Detail, decimal Quantity, decimal Total, bool IsComplimentary = false, bool IsWeighed = false, bool IsTimeCharge = false);

public sealed record CustomerDisplayTotals(decimal Subtotal, decimal Discount, decimal ServiceCharge, decimal Deposit = 0m, decimal OtherPaid = 0m, decimal Balance = 0m);

public sealed record CustomerDisplayState(CustomerDisplayMode Mode, IReadOnlyList<CustomerDisplayLine> Lines, decimal Total, decimal Savings, decimal Due, PaymentType? PaymentType, decimal Given, decimal Change, CustomerDisplayTotals? Totals = null, string? Heading = null)
{
    /// <summary>
    /// A single shared idle instance with no lines, zero amounts and no payment type; Idle
    /// republishes this same object.
    /// </summary>
    public static CustomerDisplayState IdleState { get; } = new(CustomerDisplayMode.Idle, [], 0, 0, 0, null, 0, 0);
}
