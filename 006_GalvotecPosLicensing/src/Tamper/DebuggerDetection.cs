/*
 * Reports whether a debugger is watching the process. The managed Debugger checks run first, then,
 * on Windows only, the kernel32 IsDebuggerPresent and CheckRemoteDebuggerPresent calls. The first
 * positive check supplies the detail text.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Galvotec.Pos.Licensing.Tamper;

/// <summary>
/// Hata ayıklayıcı tespiti — yönetilen API'ler ve Windows'ta yerel Win32 çağrıları.
/// </summary>
public static class DebuggerDetection
{
    /// <summary>İşlem bu anda hata ayıklayıcı bağlamındaysa <c>true</c> döndürür.</summary>
    public static bool IsPresent(out string? detail)
    {
        // This is assigned first because the short-circuit below skips CheckNative off Windows,
        // leaving its out argument unset.
        detail = null;

        if (Debugger.IsAttached)
        {
            detail = "Hata ayıklayıcı bağlı (IsAttached)";
            return true;
        }

        if (Debugger.IsLogging())
        {
            detail = "Kullanıcı seansı izleme (IsLogging)";
            return true;
        }

        // Windows'ta yerel denetimler.
        if (OperatingSystem.IsWindows() && CheckNative(out detail))
        {
            return true;
        }

        return false;
    }

    [SupportedOSPlatform("windows")]
    private static bool CheckNative(out string? detail)
    {
        detail = null;
        try
        {
            if (IsDebuggerPresent())
            {
                detail = "Hata ayıklayıcı PEB üzerinden bilgilendirici olarak püf noktası (IsDebuggerPresent)";
                return true;
            }

            bool presence = false;
            // The presence flag counts only when the call itself reports success, hence the &&
            // test.
            if (CheckRemoteDebuggerPresent(Process.GetCurrentProcess().Handle, ref presence) && presence)
            {
                detail = "Uzak hata ayıklayıcı bağlı (CheckRemoteDebuggerPresent)";
                return true;
            }
        }
        catch (Exception)
        {
            // Yerel çağrı hatası algılama sonucunu değiştirmez.
        }

        // Any exception, such as a missing native entry point, ends here and yields false with a
        // null detail.
        return false;
    }

    /// <summary>
    /// Both imports return a Win32 BOOL, which the default bool marshaling reads as four bytes.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern bool IsDebuggerPresent();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CheckRemoteDebuggerPresent(IntPtr process, ref bool presence);
}
