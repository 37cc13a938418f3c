namespace Galvotec.Pos.Core.Delivery;

// Kanal enum'ları teslimat kütüphanesinin (Galvotec.Pos.Delivery.Model) sayılarını taşır;
// sayılar saklanan değerlerdir.

/// <summary>Starts at 1, so an unset channel matches none.</summary>
public enum DeliveryChannel
{
    Yemeksepeti = 1,
    Getir = 2,
    Trendyol = 3,
    Migros = 4
}

/// <summary>
/// Kanal siparişinin yaşam döngüsü. Delivered, Cancelled and UnDelivered are terminal
/// (<see cref="ChannelOrder.IsTerminal"/>).
/// </summary>
public enum ChannelOrderStatus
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

/// <summary>Siparişin teslimat biçimi.</summary>
public enum ChannelFulfillment
{
    RestaurantCourier = 1,
    ChannelCourier = 2,
    CustomerPickup = 3
}

/// <summary>Kanal siparişinin ödeme niteliği.</summary>
public enum ChannelPaymentKind
{
    OnlinePaid = 1,
    CashOnDelivery = 2,
    CardOnDelivery = 3,
    MealVoucherOnDelivery = 4
}

/// <summary>Gelen aramanın durumu; Ringing is 0, the default value.</summary>
public enum IncomingCallState
{
    Ringing = 0,
    Answered = 1,
    Missed = 2,
    CalledBack = 3
}
