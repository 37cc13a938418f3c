namespace Galvotec.Pos.Desktop.Infrastructure;

/// <summary>Names of the till's files and folders under <see cref="AppPaths.Root"/>.</summary>
public static class AppDataRoot
{
    public const string SettingsFileName = "settings.json";
    public const string DeviceCredentialsFileName = "device.dat";
    public const string CacheDirectoryName = "cache";
    public const string MenuCacheFileName = "menu.json";
    public const string LogsDirectoryName = "logs";
}
