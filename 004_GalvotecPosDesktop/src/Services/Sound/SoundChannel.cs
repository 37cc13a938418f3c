namespace Galvotec.Pos.Desktop.Services.Sound;

/// <summary>Order sound channels, in the order settings shows them.</summary>
public enum SoundChannel
{
    Yemeksepeti,
    Trendyol,
    Getir,
    Migros,
    Telefon,
    Genel
}
