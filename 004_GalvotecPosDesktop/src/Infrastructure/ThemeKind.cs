namespace Galvotec.Pos.Desktop.Infrastructure;

/// <summary>Light or dark colours.</summary>
public enum ThemeKind
{
    Light,
    Dark
}
