/*
 * Pairs a loyalty transaction with its order; FiscalJob defaults to null when omitted.
 */
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Orders;

namespace Galvotec.Pos.Contracts.Loyalty;

public sealed record LoyaltyChargeResponse(
    LoyaltyTransactionDto Transaction,
    OrderDto Order,
    FiscalJobDto? FiscalJob = null);
