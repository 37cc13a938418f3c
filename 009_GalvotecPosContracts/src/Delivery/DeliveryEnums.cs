namespace Galvotec.Pos.Contracts.Delivery;

// These enums carry the numbers of the delivery library (Galvotec.Pos.Delivery.Model) and of the
// core channel order; the server casts between them, so the values must stay aligned.

/// <summary>Starts at 1, so an unset channel matches none.</summary>
public enum DeliveryChannel
{
    Yemeksepeti = 1,
    Getir = 2,
    Trendyol = 3,
    Migros = 4
}

/// <summary>Received is 0, so an unset status reads as Received.</summary>
public enum DeliveryOrderStatus
{
    Received = 0,
    Accepted = 1,
    Preparing = 2,
    Ready = 3,
    OnTheWay = 4,
    HandedToCourier = 5,
    Delivered = 6,
    Rejected = 7,
    Cancelled = 8,
    UnDelivered = 9
}

/// <summary>Who takes the order to the customer: our courier, the channel's, or nobody.</summary>
public enum DeliveryFulfillment
{
    Courier = 1,
    Delivery = 2,
    Pickup = 3
}

public enum DeliveryPaymentKind
{
    Online = 1,
    CashOnDelivery = 2,
    CardOnDelivery = 3,
    MealVoucherOnDelivery = 4
}

/// <summary>Other is 99, which leaves room to add codes below it.</summary>
public enum DeliveryRejectReason
{
    TooBusy = 1,
    ItemUnavailable = 2,
    Closed = 3,
    OutsideDeliveryArea = 4,
    NoCourier = 5,
    TechnicalProblem = 6,
    MenuMismatch = 7,
    FraudSuspected = 8,
    CustomerRequest = 9,
    Other = 99
}

public enum CourierVehicleType
{
    Motorcycle = 1,
    Bicycle = 2,
    Car = 3,
    OnFoot = 4
}

/// <summary>What a channel menu row is mapped to: a product or a modifier option.</summary>
public enum ChannelMappingKind
{
    Product = 1,
    Option = 2
}
