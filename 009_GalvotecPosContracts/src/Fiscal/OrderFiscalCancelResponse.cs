/*
 * Immutable response that pairs an order with its cancellation record and a message; both loyalty
 * amounts default to zero when omitted.
 */
using Galvotec.Pos.Contracts.Orders;

namespace Galvotec.Pos.Contracts.Fiscal;

public sealed record OrderFiscalCancelResponse(
    OrderDto Order,
    FiscalCancellationDto Cancellation,
    string Message,
    bool HasCardRefund,
    decimal LoyaltyRefunded = 0m,
    decimal LoyaltyRefundPending = 0m);
