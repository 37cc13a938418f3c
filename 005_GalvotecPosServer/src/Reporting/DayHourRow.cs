/*
 * Carries one date-and-hour bucket of net, orders, guests and order discount.
 */
namespace Galvotec.Pos.Server.Reporting;

public sealed record DayHourRow(DateOnly Date, int Hour, decimal Net, int Orders, int Guests, decimal OrderDiscount);
