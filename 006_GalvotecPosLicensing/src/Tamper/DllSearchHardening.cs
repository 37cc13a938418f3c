using System.Runtime.InteropServices;

namespace Galvotec.Pos.Licensing.Tamper;

/// <summary>
/// Restricts the DLL search order to System32-rooted directories so a planted DLL in the app
/// folder (or any earlier-priority location) cannot hijack a load. Idempotent; safe to call
/// once at startup. On non-Windows targets the call returns false without touching the API.
/// </summary>
public static class DllSearchHardening
{
    public const uint LoadLibrarySearchDefaultDirs = 0x00001000;

    public static bool Applied { get; private set; }

    public static bool Apply()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            // The DllImport attribute makes kernel32 itself resolve from System32. The flag
            // applies to later LoadLibrary calls in the whole process, not only to this class.
            Applied = SetDefaultDllDirectories(LoadLibrarySearchDefaultDirs);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            Applied = false;
        }
        return Applied;
    }

    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetDefaultDllDirectories(uint directoryFlags);
}
