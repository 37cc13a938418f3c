using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Galvotec.Pos.Licensing.Crypto;

/// <summary>
/// Ed25519 signing/verification (licensing.md §4.2). Keys are raw 32-byte Ed25519 seeds (private) and
/// raw 32-byte public keys; signatures are raw 64-byte Ed25519 signatures.
/// </summary>
public static class Ed25519Crypto
{
    public const int KeySize = 32;
    public const int SignatureSize = 64;

    public static (byte[] privateSeed, byte[] publicKey) GenerateKeyPair()
    {
        // The 32 random bytes are the private seed itself; Ed25519 needs no other private
        // material.
        var seed = System.Security.Cryptography.RandomNumberGenerator.GetBytes(KeySize);
        // Derive the public key from the seed.
        return (seed, PublicKeyFromSeed(seed));
    }

    public static byte[] PublicKeyFromSeed(byte[] privateSeed)
    {
        // Anything other than exactly 32 bytes, including null, is rejected before BouncyCastle
        // sees it.
        if (privateSeed is not { Length: KeySize })
            throw new ArgumentException(ht.jo.GL(), ht.jo.Gl());

        return new Ed25519PrivateKeyParameters(privateSeed, 0).GeneratePublicKey().GetEncoded();
    }

    /// <summary>Signs <paramref name="message"/> with the raw 32-byte private seed.</summary>
    public static byte[] Sign(byte[] privateSeed, byte[] message)
    {
        if (privateSeed is not { Length: KeySize })
            throw new ArgumentException(ht.jo.GL(), ht.jo.Gl());

        var signer = new Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(privateSeed, 0));
        signer.BlockUpdate(message, 0, message.Length);
        return signer.GenerateSignature();
    }

    /// <summary>Verifies a raw 64-byte signature against a raw 32-byte public key. Never throws on bad input.</summary>
    public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
    {
        // Wrong key or signature lengths return false, never an exception, so callers can treat
        // every failure the same way.
        if (publicKey is not { Length: KeySize } || signature is not { Length: SignatureSize })
            return false;

        try
        {
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
            verifier.BlockUpdate(message, 0, message.Length);
            // Any exception from the library also counts as a failed verification.
            return verifier.VerifySignature(signature);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
