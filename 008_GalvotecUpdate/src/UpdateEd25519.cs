/*
 * Wraps BouncyCastle's Ed25519 key generation, signing, verification and public-key derivation
 * over raw byte arrays: 32-byte private seeds, 32-byte public keys and 64-byte signatures.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Galvotec.Update;

/// <summary>
/// Ed25519 imza — BouncyCastle ile.
/// </summary>
public static class UpdateEd25519
{
    /// <summary>Yeni anahtar çifti — ham (seed 32 + public 32).</summary>
    public static (byte[] PrivateSeed, byte[] PublicKey) GenerateKeyPair()
    {
        var gen = new Ed25519KeyPairGenerator();
        gen.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var pair = gen.GenerateKeyPair();
        // The casts hold because the Ed25519 generator produces Ed25519 parameter objects;
        // GetEncoded returns their raw 32-byte forms.
        var privateParams = (Ed25519PrivateKeyParameters)pair.Private;
        var publicParams = (Ed25519PublicKeyParameters)pair.Public;
        return (privateParams.GetEncoded(), publicParams.GetEncoded());
    }

    /// <summary>İmzala (özel anahtar 32 ham bayt — seed).</summary>
    public static byte[] Sign(byte[] privateSeed, byte[] message)
    {
        // The seed length is checked up front, so a wrong-size key fails with a clear
        // ArgumentException naming the parameter.
        if (privateSeed.Length != 32)
        {
            throw new ArgumentException("Ed25519 özel anahtarı 32 bayt olmalı.", nameof(privateSeed));
        }
        var signer = new Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(privateSeed, 0));
        signer.BlockUpdate(message, 0, message.Length);
        return signer.GenerateSignature();
    }

    /// <summary>Doğrula (genel anahtar 32 ham bayt, imza 64 ham bayt).</summary>
    public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
    {
        // Wrong key or signature lengths return false instead of throwing, so malformed input
        // reads the same as a bad signature.
        if (publicKey.Length != 32 || signature.Length != 64)
        {
            return false;
        }
        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
        verifier.BlockUpdate(message, 0, message.Length);
        return verifier.VerifySignature(signature);
    }

    /// <summary>Özel seed'den public türet (anahtar doğrulama/araç).</summary>
    public static byte[] PublicKeyFromSeed(byte[] privateSeed)
    {
        var privateParams = new Ed25519PrivateKeyParameters(privateSeed, 0);
        return privateParams.GeneratePublicKey().GetEncoded();
    }
}
