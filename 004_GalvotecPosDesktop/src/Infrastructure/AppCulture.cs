namespace Galvotec.Pos.Desktop.Infrastructure;

/// <summary>The culture the till formats numbers, dates and texts in.</summary>
public static class AppCulture
{
    public const string Tr = "tr-TR";
}
