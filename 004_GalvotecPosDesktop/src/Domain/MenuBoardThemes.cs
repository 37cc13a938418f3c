using Galvotec.Pos.Contracts.MenuBoard;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// The board's four colour moods and the colour tokens of each.
///
/// Note: <c>Terakota</c> names the warm theme as a whole, not a single accent
/// colour.
/// </summary>
public static class MenuBoardThemes
{
    /// <summary>
    /// Resolve the tokens for a theme. Unknown/out-of-range values fall back to
    /// <see cref="BoardTheme.Terakota"/>, so the board never ends up without
    /// colours just because a row carries an unexpected value.
    /// </summary>
    public static BoardThemeTokens Of(BoardTheme theme) =>
        All.TryGetValue(theme, out var tokens) ? tokens : All[BoardTheme.Terakota];

    /// <summary>
    /// Unknown values get the Terakota name here, matching the colour fallback in Of.
    /// </summary>
    public static string Name(BoardTheme theme) => theme switch
    {
        BoardTheme.Deniz => "Deniz",
        BoardTheme.Sade => "Sade",
        BoardTheme.Dark => "Gece",
        _ => "Terakota",
    };

    public static string Hint(BoardTheme theme) => theme switch
    {
        BoardTheme.Deniz => "Denize vuran sıcaklık",
        BoardTheme.Sade => "Temiz, yüksek kontrast",
        BoardTheme.Dark => "TV'de göz yormayan akşam",
        _ => "Pişmiş terakota tonları",
    };

    /// <summary>
    /// Each entry holds 21 colours, in the order of the BoardThemeTokens parameters.
    /// </summary>
    public static readonly IReadOnlyDictionary<BoardTheme, BoardThemeTokens> All =
        new Dictionary<BoardTheme, BoardThemeTokens>
        {
            [BoardTheme.Terakota] = new(
                "#1e1712", "#281f17", "#2d241b", "#463727", "#f3e8d8",
                "#f3e8d8", "#9c9187", "#ffd89a", "#8a7b70", "#e07a4a",
                "#8a7060", "#50402f", "#403428", "#ffd89a", "#4a0f08",
                "#f3e8d8", "#8a7b70", "#3b2c20", "#c7bdb0", "#3a2e24",
                "#ffffff"),
            [BoardTheme.Deniz] = new(
                "#1e1712", "#1e1712", "#2d241b", "#3d5b63", "#f3e8d8",
                "#c7bdb0", "#9c9187", "#ffd89a", "#8a7b70", "#4e9bb0",
                "#8a7060", "#50402f", "#1d2c30", "#ffd89a", "#12343c",
                "#9bd2e0", "#8a7b70", "#1d2c30", "#83b8c6", "#1a252b",
                "#ffffff"),
            [BoardTheme.Sade] = new(
                "#f7f2ea", "#f7f2ea", "#fdfaf3", "#e6dbc8", "#1a1410",
                "#3d342b", "#6e6258", "#9a4d20", "#8a8078", "#b5823a",
                "#8a7060", "#d6c7b2", "#ece2d2", "#9a4d20", "#f3dede",
                "#8c1f26", "#8a8078", "#ece2d2", "#55493a", "#f0e7d7",
                "#ffffff"),
            [BoardTheme.Dark] = new(
                "#0e0b09", "#0e0b09", "#1c1714", "#33291f", "#f3ece3",
                "#c7bdb0", "#9c9187", "#e0b070", "#6e6358", "#e07a4a",
                "#8a7060", "#3b3026", "#2b211a", "#c7bdb0", "#3a1210",
                "#ffb3a8", "#6e6358", "#241b15", "#b8aca0", "#1f1812",
                "#ffffff"),
        };

    /// <summary>
    /// WCAG relative luminance of a <c>#RRGGBB</c> colour.
    /// </summary>
    public static double Luminance(string hex)
    {
        // Skips the leading '#' and reads the rest as hex. A string without exactly that prefix,
        // or with non-hex digits, throws here.
        var n = int.Parse(hex.AsSpan(1), System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture);
        static double Lin(int c)
        {
            var v = c / 255.0;
            // Undoes the sRGB gamma curve. Values up to the 0.04045 knee are linear, and those
            // above follow the 2.4 power curve.
            return v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        }
        // Extracts the red, green and blue bytes from 0xRRGGBB and weights them. Shift binds
        // tighter than &, so n >> 16 & 0xFF is (n >> 16) & 0xFF. The result is between 0 for black
        // and 1 for white.
        return 0.2126 * Lin(n >> 16 & 0xFF) + 0.7152 * Lin(n >> 8 & 0xFF) + 0.0722 * Lin(n & 0xFF);
    }

    /// <summary>WCAG contrast ratio (1..21) of two <c>#RRGGBB</c> colours.</summary>
    public static double Contrast(string a, string b)
    {
        var la = Luminance(a);
        var lb = Luminance(b);
        // Orders the two values so the result never drops below 1, whatever order the colours are
        // passed in.
        var (hi, lo) = la > lb ? (la, lb) : (lb, la);
        // The 0.05 offsets keep the ratio finite for black. For example, white on black gives (1 +
        // 0.05) / (0 + 0.05) = 21.
        return (hi + 0.05) / (lo + 0.05);
    }
}
