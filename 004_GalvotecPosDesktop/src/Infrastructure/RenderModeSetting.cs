namespace Galvotec.Pos.Desktop.Infrastructure;

/// <summary>WPF rendering: detected, hardware or software.</summary>
public enum RenderModeSetting
{
    Auto,
    Hardware,
    Software
}
