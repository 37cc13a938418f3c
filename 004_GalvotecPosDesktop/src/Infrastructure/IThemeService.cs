/*
 * Contract for reading the active theme, switching it, and observing changes.
 */
namespace Galvotec.Pos.Desktop.Infrastructure;

public interface IThemeService
{
    ThemeKind Current { get; }

    event EventHandler? Changed;

    void Apply(ThemeKind theme);
}
