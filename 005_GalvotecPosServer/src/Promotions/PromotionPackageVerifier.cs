/*
 * Checks and produces signed promotion package envelopes. Verify tests the format, key id, both
 * encodings, size and the Ed25519 signature, and only then the canonical form, parsing, schema and
 * header. The signature covers the raw decoded bytes, so the deserializer only sees signed
 * content. Sign builds an envelope over the same signing input from MenuPackageVerifier, under the
 * format that Verify expects.
 */
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Licensing.Crypto;
using Galvotec.Pos.Server.Branch;
using Galvotec.Pos.Server.Localization;
using System.Security.Cryptography;

namespace Galvotec.Pos.Server.Promotions;

/// <summary>
/// Checks a signed promotion package envelope and returns its payload with a SHA-256 hex hash of
/// the exact payload bytes; every rejection throws a DomainException with
/// ErrorCodes.BranchPackageInvalid.
/// </summary>
public static class PromotionPackageVerifier
{
    /// <summary>
    /// Limit on the decoded payload in bytes; the Base64Url text in the envelope is about a third
    /// longer.
    /// </summary>
    public const int MaxPayloadBytes = 900_000;

    public static (PromotionPackagePayload Payload, string ContentHash) Verify(PromotionPackageEnvelope envelope, MenuPackageTrust trust)
    {
        if (!string.Equals(envelope.Format, ServerText.Current.PromoPkgFormat, StringComparison.Ordinal))
            throw Violation(ServerText.Current.PromoPkgUnsupportedFormat);
        if (string.IsNullOrWhiteSpace(envelope.Kid) || !trust.TryGetKey(envelope.Kid, out byte[] publicKey))
            throw Violation(ServerText.Current.PromoPkgUnknownKey);
        byte[] bytes;
        try
        {
            bytes = Base64Url.Decode(envelope.Payload);
            // Sig is decoded here only so that a malformed signature fails with the encoding
            // message instead of a FormatException; it is decoded again for the check below.
            _ = Convert.FromBase64String(envelope.Sig);
        }
        catch (FormatException)
        {
            throw Violation(ServerText.Current.PromoPkgBadEncoding);
        }
        // An empty payload is rejected with the same message as an oversized one.
        if (bytes.Length > MaxPayloadBytes || bytes.Length == 0) throw Violation(ServerText.Current.PromoPkgTooLarge);
        if (!Ed25519Crypto.Verify(publicKey, MenuPackageVerifier.SigningInput(envelope.Format, envelope.Kid, bytes), Convert.FromBase64String(envelope.Sig)))
            throw Violation(ServerText.Current.PromoPkgInvalidSignature);
        // The payload must be signed and in canonical form, and the returned hash is taken over
        // these exact bytes.
        if (!CanonicalJson.IsCanonical(bytes)) throw Violation(ServerText.Current.PromoPkgNotCanonical);
        PromotionPackagePayload payload;
        try
        {
            payload = CanonicalJson.Deserialize<PromotionPackagePayload>(bytes);
        }
        catch (Exception)
        {
            // Any exception from deserializing, not only a format error, is reported as the schema
            // message.
            throw Violation(ServerText.Current.PromoPkgBadSchemaFmt);
        }
        if (payload.Schema != 1)
            throw Violation(ServerText.Current.PromoPkgSchemaFmt);
        if (payload.PackageId == Guid.Empty || payload.Version <= 0) throw Violation(ServerText.Current.PromoPkgHeaderInvalid);
        // Convert.ToHexString gives uppercase hex, so callers comparing hashes must match that
        // case.
        return (payload, Convert.ToHexString(SHA256.HashData(bytes)));
    }

    public static PromotionPackageEnvelope Sign(PromotionPackagePayload payload, string kid, byte[] privateSeed)
    {
        var bytes = CanonicalJson.Serialize(payload);
        // The format is taken from the same localized text that Verify compares against with
        // ordinal comparison.
        var signature = Ed25519Crypto.Sign(privateSeed, MenuPackageVerifier.SigningInput(ServerText.Current.PromoPkgFormat, kid, bytes));
        return new PromotionPackageEnvelope { Format = ServerText.Current.PromoPkgFormat, Kid = kid, Payload = Base64Url.Encode(bytes), Sig = Convert.ToBase64String(signature) };
    }

    private static DomainException Violation(string message) => new(ErrorCodes.BranchPackageInvalid, message);
}
