using System.Runtime.InteropServices;

namespace Galvotec.Updater;

/// <summary>
/// Updater'ın başlangıcında, her şeyden önce DLL arama yönergesini sıkılaştırır:
/// süreç için varsayılan DLL arama yolları yalnız güvenli varsayılan dizinlerle
/// sınırlanır (LOAD_LIBRARY_SEARCH_DEFAULT_DIRS).
///
/// Windows dışında hiçbir şey yapılmaz. Çağrı EntryPointNotFoundException veya
/// DllNotFoundException fırlatırsa sessizce yoksayılır ve updater normal
/// davranışıyla çalışır.
/// </summary>
internal static class DllSearchHardening
{
    /// <summary>
    /// The flag value 0x00001000 selects the default search set: application directory, System32
    /// and directories added with AddDllDirectory; the current directory and PATH are left out.
    /// </summary>
    private const uint LoadLibrarySearchDefaultDirs = 0x00001000;

    /// <summary>
    /// The import is itself pinned to System32, so resolving kernel32 never uses the search order
    /// it is about to change.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "SetDefaultDllDirectories", SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern bool SetDefaultDllDirectories(uint directoryFlags);

    public static bool Apply()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            // The result is the Win32 success flag; false means the process keeps its previous
            // search order.
            return SetDefaultDllDirectories(LoadLibrarySearchDefaultDirs);
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            // Older systems without this entry point land here, and the updater continues
            // unhardened.
            return false;
        }
    }
}
