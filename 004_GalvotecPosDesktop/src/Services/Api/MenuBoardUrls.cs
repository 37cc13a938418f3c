using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.MenuBoard;

namespace Galvotec.Pos.Desktop.Services.Api;

/// <summary>
/// Dijital menü ekranı player bağlantıları.
/// </summary>
public static class MenuBoardUrls
{
    /// <summary>Player'ın temel adresi.</summary>
    public const string Player = "https://ekran.menuboard.example";

    /// <summary>Canlı önizleme URL'i.</summary>
    public static string Preview(string token, ScreenOrientation orientation, int rotation)
        => $"{Player}#{Uri.EscapeDataString(token)}?orientation={(orientation == ScreenOrientation.Landscape ? "l" : "p")}&rotate={rotation}";
}
