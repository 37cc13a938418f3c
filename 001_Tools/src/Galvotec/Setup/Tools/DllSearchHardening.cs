using System.Runtime.InteropServices;

namespace Galvotec.Setup.Tools;

/// <summary>
/// Windows: confine native-library probing of this process's P/Invokes to the application
/// directory, System32 and the explicitly added safe directories, so the process never
/// loads a planted DLL from its current working directory.
/// SetSearchPathMode is deliberately NOT also called; the directory search suffices.
/// </summary>
internal static class DllSearchHardening
{
    /// <summary>
    /// LOAD_LIBRARY_SEARCH_DEFAULT_DIRS, which removes the current directory and PATH from the
    /// search for later loads.
    /// </summary>
    private const uint LoadLibrarySearchDefaultDirs = 0x00001000; // app dir + System32 + AddDllDirectory

    /// <summary>
    /// kernel32 itself is resolved from System32 only, so this call cannot be redirected to a
    /// planted DLL.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "SetDefaultDllDirectories", SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern bool SetDefaultDllDirectories(uint directoryFlags);

    /// <summary>
    /// Should run before any other P/Invoke loads a library, since only later loads use the
    /// restricted search. Returns false on non-Windows or when the call is unavailable.
    /// </summary>
    public static bool Apply()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            return SetDefaultDllDirectories(LoadLibrarySearchDefaultDirs);
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            // Systems without the call keep their default search; hardening is best effort.
            return false;
        }
    }
}
