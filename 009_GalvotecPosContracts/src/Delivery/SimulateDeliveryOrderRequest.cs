/*
 * Holds the settings for simulating a delivery order: the channel defaults to Yemeksepeti,
 * fulfillment and payment may be null, and an optional seed must lie between 1 and 1,000,000.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Delivery;

public sealed record SimulateDeliveryOrderRequest
{
    [EnumDataType(typeof(DeliveryChannel))]
    public DeliveryChannel Channel { get; init; } = DeliveryChannel.Yemeksepeti;

    [EnumDataType(typeof(DeliveryFulfillment))]
    public DeliveryFulfillment? Fulfillment { get; init; }

    [EnumDataType(typeof(DeliveryPaymentKind))]
    public DeliveryPaymentKind? Payment { get; init; }

    [Range(1, 1000000)]
    public int? Seed { get; init; }
}
