namespace Galvotec.Pos.Delivery.Model;

/// <summary>Siparişin teslimat biçimi.</summary>
public enum FulfillmentType
{
    /// <summary>Restoranın kendi kuryesi teslim eder.</summary>
    RestaurantCourier = 1,
    /// <summary>Kanalın/entegratörün kuryesi teslim eder.</summary>
    ChannelCourier = 2,
    /// <summary>Müşteri gelip alır.</summary>
    CustomerPickup = 3
}
