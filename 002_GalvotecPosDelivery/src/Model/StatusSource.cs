namespace Galvotec.Pos.Delivery.Model;

public enum StatusSource
{
    /// <summary>POS kullanıcısı.</summary>
    Pos = 1,
    /// <summary>Teslimat kanalından geliş.</summary>
    Channel = 2,
    /// <summary>Sistem iç akışı.</summary>
    System = 3
}
