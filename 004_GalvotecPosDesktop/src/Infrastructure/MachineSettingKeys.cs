namespace Galvotec.Pos.Desktop.Infrastructure;

/// <summary>Property names in settings.json that are read before the settings store loads.</summary>
public static class MachineSettingKeys
{
    public static class Desktop
    {
        public const string ScreenDensity = "screenDensity";
    }
}
