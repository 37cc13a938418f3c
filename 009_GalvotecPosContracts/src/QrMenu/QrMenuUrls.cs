namespace Galvotec.Pos.Contracts.QrMenu;

/// <summary>
/// Public menü URL'leri tek adrese bağlı.
/// POZ (PDF) ve cloud aynı yerden üretmeli ki masadaki
/// müşteri her yerden aynı sayfaya gelsin.
/// </summary>
public static class QrMenuUrls
{
    public const string DefaultPublicBase = "https://menu.qrmenu.example";

    /// <summary>
    /// A trailing slash on the base is removed, so "base/" and "base" give the same link.
    /// </summary>
    public static string Menu(string publicBase, string slug)
        => publicBase.TrimEnd('/') + "/" + slug;

    public static string Table(string publicBase, string slug, string tableToken)
        => Menu(publicBase, slug) + "?masa=" + Uri.EscapeDataString(tableToken);
}
