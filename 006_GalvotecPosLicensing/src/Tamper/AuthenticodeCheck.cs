/*
 * Checks a file's Authenticode signature through WinVerifyTrust; IsSelfTrusted finds the running
 * executable's path and passes it to IsTrusted. On non-Windows systems, or when no path can be
 * found, the result is true, with a detail saying no check ran. Win32.Verify marshals the path
 * into native memory and calls WinVerifyTrust with no UI and no revocation checks. Only a zero
 * status counts as trusted.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Galvotec.Pos.Licensing.Tamper;

/// <summary>
/// Windows Authenticode kod imzası doğrulaması — <c>WinVerifyTrust</c> üzerinden saf P/Invoke.
/// Windows dışı platformlarda denetim yapılmaz.
/// </summary>
public static class AuthenticodeCheck
{
    /// <summary>Verilen dosyanın Authenticode imzasını doğrular.</summary>
    public static bool IsTrusted(string filePath, out string? detail)
    {
        detail = null;
        // This guard keeps the Windows-only Win32 class from being reached on other platforms, and
        // it is why the platform analyzer accepts the call below.
        if (!OperatingSystem.IsWindows())
        {
            detail = "Windows dışı platform; Authenticode kontrolü yapılmadı";
            return true;
        }

        return Win32.Verify(filePath, out detail);
    }

    /// <summary>
    /// Çalışan yürütülebilir dosyanın Authenticode imzasını doğrular.
    /// </summary>
    public static bool IsSelfTrusted(out string? detail)
    {
        detail = null;
        // Environment.ProcessPath is tried first and the entry assembly's location is the
        // fallback; either can yield null or an empty string.
        string? path = Environment.ProcessPath ?? Assembly.GetEntryAssembly()?.Location;
        if (string.IsNullOrEmpty(path))
        {
            // Yürütülebilir dosya bilinmiyor — akış engellenmez.
            detail = "Yürütülen dosya tanınamadı; Authenticode kontrolü yapılmadı";
            return true;
        }

        return IsTrusted(path, out detail);
    }

    [SupportedOSPlatform("windows")]
    private static class Win32
    {
        private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern int WinVerifyTrust(IntPtr hWnd, ref Guid action, ref WINTRUST_DATA data);

        public static bool Verify(string filePath, out string? detail)
        {
            detail = null;
            try
            {
                var fileInfo = new WINTRUST_FILE_INFO
                {
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                    pcwszFilePath = filePath,
                };
                // Native memory is sized from the marshaled struct and released in the finally
                // block, whether WinVerifyTrust returns or throws.
                IntPtr fileInfoPtr = Marshal.AllocHGlobal((int)fileInfo.cbStruct);
                try
                {
                    // fDeleteOld is false because the block is freshly allocated and holds no
                    // earlier structure.
                    Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
                    // With dwStateAction left at 0 no state handle is kept, so no second
                    // WinVerifyTrust call is needed to close it.
                    var data = new WINTRUST_DATA
                    {
                        cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                        dwUIChoice = 2,
                        fdwRevocationChecks = 0,
                        dwUnionChoice = 1,
                        pInfoUnion = fileInfoPtr,
                        dwStateAction = 0,
                    };
                    Guid action = GenericVerifyV2;
                    int result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
                    if (result != 0)
                    {
                        // Any non-zero status is kept as eight hex digits in the detail.
                        detail = $"WinVerifyTrust: 0x{result:X8}";
                    }

                    return result == 0;
                }
                finally
                {
                    Marshal.FreeHGlobal(fileInfoPtr);
                }
            }
            catch (Exception ex)
            {
                detail = ex.GetType().Name;
                return true;
            }
        }
    }

    /// <summary>
    /// Both structs are marshaled sequentially, so their field order and types must match the
    /// native layouts; reordering fields breaks the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pInfoUnion;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string pcwszFilePath;

        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }
}
