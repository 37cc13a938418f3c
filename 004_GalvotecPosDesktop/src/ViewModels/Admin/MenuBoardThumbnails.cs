using Galvotec.Pos.Contracts.MenuBoard;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Medya satırı küçük görseli.</summary>
public static class MenuBoardThumbnails
{
    /// <summary>Medya satırının gösterdiği dosya: görselde kendisi, videoda afiş.</summary>
    public static string? FileOf(MenuBoardMediaDto m) => m.Kind == MediaKind.Image
        ? Last(m.Url)
        : Last(m.PosterUrl);

    /// <summary>
    /// Keeps only the part after the last slash, e.g. "a/b/c.jpg" gives "c.jpg"; with no slash the
    /// whole string is returned, and null or empty gives null.
    /// </summary>
    private static string? Last(string? url) =>
        string.IsNullOrEmpty(url) ? null : url[(url.LastIndexOf('/') + 1)..];
}
