using System.Security.Cryptography;
using System.Text;
using Galvotec.Pos.Contracts.MultiBranch;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Licensing.Crypto;

namespace Galvotec.Pos.Server.Branch;

/// <summary>
/// Branch-side verification of a signed menu package: Ed25519 over the exact envelope format +
/// kid + RAW payload bytes, strict kid resolution (never infer-by-trial), and the canonical-JSON
/// bytes re-checked before decode. Any failure is raised as a <see cref="DomainException"/>.
/// </summary>
public static class MenuPackageVerifier
{
    /// <summary>Envelope size discipline (~100 KB typical, cap ~1 MB).</summary>
    public const int MaxPayloadBytes = 900_000;

    public static (MenuPackagePayload Payload, string PayloadHash, string Kid) Verify(
        MenuPackageEnvelope envelope, MenuPackageTrust trust)
    {
        if (!string.Equals(envelope.Format, MenuPackageEnvelope.FormatV1, StringComparison.Ordinal))
        {
            throw Failure("Unknown menu-package format.");
        }

        // Strict kid resolution — never infer-by-trial.
        if (string.IsNullOrWhiteSpace(envelope.Kid) || !trust.TryGetKey(envelope.Kid, out var publicKey))
        {
            throw Failure("No trusted origin key for kid.");
        }

        byte[] payload, signature;
        try
        {
            payload = Base64Url.Decode(envelope.Payload);
            // The signature is standard Base64 while the payload is Base64Url; the two decoders
            // are not interchangeable.
            signature = Convert.FromBase64String(envelope.Sig);
        }
        catch (FormatException)
        {
            throw Failure("Menu-package payload/signature is not valid encoding.");
        }

        // The limit applies to decoded bytes, not the encoded text; an empty payload is rejected
        // too.
        if (payload.Length > MaxPayloadBytes || payload.Length == 0)
        {
            throw Failure("Menu-package payload size is outside the allowed range.");
        }

        // RAW payload bytes under the binding signing input — verified BEFORE any parse.
        if (!Ed25519Crypto.Verify(publicKey, SigningInput(envelope.Format, envelope.Kid, payload), signature))
        {
            throw Failure("Menu-package signature is invalid.");
        }

        // Signed bytes must also be canonical, so each payload content has a single byte form and
        // a single PayloadHash.
        if (!CanonicalJson.IsCanonical(payload))
        {
            throw Failure("Menu-package payload is not canonical JSON.");
        }

        MenuPackagePayload decoded;
        try
        {
            decoded = CanonicalJson.Deserialize<MenuPackagePayload>(payload);
        }
        catch (Exception)
        {
            // Any decode exception, of whatever type, is reported as the same DomainException.
            throw Failure("Menu-package payload could not be read.");
        }

        if (decoded.Schema != 1)
        {
            throw Failure("Unsupported menu-package payload schema.");
        }

        if (decoded.PackageId == Guid.Empty || decoded.Version <= 0)
        {
            throw Failure("Menu-package payload identity is invalid.");
        }

        // PayloadHash is uppercase hex SHA-256 of the raw payload bytes, 64 characters, not of the
        // decoded object.
        return (decoded, Convert.ToHexString(SHA256.HashData(payload)), envelope.Kid);
    }

    /// <summary>The exact byte sequence: UTF-8(format) 0x0A UTF-8(kid) 0x0A || raw payload.</summary>
    public static byte[] SigningInput(string format, string kid, byte[] payload)
    {
        // Example: format "F" and kid "k1" give the 5-byte prefix "F\nk1\n"; with a 100-byte
        // payload the input is 105 bytes.
        var prefix = Encoding.UTF8.GetBytes(format + "\n" + kid + "\n");
        var input = new byte[prefix.Length + payload.Length];
        Buffer.BlockCopy(prefix, 0, input, 0, prefix.Length);
        Buffer.BlockCopy(payload, 0, input, prefix.Length, payload.Length);
        return input;
    }

    /// <summary>Produces a signed envelope for a payload.</summary>
    public static MenuPackageEnvelope Sign(MenuPackagePayload payload, string kid, byte[] privateSeed)
    {
        // Serialised with CanonicalJson, the form Verify demands through IsCanonical.
        var bytes = CanonicalJson.Serialize(payload);
        var signature = Ed25519Crypto.Sign(privateSeed, SigningInput(MenuPackageEnvelope.FormatV1, kid, bytes));
        return new MenuPackageEnvelope
        {
            Format = MenuPackageEnvelope.FormatV1,
            Kid = kid,
            Payload = Base64Url.Encode(bytes),
            Sig = Convert.ToBase64String(signature),
        };
    }

    private static DomainException Failure(string message)
        => new(ErrorCodes.BranchPackageInvalid, message);
}
