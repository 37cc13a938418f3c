using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Galvotec.Pos.Desktop.Infrastructure;

namespace Galvotec.Pos.Desktop.Themes;

/// <summary>Resolves the screen density from the single MachineSettingKeys.Desktop.ScreenDensity key: the CLI flag wins,
/// then the saved settings file, then the touch default.</summary>
public static partial class DensityChoice
{
    private static readonly ScreenDensity _current;
    private static readonly Uri _uri;

    public static ScreenDensity Current => _current;
    public static Uri DictionaryUri => _uri;

    static DensityChoice()
    {
        string? settingsJson = null;
        string[] argumentsRaw;
        try
        {
            // An unreadable or missing settings file counts as no settings. The CLI flag and the
            // touch default still apply.
            settingsJson = File.Exists(AppPaths.Settings) ? File.ReadAllText(AppPaths.Settings) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        try
        {
            // Element 0 is the program name. It won't match the density prefix unless it begins
            // with it.
            argumentsRaw = Environment.GetCommandLineArgs();
        }
        catch (NotSupportedException)
        {
            argumentsRaw = Array.Empty<string>();
        }

        _current = Resolve(argumentsRaw, settingsJson);
        _uri = UriOf(_current);
    }

    public static Uri UriOf(ScreenDensity density) =>
        new($"/Themes/Density.{(density == ScreenDensity.Normal ? ScreenDensity.Normal.ToString() : ScreenDensity.Touch.ToString())}.xaml",
            UriKind.Relative);

    public static ScreenDensity Resolve(IEnumerable<string> args, string? settingsJson)
    {
        foreach (var raw in args)
        {
            var arg = raw.Trim();
            // The first argument that starts with the prefix and has a known value wins. Unknown
            // values are skipped and later arguments are tried.
            if (!arg.StartsWith(DensityArg, StringComparison.OrdinalIgnoreCase)) continue;
            // Quotes are trimmed only after the prefix, so a value such as "touch" in quotes still
            // matches.
            var value = arg[DensityArg.Length..].Trim('"');
            if (value.Equals(ScreenDensity.Normal.ToString(), StringComparison.OrdinalIgnoreCase))
                return ScreenDensity.Normal;
            if (value.Equals(ScreenDensity.Touch.ToString(), StringComparison.OrdinalIgnoreCase))
                return ScreenDensity.Touch;
        }

        if (string.IsNullOrWhiteSpace(settingsJson)) return ScreenDensity.Touch;
        try
        {
            using var document = JsonDocument.Parse(settingsJson);
            foreach (var property in document.RootElement.EnumerateObject())
                if (property.Name.Equals(MachineSettingKeys.Desktop.ScreenDensity, StringComparison.OrdinalIgnoreCase))
                {
                    // Non-string JSON values use their raw text, so a number or boolean can still
                    // match NormalAlias.
                    var stored = property.Value.ValueKind == JsonValueKind.String
                        ? property.Value.GetString()
                        : property.Value.ToString();
                    // Normal matches case-insensitively but NormalAlias matches exactly. Any other
                    // stored value, including null, gives Touch.
                    return string.Equals(stored, ScreenDensity.Normal.ToString(), StringComparison.OrdinalIgnoreCase)
                           || stored == NormalAlias
                        ? ScreenDensity.Normal
                        : ScreenDensity.Touch;
                }
        }
        catch (JsonException)
        {
        }

        return ScreenDensity.Touch;
    }
}
