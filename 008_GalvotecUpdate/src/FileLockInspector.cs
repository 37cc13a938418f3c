/*
 * Asks the Windows Restart Manager which processes hold any of the first 64 given files, and
 * returns them as "name (pid N)" strings. FindLockers opens a session and registers the paths. It
 * then calls RmGetList twice: once without a buffer to learn the count, then again to fill an
 * array. The session is ended in finally. Non-Windows hosts, empty input, a nonzero API result,
 * and a missing DLL or entry point all yield an empty list instead of an exception.
 */
using System.Runtime.InteropServices;

namespace Galvotec.Update;

/// <summary>
/// Restart Manager ile güncellenen dosyaları kilitleyen süreçleri bulur. Yalnız uyarı/tanı içindir —
/// <b>süreçleri kapatmaz</b>.
/// </summary>
public static class FileLockInspector
{
    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, string strSessionKey);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmEndSession(uint pSessionHandle);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames,
        uint nApplications, RM_UNIQUE_PROCESS[]? rgApplications, uint nServices, string[]? rgsServiceNames);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded,
        ref uint pnProcInfo, [In, Out] RM_PROCESS_INFO[]? rgAffectedApps, ref uint lpdwRebootReasons);

    /// <summary>
    /// These layouts must match the native Restart Manager structures field for field, because
    /// RmGetList writes into the array directly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RM_UNIQUE_PROCESS
    {
        public int dwProcessId;
        public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RM_PROCESS_INFO
    {
        public RM_UNIQUE_PROCESS Process;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string strAppName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string strServiceShortName;
        public int ApplicationType;
        public uint AppStatus;
        public uint TSSessionId;
        [MarshalAs(UnmanagedType.Bool)] public bool bRestartable;
    }

    /// <summary>Verilen dosyaları tutan sürecleri "ad (pid)" olarak döndürür; hiçbiri yoksa boş.</summary>
    public static IReadOnlyList<string> FindLockers(IEnumerable<string> files)
    {
        if (!OperatingSystem.IsWindows()) return Array.Empty<string>();
        // Files past the 64th are never registered, so a process locking only those files is not
        // reported.
        var paths = files.Take(64).ToArray(); // tanı için ilk 64 dosya yeter
        if (paths.Length == 0) return Array.Empty<string>();
        try
        {
            // When the start fails, no session exists, so returning before the inner try keeps
            // RmEndSession from running on an unset handle.
            if (RmStartSession(out var handle, 0, Guid.NewGuid().ToString()) != 0) return Array.Empty<string>();
            try
            {
                if (RmRegisterResources(handle, (uint)paths.Length, paths, 0, null, 0, null) != 0)
                    return Array.Empty<string>();
                var needed = 0u;
                var count = 0u;
                var reasons = 0u;
                // 234 = ERROR_MORE_DATA: boyut bilmek için ilk çağrı tamponsuz yapılır.
                if (RmGetList(handle, out needed, ref count, null, ref reasons) != 234 || needed == 0)
                    return Array.Empty<string>();
                // The array is sized from needed (for example, needed 3 gives three slots), and
                // count is set to that capacity so RmGetList knows how much room it has.
                var infos = new RM_PROCESS_INFO[(int)needed];
                count = needed;
                // If more processes take a lock between the two calls, this call does not return 0
                // and the result is empty.
                if (RmGetList(handle, out needed, ref count, infos, ref reasons) != 0) return Array.Empty<string>();
                // count now holds how many entries were filled, so only those are read; Distinct
                // collapses repeated name-and-pid strings.
                return infos.Take((int)count)
                    .Select(i => $"{i.strAppName} (pid {i.Process.dwProcessId})")
                    .Distinct()
                    .ToList();
            }
            finally
            {
                // Runs on every path once the session has started, including the early returns
                // above.
                RmEndSession(handle);
            }
        }
        catch (DllNotFoundException) { return Array.Empty<string>(); }
        catch (EntryPointNotFoundException) { return Array.Empty<string>(); }
    }
}
