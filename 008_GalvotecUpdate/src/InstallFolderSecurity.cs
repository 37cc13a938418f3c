/*
 * Decides whether a directory may serve as an install root, and describes the result. Check runs
 * ordered tests: the path must resolve, must not be a network location, a drive root, a Windows
 * system folder or a user profile, and must not be a reparse point itself. It must also contain an
 * updater folder under Tools and a server or desktop program. The first failing test returns a
 * code and a message, and null means the root is accepted. FromSetupToolsDirectory and
 * FromUpdaterDirectory derive the root from a tool's own folder, and Explain turns the
 * root-specific codes into user-facing text.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace Galvotec.Update;

public sealed record InstallFolderReport(
    InstallFolderState State,
    IReadOnlyList<string> Findings,
    string? Code = null)
{
    /// <summary>
    /// Shared instance with no findings, so callers can return a passing report without allocating
    /// one.
    /// </summary>
    public static InstallFolderReport Safe { get; } = new(InstallFolderState.Safe, Array.Empty<string>());
    /// <summary>
    /// LockedDown also counts as holding, so only the other states make Holds false.
    /// </summary>
    public bool Holds => State is InstallFolderState.Safe or InstallFolderState.LockedDown;
    public string Summary => string.Join("; ", Findings);
}

public static class InstallRootCheck
{
    /// <summary>Kurulum kökünün kendisi bir yönlendirme noktası (junction/sembolik bağ).</summary>
    public const string RootLinkCode = "install_root_link";

    /// <summary>Kurulum kökü bir sürücünün kökü.</summary>
    public const string RootDriveCode = "install_root_drive";

    /// <summary>Kurulum kökü bir ağ paylaşımında ya da eşlenmiş sürücüde.</summary>
    public const string RootNetworkCode = "install_root_network";

    /// <summary>
    /// Tools\SetupTools klasöründen kurulum kökünü bulur; klasör bu biçimde
    /// değilse null döner.
    /// </summary>
    public static string? FromSetupToolsDirectory(string baseDirectory) => FromToolDirectory(baseDirectory, "SetupTools");

    /// <summary>Tools\Updater klasöründen kurulum kökünü bulur; yol çözülemezse null döner.</summary>
    public static string? FromUpdaterDirectory(string baseDirectory) => FromToolDirectory(baseDirectory, "Updater");

    private static string? FromToolDirectory(string baseDirectory, string toolFolder)
    {
        try
        {
            var dir = new DirectoryInfo(Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDirectory)));
            // The root is taken only when the folder is exactly Tools\<toolFolder>, compared
            // case-insensitively. For example, "C:\App\Tools\Updater\" is trimmed to
            // "C:\App\Tools\Updater", and its grandparent gives "C:\App".
            var root = dir.Name.Equals(toolFolder, StringComparison.OrdinalIgnoreCase) && dir.Parent?.Name.Equals("Tools", StringComparison.OrdinalIgnoreCase) == true
                ? dir.Parent.Parent
                : null;
            return root?.FullName;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException)
        {
            // Malformed or too-long paths yield null, the same result as a folder that does not
            // match the expected layout.
            return null;
        }
    }

    /// <summary>
    /// Keeps only the message and drops the code; null still means the root passed.
    /// </summary>
    public static string? Problem(string root) => Check(root)?.Problem;

    public static (string Code, string Problem)? Check(string root)
    {
        string full;
        // Trimming the separator lets later comparisons treat "X\" and "X" as the same path.
        try { full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { return ("security_acl", $"kurulum kökü geçersiz ({root})"); }

        if (IsNetwork(full))
            return (RootNetworkCode, $"{full} bir ağ klasörü; kurulum kökü olarak korunamaz");

        var drive = Path.GetPathRoot(full);
        // For "D:\", GetPathRoot returns "D:\", which equals the full path, so the drive code is
        // returned. A path with no root at all is rejected the same way.
        if (string.IsNullOrEmpty(drive) || Same(Path.TrimEndingDirectorySeparator(drive), full))
            return (RootDriveCode, $"{full} bir sürücü kökü; kurulum kökü değil");

        // Windows klasörü, sistem klasörleri ve kullanıcı profilleri kurulum
        // kökü olamaz.
        if (OperatingSystem.IsWindows() && SystemFolderProblem(full) is { } systemProblem)
            return ("security_acl", systemProblem);

        try
        {
            var dir = new DirectoryInfo(full);
            // Only the root itself is tested for a reparse point. Links deeper in the tree are not
            // examined here.
            if (dir.Exists && (dir.Attributes & FileAttributes.ReparsePoint) != 0)
                return (RootLinkCode, $"{full}: kurulum kökünün kendisi yönlendirme noktası (junction/sembolik bağ)");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return ("security_acl", $"{full}: öznitelikleri okunamadı ({ex.Message})"); }

        var tools = Path.Combine(full, "Tools");
        // Any of the three updater folder names is enough, so a root stays recognisable while the
        // updater folder is being swapped.
        var hasUpdater = new[] { "Updater", "Updater.new", "Updater.old" }
            .Any(d => Directory.Exists(Path.Combine(tools, d)));
        if (!hasUpdater)
            return ("security_acl", $"{full} içinde Tools\\Updater yok; kurulum kökü değil");

        // A component counts as present if either its executable or its version file exists in the
        // component folder.
        var hasComponent = new[] { "server", "desktop" }.Any(c =>
        {
            var inst = Path.Combine(full, UpdatePaths.ComponentFolder(c));
            return File.Exists(Path.Combine(inst, UpdatePaths.ComponentExe(c)))
                || File.Exists(Path.Combine(inst, "galvotec-version.txt"));
        });
        // Uses the generic "security_acl" code, which Explain does not map, so Explain returns
        // null for this case as for the other generic failures.
        if (!hasComponent)
            return ("security_acl", $"{full} içinde Server ya da Desktop programı yok; kurulum kökü değil");

        return null;
    }

    /// <summary>Denetim kodunu kullanıcıya gösterilecek açıklamaya çevirir; bilinmeyen kodda null döner.</summary>
    public static string? Explain(string code) => code switch
    {
        RootLinkCode => "Güncellemeler durduruldu: Lokmo'nun kurulu olduğu klasör başka bir yere yönlendirilmiş, bu yüzden güvenle güncellenemiyor. Çözüm: Lokmo'yu Program Files altına yeniden kurun.",
        RootDriveCode => "Güncellemeler durduruldu: Lokmo doğrudan bir sürücünün köküne (ör. D:\\) kurulmuş, bu yüzden güvenle güncellenemiyor. Çözüm: Lokmo'yu Program Files altına yeniden kurun.",
        RootNetworkCode => "Güncellemeler durduruldu: Lokmo bir ağ klasörüne kurulmuş, bu yüzden güvenle güncellenemiyor. Çözüm: Lokmo'yu bu bilgisayarda Program Files altına yeniden kurun.",
        "updater_broken" => "Güncelleyici dosyaları eksik ya da değişmiş. Lokmo kurulumunu 'Onar' ile çalıştırın.",
        _ => null
    };

    /// <summary>
    /// "\\sunucu\paylaşım" yolları ve eşlenmiş ağ sürücüleri ağ klasörü sayılır;
    /// \\?\ ve \\.\ biçimleri sayılmaz.
    /// </summary>
    private static bool IsNetwork(string full)
    {
        // A leading "\\" marks a UNC share, but the "\\?\" and "\\.\" device prefixes are excluded
        // from that rule.
        if (full.StartsWith(@"\\", StringComparison.Ordinal)
            && !full.StartsWith(@"\\?\", StringComparison.Ordinal)
            && !full.StartsWith(@"\\.\", StringComparison.Ordinal))
            return true;

        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            var drive = Path.GetPathRoot(full);
            // Catches mapped drive letters whose path looks local, such as "Z:\App" on a network
            // drive.
            return drive is { Length: > 0 } && new DriveInfo(drive).DriveType == DriveType.Network;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        { return false; }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string? SystemFolderProblem(string full)
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // The Windows folder is rejected together with everything beneath it, for example
        // "C:\Windows\App".
        if (windows.Length > 0 && SameOrUnder(full, windows))
            return $"{full} Windows klasörü; kurulum kökü değil";

        foreach (var special in new[]
                 {
                     Environment.SpecialFolder.ProgramFiles,
                     Environment.SpecialFolder.ProgramFilesX86,
                     Environment.SpecialFolder.CommonProgramFiles,
                     Environment.SpecialFolder.CommonProgramFilesX86,
                     Environment.SpecialFolder.CommonApplicationData
                 })
        {
            var got = Environment.GetFolderPath(special);
            // These special folders are rejected only when they are the root itself, so
            // "C:\Program Files\App" passes this check.
            if (got.Length > 0 && Same(full, got))
                return $"{full} bir sistem klasörünün kendisi; kurulum kökü değil";
        }

        var users = UsersDirectory();
        if (users is not null)
        {
            if (Same(full, users))
                return $"{full} kullanıcılar klasörü; kurulum kökü değil";
            var parent = Path.GetDirectoryName(full);
            // Any direct child of the users folder is treated as a profile, such as
            // "C:\Users\someone", even if the registry has no entry for it.
            if (parent is not null && Same(parent, users))
                return $"{full} bir kullanıcı profili; kurulum kökü değil";
        }

        // Catches profiles stored outside the users folder, which the parent test above would
        // miss.
        foreach (var profile in ProfilePaths())
            if (Same(full, profile))
                return $"{full} bir kullanıcı profili; kurulum kökü değil";

        return null;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string? UsersDirectory()
    {
        try
        {
            using var profiles = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
            // The registry value may contain environment variables such as %SystemDrive%, so it is
            // expanded before any comparison.
            if (profiles?.GetValue("ProfilesDirectory") is string { Length: > 0 } dir)
                return Path.TrimEndingDirectorySeparator(Environment.ExpandEnvironmentVariables(dir));
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }

        // ProfilesDirectory okunamazsa sistem sürücüsündeki Users klasörü varsayılır.
        var drive = Path.GetPathRoot(Environment.SystemDirectory);
        return string.IsNullOrEmpty(drive) ? null : Path.Combine(drive, "Users");
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static IEnumerable<string> ProfilePaths()
    {
        var paths = new List<string>();
        try
        {
            using var profiles = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
            // Each subkey is one profile. A registry failure partway through keeps the paths
            // already collected.
            foreach (var sid in profiles?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                using var profile = profiles!.OpenSubKey(sid);
                if (profile?.GetValue("ProfileImagePath") is string { Length: > 0 } path)
                    paths.Add(Path.TrimEndingDirectorySeparator(Environment.ExpandEnvironmentVariables(path)));
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }

        // Çalışan hesabın kendi profili de eklenir.
        var current = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Added even if the registry read failed, so the running account's profile is still
        // covered.
        if (current.Length > 0) paths.Add(current);
        return paths;
    }

    /// <summary>
    /// Comparison is case-insensitive and ignores a trailing separator, matching Windows path
    /// rules. No normalization of "..", short names or links happens here.
    /// </summary>
    private static bool Same(string a, string b) =>
        string.Equals(Path.TrimEndingDirectorySeparator(a), Path.TrimEndingDirectorySeparator(b), StringComparison.OrdinalIgnoreCase);

    private static bool SameOrUnder(string path, string dir)
    {
        var d = Path.TrimEndingDirectorySeparator(dir);
        // The separator is appended so that "C:\WindowsApps" is not counted as lying under
        // "C:\Windows".
        return Same(path, d) || path.StartsWith(d + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
