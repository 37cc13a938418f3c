/*
 * Decides whether a file carries an Authenticode signature from the expected publisher that
 * Windows also trusts. Verify reads the signer certificate from the file and reports its subject
 * through signer. HasPublisherName then requires a single-valued O or CN attribute equal to
 * ExpectedPublisher. Only after that does WinTrust.Verify run: it marshals native WinVerifyTrust
 * structures into unmanaged memory and passes only on a zero result. A non-Windows host, an
 * unreadable signature, a foreign publisher or a nonzero WinVerifyTrust result each yield false.
 */
using System.Runtime.InteropServices;

namespace Galvotec.Update;

/// <summary>
/// Authenticode doğrulaması: imzanın güvenilir olması yetmez, yayımcı <see cref="ExpectedPublisher"/>
/// olmalıdır. Yalnız Windows; başka sistemlerde dosya imzasız sayılır.
/// </summary>
public sealed class WindowsAuthenticodeVerifier : IAuthenticodeVerifier
{
    public const string ExpectedPublisher = "GALVOTEC Dijital Çözüm Hizmetleri";

    public bool Verify(string path, out string signer)
    {
        // signer keeps this placeholder on non-Windows hosts and when the file cannot be read as
        // signed, so callers still get a printable value.
        signer = "(imzasız)";
        if (!OperatingSystem.IsWindows()) return false;

        try
        {
            // For an unsigned or unreadable file this throws CryptographicException, which the
            // catch below turns into false.
            using var imported = System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path);
            // The raw certificate bytes are reloaded as an X509Certificate2 so that SubjectName
            // can be enumerated by relative distinguished name.
            using var cert = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(imported.GetRawCertData());
            signer = cert.Subject;
            // Whole-value match on the subject O or CN, case-insensitive; the publisher test runs before the
            // more costly chain and revocation check.
            if (!HasPublisherName(cert))
                return false; // imzalı ama yabancı yayımcı → reddet
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return false;
        }

        // Reached only after the publisher name matched; a matching name alone is not enough,
        // since chain and revocation trust is decided here.
        return WinTrust.Verify(path);
    }

    private static bool HasPublisherName(System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
    {
        foreach (var rdn in cert.SubjectName.EnumerateRelativeDistinguishedNames())
        {
            // Multi-valued RDNs are skipped, so a publisher name inside a combined element never
            // matches.
            if (rdn.HasMultipleElements) continue;
            var oid = rdn.GetSingleElementType().Value;
            // The comparison is on the whole value, so a subject whose O has extra words after the
            // expected publisher fails.
            if ((oid == "2.5.4.10" || oid == "2.5.4.3") &&
                string.Equals(rdn.GetSingleElementValue(), ExpectedPublisher, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>WinVerifyTrust (Authenticode ilkesi): zincir ve iptal denetimiyle.</summary>
    private static class WinTrust
    {
        /// <summary>
        /// The generic verify action GUID that WinVerifyTrust uses to select the Authenticode
        /// policy.
        /// </summary>
        private static readonly Guid ActionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int WinVerifyTrust(IntPtr hwnd,
            [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, IntPtr pWVTData);

        /// <summary>
        /// Field order and types mirror the native file-info structure, and cbStruct tells the
        /// native side its size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Field order must match the native trust-data structure exactly, because WinVerifyTrust
        /// reads it from raw memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        public static bool Verify(string path)
        {
            var fileInfo = new WinTrustFileInfo
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                pcwszFilePath = path,
            };
            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = 2,               // WTD_UI_NONE
                fdwRevocationChecks = 1u,     // WTD_REVOKE_WHOLECHAIN
                dwUnionChoice = 1,            // WTD_CHOICE_FILE
                dwProvFlags = 0x80,           // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
            };
            // Both structures go to unmanaged memory because the trust data refers to the file
            // info by address.
            var fileBuf = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            var dataBuf = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustData>());
            try
            {
                Marshal.StructureToPtr(fileInfo, fileBuf, false);
                // This must be set before data is copied on the next line; otherwise the copied
                // structure would carry a null file pointer.
                data.pFile = fileBuf;
                Marshal.StructureToPtr(data, dataBuf, false);
                // Only 0 counts as trusted; any other code, for instance for an untrusted or
                // revoked chain, gives false.
                return WinVerifyTrust(IntPtr.Zero, ActionGenericVerifyV2, dataBuf) == 0;
            }
            finally
            {
                // Both buffers are freed on every path, including when marshalling or
                // WinVerifyTrust throws.
                Marshal.FreeHGlobal(dataBuf);
                Marshal.FreeHGlobal(fileBuf);
            }
        }
    }
}
