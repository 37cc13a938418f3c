/*
 * Groups a rate with its gross, net and tax amounts as decimal values.
 */
namespace Galvotec.Pos.Core.Orders;

public sealed record TaxLine(decimal RatePercent, decimal GrossAmount, decimal NetAmount, decimal TaxAmount);
