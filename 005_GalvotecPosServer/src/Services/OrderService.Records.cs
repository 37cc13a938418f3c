/*
 * Declares immutable records nested in OrderService that group values for cancellations, returns
 * and deposit links.
 */
using System;
using System.Collections.Generic;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Core.Orders;

namespace Galvotec.Pos.Server.Services;

public sealed partial class OrderService
{
    internal sealed partial record FiscalSaleTarget;

    /// <summary>
    /// Loyalty amounts are split into the part already refunded and the part still pending.
    /// </summary>
    internal sealed record CancellationOutcome(
        FiscalCancellation Record,
        bool HasCardRefund,
        decimal LoyaltyRefunded,
        decimal LoyaltyRefundPending);

    /// <summary>
    /// Remaining amounts are kept separately for each tender: cash, card and meal card.
    /// </summary>
    private sealed record ReturnContext(
        ReturnableSale Target,
        IReadOnlyList<FiscalReturn> Previous,
        IReadOnlyList<ReturnableLineDto> Lines,
        decimal RemainingCash,
        decimal RemainingCard,
        decimal RemainingMealCard);

    /// <summary>
    /// Positional record, so equality compares all six values.
    /// </summary>
    private sealed record DepositLink(
        bool Linked,
        decimal AppliedNow,
        decimal DepositAmount,
        decimal AppliedAmount,
        decimal Remaining,
        Guid ReservationId);
}
