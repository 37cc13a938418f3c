using System.Security.Cryptography;
using System.Text;

namespace Galvotec.Pos.Licensing;

/// <summary>
/// Değişmez dongle imza sağlayıcı anlaşması. Dongle taze bir challenge'ı kendi içinde imzalar;
/// imza lisanstaki dongle public key'i ile doğrulanır — seri/VID+PID eşlemez, klonlayıp geçemez.
/// </summary>
public abstract class SecureDongleKeyProvider : IHardwareKeyProvider
{
    public abstract string Name { get; }

    protected abstract bool IsPresent();            // token/slot takılı mı
    /// <summary>
    /// Implementations return null or throw when signing fails. Both are treated as a failed
    /// signature.
    /// </summary>
    protected abstract byte[]? SignChallenge(byte[] challenge); // raw r||s (ES256), dongle'ın İÇİNDE

    /// <inheritdoc/>
    public HardwareKeyProbe Probe(LicensePayload license)
    {
        var hw = license.Usb;
        if (hw is null || hw.Policy == UsbKeyPolicy.None)
            return new HardwareKeyProbe(Present: true, Matches: true, "hardware_key_not_required");
        // If the policy demands a key but no public key is configured, the probe is rejected
        // before the token is touched.
        if (string.IsNullOrEmpty(hw.DonglePublicKey))
            return new HardwareKeyProbe(Present: false, Matches: false, "dongle_pubkey_missing_in_license");
        if (!IsPresent())
            return HardwareKeyProbe.Missing("token_not_present");

        var challenge = RandomNumberGenerator.GetBytes(32); // replay engeli için taze nonce
        // The fixed prefix ties the signature to this purpose, so a signature the dongle makes for
        // other data cannot be reused here.
        var bound = Encoding.ASCII.GetBytes("galvotec-dongle-v1")
            .Concat(challenge).ToArray();

        byte[]? sig;
        try { sig = SignChallenge(bound); }
        catch (Exception) { sig = null; } // PIN bloklu / okuma hatası → fail-closed

        if (sig is null)
            return new HardwareKeyProbe(Present: true, Matches: false, "dongle_sign_failed");

        try
        {
            using var ecdsa = ECDsa.Create();
            // A malformed Base64 or key value throws here and is reported as dongle_verify_failed.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(hw.DonglePublicKey), out _);
            // Verification uses the raw r||s format, which is the IEEE P1363 default for
            // ECDsa.VerifyData. A DER-encoded signature would not verify.
            var ok = ecdsa.VerifyData(bound, sig, HashAlgorithmName.SHA256); // raw (r||s) P1363
            return new HardwareKeyProbe(Present: true, Matches: ok,
                ok ? "dongle_present_and_sign_ok" : "dongle_sig_bad");
        }
        catch (Exception)
        {
            return new HardwareKeyProbe(Present: true, Matches: false, "dongle_verify_failed");
        }
    }
}
