using System.Text.Json;

namespace Galvotec.Pos.Desktop.Infrastructure;

/// <summary>
/// The effective light/dark decision — the single reader of the look×theme matrix.
/// KLASIK and SADE read the Theme setting; YENI reads its own day/night AppTheme setting.
/// </summary>
public static class ThemeChoice
{
    /// <summary>The ONLY sanctioned way to read the light/dark decision. Without an explicit
    /// look the effective look is used.</summary>
    public static ThemeKind Effective(ClientSettings s) => Effective(s, LookChoice.Current);
    /// <summary>
    /// YENI maps Gunduz to Light and every other AppTheme value to Dark; the other looks return
    /// Theme as stored.
    /// </summary>
    public static ThemeKind Effective(ClientSettings s, AppLook look) =>
        !LookChoice.UsesClassicAxis(look)
            ? (s.AppTheme == AppTheme.Gunduz ? ThemeKind.Light : ThemeKind.Dark)
            : s.Theme;

    public static ClientSettings With(ClientSettings s, ThemeKind theme) =>
        With(s, theme, LookChoice.Current);
    /// <summary>
    /// Writes only the axis the look reads, leaving the other setting unchanged.
    /// </summary>
    public static ClientSettings With(ClientSettings s, ThemeKind theme, AppLook look) =>
        !LookChoice.UsesClassicAxis(look)
            ? s with { AppTheme = theme == ThemeKind.Light ? AppTheme.Gunduz : AppTheme.Gece }
            : s with { Theme = theme };
}
