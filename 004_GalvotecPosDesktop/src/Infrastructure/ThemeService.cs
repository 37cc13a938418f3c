/*
 * Switches the app's colour palette by replacing the first merged resource dictionary with the
 * palette for the current look and theme. It also raises Changed when the theme kind changes.
 */
using System.Windows;

namespace Galvotec.Pos.Desktop.Infrastructure;

public sealed class ThemeService : IThemeService
{
    readonly AppLook look;
    Uri? currentPalette;

    public ThemeService() : this(LookChoice.Current) { }

    internal ThemeService(AppLook look)
    {
        this.look = look;
        // The starting theme is assumed from the look alone, before any palette is loaded.
        Current = LookChoice.UsesClassicAxis(look) ? ThemeKind.Light : ThemeKind.Dark;
    }

    public ThemeKind Current { get; private set; }

    public event EventHandler? Changed;

    public void Apply(ThemeKind theme)
    {
        var application = Application.Current;
        // Without a running application nothing changes, and Current keeps its old value.
        if (application is null) return;

        var paletteUri = LookChoice.PaletteUriOf(look, theme);
        var merged = application.Resources.MergedDictionaries;
        var previous = Current;

        // Same palette already loaded: only the theme kind is updated, with no reload.
        if (currentPalette == paletteUri && merged.Count > 0)
        {
            Current = theme;
            if (previous != theme) Changed?.Invoke(this, EventArgs.Empty);
            return;
        }

        var dictionary = new ResourceDictionary { Source = paletteUri };
        // Slot 0 is treated as the palette slot, and whatever occupies it is replaced.
        if (merged.Count > 0)
            merged[0] = dictionary;
        else
            merged.Insert(0, dictionary);

        currentPalette = paletteUri;
        Current = theme;
        if (previous != theme) Changed?.Invoke(this, EventArgs.Empty);
    }
}
