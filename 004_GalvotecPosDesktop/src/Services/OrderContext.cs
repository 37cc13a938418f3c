/*
 * Carries the setup details for opening the order page, built with init-only properties. It
 * defaults to a take-away order with no table, customer or existing order id.
 */
namespace Galvotec.Pos.Desktop.Services;

using Galvotec.Pos.Contracts;

public sealed record OrderContext
{
    public Guid? OrderId { get; init; }

    public OrderType Type { get; init; } = OrderType.TakeAway;

    public Guid? TableId { get; init; }

    public string? TableName { get; init; }

    public Guid? CustomerId { get; init; }

    public Guid? CustomerAddressId { get; init; }

    public string? CustomerName { get; init; }

    public string? DeliveryAddress { get; init; }

    public string? ChannelName { get; init; }

    public bool QuickSale { get; init; }

    public bool OverrideReservation { get; init; }

    public string? ApprovalPin { get; init; }
}
