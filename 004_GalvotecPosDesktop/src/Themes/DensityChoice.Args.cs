namespace Galvotec.Pos.Desktop.Themes;

public static partial class DensityChoice
{
    /// <summary>Command line switch: <c>--density=normal</c> or <c>--density=touch</c>.</summary>
    private const string DensityArg = "--density=";

    /// <summary>ScreenDensity.Normal as a number, as an older settings file may hold it.</summary>
    private const string NormalAlias = "1";
}
