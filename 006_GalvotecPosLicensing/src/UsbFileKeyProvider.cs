/*
 * Decides whether a plugged-in USB drive is the hardware key bound to a license. It scans the
 * drive roots and reads the fixed-name key document from each one, then verifies the document's
 * signature against the key ring and deserializes it as a UsbKeyPayload. The payload's license id,
 * serial hash, VID and PID must all equal the license's values. The physical drive's own hashed
 * serial, VID and PID must also match. The first drive passing every check yields a match; a
 * document that was read but failed yields present-but-mismatched; no readable document yields
 * missing.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Galvotec.Pos.Licensing;

/// <summary>
/// Standart USB volume anahtarı: takılı olmalı ve USB belgesi lisansla eşleşmeli.
/// Belge imzası lisans anahtarlığıyla doğrulanır.
/// </summary>
public sealed class UsbFileKeyProvider : IHardwareKeyProvider
{
    private readonly IUsbDriveEnumerator _drives;
    private readonly Crypto.LicenseKeyRing _keys;
    private readonly ILogger _logger;

    /// <summary>
    /// A null logger becomes NullLogger, so later logging calls need no null checks.
    /// </summary>
    public UsbFileKeyProvider(IUsbDriveEnumerator drives, Crypto.LicenseKeyRing keys, ILogger? logger = null)
    {
        _drives = drives;
        _keys = keys;
        _logger = logger ?? NullLogger.Instance;
    }

    public string Name => "usb";

    public HardwareKeyProbe Probe(LicensePayload license)
    {
        var usb = license.Usb;
        // Without a USB policy, or with policy None, the probe succeeds without touching any
        // drive.
        if (usb is null || usb.Policy == UsbKeyPolicy.None)
            return new HardwareKeyProbe(Present: true, Matches: true, "hardware_key_not_required");

        IReadOnlyList<UsbDriveInfo> drives;
        // A failing scan is reported as a missing key, not as a binding mismatch.
        try { drives = _drives.Enumerate(); }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "USB tarama başarısız");
            return HardwareKeyProbe.Missing("usb_scan_failed");
        }

        // This flag becomes true once any key file has been read, even if its signature or binding
        // later fails. It selects the final result.
        bool found = false;
        foreach (var d in drives)
        {
            string json;
            try
            {
                var path = System.IO.Path.Combine(d.RootPath, UsbKeyIdentity.FileName);
                if (!System.IO.File.Exists(path)) continue;
                var fi = new System.IO.FileInfo(path);
                // The length check runs before the read, so files over 262144 bytes are never
                // loaded.
                if (fi.Length > 256 * 1024L) continue; // USB anahtarı belgesi > 256 KB olamaz
                json = System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "USB okunamadı (kopyalama/tarama): {RootPath}", d.RootPath);
                continue;
            }
            found = true;
            var vr = Crypto.SignedDocument.Verify(json, Crypto.SignedDocument.UsbKeyFormat, _keys);
            if (!vr.IsValid) { _logger.LogWarning("USB anahtarı belgesi geçersiz: {Detail}", vr.Error); continue; }
            UsbKeyPayload up;
            try
            {
                up = Crypto.CanonicalJson.Deserialize<UsbKeyPayload>(vr.Payload);
            }
            catch (Exception) { continue; }

            // Rejects a valid document that was signed for a different license.
            if (up.LicenseId != license.LicenseId) continue;            // başka lisansın anahtarı (çapraz)
            if (!Constant(up.SerialHash, usb.SerialHash)) continue;
            if (!Constant(up.Vid, usb.Vid)) continue;
            if (!Constant(up.Pid, usb.Pid)) continue;

            // Takılı sürücünün seri/VID/PID'i de lisansla aynı olmalı (klon disk engeli).
            if (d.SerialNumber is null
                || !Constant(UsbKeyIdentity.HashSerial(d.SerialNumber), usb.SerialHash)
                || !Constant(UsbKeyIdentity.NormalizeHex4(d.Vid), usb.Vid)
                || !Constant(UsbKeyIdentity.NormalizeHex4(d.Pid), usb.Pid))
                continue;

            // Reached only when both the signed document and the physical drive agree with the
            // license. A drive VID of "781" passes as "0781" after normalization.
            return new HardwareKeyProbe(Present: true, Matches: true, $"usb:{d.RootPath}+license-match");
        }

        return found
            ? new HardwareKeyProbe(Present: true, Matches: false, "usb_binding_mismatch")
            : HardwareKeyProbe.Missing("usb_key_not_found");
    }

    /// <summary>
    /// Null is compared as an empty string. For equal-length inputs, the time taken does not depend
    /// on where the bytes differ.
    /// </summary>
    private static bool Constant(string? a, string? b)
    {
        var x = System.Text.Encoding.UTF8.GetBytes(a ?? string.Empty);
        var y = System.Text.Encoding.UTF8.GetBytes(b ?? string.Empty);
        return x.Length == y.Length
               && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(x, y);
    }
}
