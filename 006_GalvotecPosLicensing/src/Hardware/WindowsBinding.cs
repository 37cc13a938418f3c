/*
 * Reads the TPM endorsement key's public blob through the Windows CNG ncrypt API and returns null
 * on any failure instead of throwing. The property is read with two calls, the first for its size
 * and the second for its data. The provider handle is released in the finally block on every path
 * once it was opened.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Licensing.Hardware;

[SupportedOSPlatform("windows")]
internal static class WindowsBinding
{
    private const string ProviderName = "Microsoft Platform Crypto Provider"; // TPM (PCP) storage provider
    private const string KeyName = "PCP_EKPUB";                                 // TPM manufacturing (endorsement) key

    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    private static extern int NCryptOpenStorageProvider(out nint phProvider, string pszProviderName, int dwFlags);

    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    private static extern int NCryptGetProperty(nint hObject, string pszProperty, byte[]? pbOutput, int cbOutput, out int pcbResult, int dwFlags);

    [DllImport("ncrypt.dll")]
    private static extern int NCryptFreeObject(nint hObject);

    public static byte[]? TryReadEkPublicBlob(ILogger log)
    {
        nint handle = 0;

        try
        {
            // A non-zero status or a zero handle means the provider could not be opened.
            if (NCryptOpenStorageProvider(out handle, ProviderName, 0) != 0 || handle == 0)
            {
                return null;
            }

            // The call with a null buffer only reports the size. A size of zero or less, or over
            // 4096 bytes, is rejected.
            if (NCryptGetProperty(handle, KeyName, null, 0, out var size, 0) != 0 || size <= 0 || size > 4096)
            {
                return null;
            }

            var blob = new byte[size];
            // The second call fills the buffer and overwrites size with the number of bytes
            // actually written.
            if (NCryptGetProperty(handle, KeyName, blob, size, out size, 0) != 0)
            {
                return null;
            }

            // The blob is trimmed to the written length in case it is shorter than the first
            // reported size.
            return blob[..size];
        }
        catch (Exception ex)
        {
            // Any exception, such as a failed native library load, is logged at debug level and
            // treated as no blob.
            log.LogDebug(ex, "TPM EK read failed");
            return null;
        }
        finally
        {
            if (handle != 0)
            {
                // The status returned by the free call is ignored.
                _ = NCryptFreeObject(handle);
            }
        }
    }
}
