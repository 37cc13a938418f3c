namespace Galvotec.Pos.Desktop.Infrastructure;

/// <summary>Day (gündüz) or night (gece) theme.</summary>
public enum AppTheme
{
    Gunduz,
    Gece
}
