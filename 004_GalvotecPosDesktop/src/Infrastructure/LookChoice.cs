using System.IO;
using System.Text.Json;

namespace Galvotec.Pos.Desktop.Infrastructure;

/// <summary>
/// The presentation look of the desktop: YENI (the release default), SADE (grid-free) or
/// KLASIK (the grid-based layouts).
///
/// Resolution, highest first:
///   1. Command line  `--look=yeni` / `--look=sade` / `--look=klasik`.
///   2. The settings file → `"look"`.
///   3. The compiled default, YENI.
/// </summary>
public static class LookChoice
{
    public const AppLook ReleaseDefault = AppLook.Yeni;

    private static readonly AppLook _current;
    private static readonly Uri _dictionaryUri;

    public static AppLook Current => _current;
    public static bool IsYeni => Current == AppLook.Yeni;
    public static bool IsSade => Current == AppLook.Sade;
    /// <summary>True for every look that uses the classic light/dark axis; Yeni keeps its own
    /// day/night setting instead.</summary>
    public static bool UsesClassicAxis(AppLook look) => look != AppLook.Yeni;
    /// <summary>The application-resource dictionary for the effective look.</summary>
    public static Uri DictionaryUri => _dictionaryUri;

    static LookChoice()
    {
        string? json = null;
        try { json = File.Exists(AppPaths.Settings) ? File.ReadAllText(AppPaths.Settings) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* missing/locked settings — defaults apply */ }
        string[] args;
        try { args = Environment.GetCommandLineArgs(); }
        catch (NotSupportedException) { args = []; } // rare hosts expose no process command line at all
        // Resolved once per process in the static constructor; a look change needs a restart.
        _current = Resolve(args, json);
        _dictionaryUri = UriOf(Current);
    }

    public static Uri UriOf(AppLook look) => new("Themes/" + Canonical(look) + ".xaml", UriKind.Relative);

    /// <summary>The palette overlay that follows the given look + theme.</summary>
    public static Uri PaletteUriOf(AppLook look, ThemeKind theme) => new(look switch
    {
        AppLook.Klasik => theme == ThemeKind.Dark ? "Themes/SaatPalette.xaml" : "Themes/SaatPalette.Light.xaml",
        AppLook.Sade => theme == ThemeKind.Dark ? "Themes/IstanbulPalette.xaml" : "Themes/RetroPalette.xaml",
        _ => theme == ThemeKind.Dark ? "Themes/AyPalette.xaml" : "Themes/AyPalette.Light.xaml",
    }, UriKind.Relative);

    private static string Canonical(AppLook value) => value switch
    {
        AppLook.Klasik => nameof(AppLook.Klasik),
        AppLook.Sade => nameof(AppLook.Sade),
        _ => nameof(AppLook.Yeni)
    };

    public static AppLook Resolve(IEnumerable<string> args, string? settingsJson)
    {
        // The first argument that parses wins; an unknown --look value is ignored and the scan
        // continues.
        foreach (var arg in args)
        {
            var trimmed = arg.Trim();
            if (trimmed.StartsWith("--look=", StringComparison.OrdinalIgnoreCase) &&
                Parse(trimmed["--look=".Length..].Trim('"')) is { } fromArg) return fromArg;
        }
        // Every fallback is YENI, matching ReleaseDefault.
        if (string.IsNullOrWhiteSpace(settingsJson)) return AppLook.Yeni;
        try
        {
            using var doc = JsonDocument.Parse(settingsJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return AppLook.Yeni;
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                // The match is case-insensitive, and only the first "look" property counts even
                // when it fails to parse.
                if (!p.Name.Equals("look", StringComparison.OrdinalIgnoreCase)) continue;
                // String token or bare number (storage may hand numeric identifiers unquoted).
                var raw = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.ToString();
                return Parse(raw) ?? AppLook.Yeni;
            }
        }
        catch (JsonException)
        {
            /* A damaged settings file must never block the app from opening —
               the safe default applies. */
        }
        return AppLook.Yeni;
    }

    /// <summary>Canonical tokens plus one earlier spelling for each look.</summary>
    private static AppLook? Parse(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "klasik" or "classic" => AppLook.Klasik,
        "yeni" or "yenilik" => AppLook.Yeni,
        "sade" or "clean" => AppLook.Sade,
        _ => null,
    };
}
