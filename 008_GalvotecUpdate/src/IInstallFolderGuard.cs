namespace Galvotec.Update;

/// <summary>Kurulum klasörünün izin denetimi ve onarımı.</summary>
public interface IInstallFolderGuard
{
    /// <summary>Klasörü inceler; hiçbir şeyi değiştirmez.</summary>
    InstallFolderReport Inspect(string installRoot);

    /// <summary>Yönetici olmayanların yazabildiği klasörü onarır.</summary>
    void Repair(string installRoot, Action<string> log);
}

/// <summary>
/// What Inspect found. Writable is the only state that Repair is run for; Unsafe (a link, a root
/// that is not an install root) stops the run without touching permissions.
/// </summary>
public enum InstallFolderState
{
    Safe,
    LockedDown,
    Writable,
    NoPermissions,
    Unsafe
}
