/*
 * Verifies an Ed25519 signature over raw data with a raw public key, using BouncyCastle's signer
 * in verify mode.
 */
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Galvotec.Update;

public static class UpdateEd25519
{
    private const int RawLength = 32, SigLength = 64;

    /// <summary>Ham 32 baytlık açık anahtar + veri ile Ed25519 imzasını
    /// doğrular.</summary>
    public static bool Verify(byte[] rawPublicKey, byte[] data, byte[] sig)
    {
        // A key that is not exactly 32 bytes, or a signature that is not exactly 64 bytes, yields
        // false before any parsing.
        if (rawPublicKey.Length != RawLength || sig.Length != SigLength) return false;
        var pubKey = new Ed25519PublicKeyParameters(rawPublicKey, 0);
        var signer = new Ed25519Signer();
        signer.Init(false, pubKey);
        signer.BlockUpdate(data, 0, data.Length);
        return signer.VerifySignature(sig);
    }
}
