namespace Galvotec.Pos.Delivery.Model;

/// <summary>Teslimat siparişlerinin geldiği dış kanal.</summary>
public enum DeliveryChannelKind
{
    /// <summary>
    /// Starts at 1, so an unset kind matches no channel.
    /// </summary>
    Yemeksepeti = 1,
    GetirYemek = 2,
    TrendyolYemek = 3,
    MigrosYemek = 4,
    /// <summary>Bulut relay'in simülasyon kanalı; gerçek bir platform değildir.</summary>
    VirtualSimulation = 99
}
