/*
 * Carries an optional preparation time for accepting a delivery order.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Delivery;

public sealed record AcceptDeliveryOrderRequest
{
    [Range(1, 240)]
    public int? PreparationMinutes { get; init; }
}
