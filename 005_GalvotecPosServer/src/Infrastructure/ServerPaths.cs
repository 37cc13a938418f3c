namespace Galvotec.Pos.Server.Infrastructure;

/// <summary>
/// Where the server keeps its data. <see cref="DefaultDataDirectory"/> is the settled directory; the legacy directory
/// is only used when the settled one does not exist yet and the legacy one is not empty.
///
/// Config wins over the defaults, and the server and the maintenance tools follow the same answer.
/// </summary>
public static class ServerPaths
{
    /// <summary>
    /// Both defaults sit under CommonApplicationData, which makes them per machine and shared by
    /// the service and the tools.
    /// </summary>
    public static string DefaultDataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Galvotec", Galvotec.Pos.Data.DefaultEnvironment.DatabaseFile);

    public static string LegacyDataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Galvotec", "Galvotec.KDS_Master");

    /// <summary>
    /// eng: When the settled directory does not exist, an EMPTY legacy directory must not win.
    /// tr: Yerleşik dizin yokken BOŞ bir eski dizin kazanmamalıdır.
    /// </summary>
    public static string ResolveDefault() => ResolveDefault(DefaultDataDirectory, LegacyDataDirectory);

    /// <summary>
    /// The settled directory is returned even when it does not exist, so a fresh install creates it
    /// instead of the legacy one.
    /// </summary>
    internal static string ResolveDefault(string settled, string legacy)
    {
        if (Directory.Exists(settled)) return settled;
        // An existing but empty legacy directory is skipped, so only a legacy directory holding
        // data is kept in use.
        if (Directory.Exists(legacy) && Directory.EnumerateFileSystemEntries(legacy).Any()) return legacy;
        return settled;
    }

    /// <summary>
    /// eng: Server process. The configured directory wins; otherwise interactive runs use a directory under the
    /// content root, and services use <see cref="ResolveDefault()"/> under CommonApplicationData.
    /// tr: Sunucu süreci. Yapılandırılmış dizin kazanır; aksi halde etkileşimli çalışmalar içerik kökü altındaki bir
    /// dizini, hizmetler ise CommonApplicationData altındaki <see cref="ResolveDefault()"/> sonucunu kullanır.
    /// </summary>
    public static string ForServer(string? configured, bool isService, string contentRoot)
        => string.IsNullOrWhiteSpace(configured) ? isService ? ResolveDefault() : Path.Combine(contentRoot, Galvotec.Pos.Data.DefaultEnvironment.DatabaseFile) : configured;

    /// <summary>
    /// eng: Maintenance tools (restore / migrate / self-test). An explicit --data-dir or the config key wins; only
    /// without either is ResolveDefault() consulted.
    /// tr: Bakım araçları (restore / migrate / self-test). Açık --data-dir veya yapılandırma anahtarı kazanır; yalnızca her ikisi de yoksa
    /// ResolveDefault() danışılır.
    /// </summary>
    public static string ForCli(string? dataDirArgument, string? configured)
        => string.IsNullOrWhiteSpace(dataDirArgument)
            ? string.IsNullOrWhiteSpace(configured) ? ResolveDefault() : configured
            : dataDirArgument;
}
