namespace Galvotec.Pos.Server.QrMenu;

/// <summary>
/// <see cref="Galvotec.Pos.Contracts.QrMenu.QrImageSanitizer.Check"/> hata kodları; görsel
/// yükleme uçları bunları kullanıcı mesajına çevirir.
/// </summary>
public static class QrImageError
{
    public const string Empty = "qrmenu_image_empty";
    public const string TooLarge = "qrmenu_image_too_large";
    public const string TooManyPixels = "qrmenu_image_dimensions";
    public const string Unreadable = "qrmenu_image_corrupt";
}
