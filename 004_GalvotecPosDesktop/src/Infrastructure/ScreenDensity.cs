namespace Galvotec.Pos.Desktop.Infrastructure;

/// <summary>Control sizes: detected, normal (mouse) or touch.</summary>
public enum ScreenDensity
{
    Auto,
    Normal,
    Touch
}
