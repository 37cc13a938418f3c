namespace Galvotec.Pos.Contracts.QrMenu;

/// <summary>Defaults a QR menu payload falls back to when it leaves a field out.</summary>
public static class QrMenuConstants
{
    public const string DefaultTheme = QrMenuThemes.Default;

    public const string DefaultLanguage = "tr";
}
