/*
 * Derives every location the updater uses from two roots: InstallRoot for component binaries and
 * ProgramDataRoot for update state, data, secrets and logs. The derived paths are computed on each
 * access, so overriding a root through init moves every dependent path with it. Component names
 * server, desktop and setup-tools map to a folder and an executable, and any other name throws
 * ArgumentException from those helpers. Staging, .new and .prev directories sit under or beside
 * these roots, and InstalledVersion reports what is currently deployed.
 */
namespace Galvotec.Update;

/// <summary>
/// Güncelleme düzeni birer sabit değil, sözleşmedir: kurulum kökü, bunun altındaki alt dizinler ve ProgramData durumu burada tanımlanır.
///
/// Varsayılan kurulum kökü Program Files\Lokmo'dur.
/// </summary>
public sealed class UpdatePaths
{
    public const string VersionMarkerFile = "galvotec-version.txt";

    /// <summary>
    /// Varsayılan kurulum kökü: <c>Program Files\Lokmo</c>. Eski
    /// <c>GALVOTEC Adisyon</c> kökü, Lokmo'ya taşınmamış eski kurulumlarda okuma geçişi için
    /// kullanılır.
    /// </summary>
    public static string DefaultInstallRoot()
    {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var current = Path.Combine(programFiles, "Lokmo");
        var legacy = Path.Combine(programFiles, "GALVOTEC Adisyon");

        // The legacy root wins only when Lokmo is absent and GALVOTEC Adisyon exists; if both or
        // neither exist, Lokmo is returned.
        return !Directory.Exists(current) && Directory.Exists(legacy) ? legacy : current;
    }

    /// <summary>
    /// The initializer runs during construction, so the directory check happens once per instance,
    /// even when an init value later replaces it.
    /// </summary>
    public string InstallRoot { get; init; } = DefaultInstallRoot();

    public string ProgramDataRoot { get; init; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "GALVOTEC");

    public string StateRoot => Path.Combine(ProgramDataRoot, "updates");

    public string DataDirectory => Path.Combine(ProgramDataRoot, "data");
    public string SecretsDirectory => Path.Combine(ProgramDataRoot, "secrets");
    public string LogsDirectory => Path.Combine(ProgramDataRoot, "logs");
    public string ClientDefaultsFile => Path.Combine(ProgramDataRoot, "client", "desktop-defaults.json");

    public string StagedRoot => Path.Combine(StateRoot, "staged");
    public string RequestFile => Path.Combine(StateRoot, "apply-request.json");
    public string ResultsDirectory => Path.Combine(StateRoot, "results");
    public string SystemStateDirectory => Path.Combine(StateRoot, "system");
    public string InstalledFile => Path.Combine(SystemStateDirectory, "installed.json");

    /// <summary>
    /// The component name is inserted unchecked, unlike ComponentFolder, so a journal path is built
    /// for any string.
    /// </summary>
    public string JournalFile(string component) => Path.Combine(SystemStateDirectory, $"journal-{component}.json");

    public string SavedManifestFile(string component) => Path.Combine(SystemStateDirectory, $"manifest-{component}.json");

    /// <summary>
    /// Backups live under the data directory, not under the updates state root.
    /// </summary>
    public string BackupsDirectory => Path.Combine(DataDirectory, "backups");

    /// <summary>
    /// Bileşenin kurulum köküne göre dizin adı. Setup Tools <c>Tools\SetupTools</c> altındadır.
    /// </summary>
    public static string ComponentFolder(string component) => component switch
    {
        "server" => "Server",
        "desktop" => "Desktop",
        "setup-tools" => Path.Combine("Tools", "SetupTools"),
        _ => throw new ArgumentException($"Bilinmeyen bileşen: {component}")
    };

    /// <summary>Bileşenin başlatıldığında koştuğu süreç dosyası.</summary>
    public static string ComponentExe(string component) => component switch
    {
        "server" => "Galvotec.Pos.Server.exe",
        "desktop" => "Galvotec.Pos.Desktop.exe",
        "setup-tools" => "Galvotec.Setup.Tools.exe",
        _ => throw new ArgumentException($"Bilinmeyen bileşen: {component}")
    };

    public string ComponentDirectory(string component) => Path.Combine(InstallRoot, ComponentFolder(component));

    /// <summary>
    /// A plain suffix on the component directory: server gives InstallRoot\Server.new and
    /// setup-tools gives InstallRoot\Tools\SetupTools.new.
    /// </summary>
    public string NewDirectory(string component) => ComponentDirectory(component) + ".new";

    public string PreviousDirectory(string component) => ComponentDirectory(component) + ".prev";

    /// <summary>
    /// The folder name is the normalized version, not the raw string passed in.
    /// </summary>
    public string StagedDirectory(string component, string version) =>
        Path.Combine(StagedRoot, component, UpdateVersion.Normalize(version));

    /// <summary>
    /// Bileşenin kurulu sürümü: süreç dosyası yoksa kurulu sayılmaz. Önce sürüm işaretçisine,
    /// işaretçi yoksa ya da geçersizse dosya sürüm bilgisine bakılır.
    /// </summary>
    public string? InstalledVersion(string component)
    {
        var exe = Path.Combine(ComponentDirectory(component), ComponentExe(component));
        // A missing executable means not installed, even if a marker file remains.
        if (!File.Exists(exe))
        {
            return null;
        }

        var marker = Path.Combine(ComponentDirectory(component), VersionMarkerFile);
        if (File.Exists(marker))
        {
            var text = File.ReadAllText(marker).Trim();
            // An invalid marker is not an error; control falls through to the executable's file
            // version.
            if (UpdateVersion.IsValid(text))
            {
                return UpdateVersion.Normalize(text);
            }
        }

        var fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(exe).FileVersion;
        // A null, empty or invalid FileVersion yields null.
        return fileVersion is { Length: > 0 } && UpdateVersion.IsValid(fileVersion)
            ? UpdateVersion.Normalize(fileVersion)
            : null;
    }
}
