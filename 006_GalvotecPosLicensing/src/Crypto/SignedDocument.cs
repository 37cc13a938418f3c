using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galvotec.Pos.Licensing.Crypto;

/// <summary>
/// Signed-document envelope (implementation-plan.md §4.3): <c>{"format","kid","payload","sig"}</c>,
/// <c>payload</c> = base64url(canonical UTF-8 JSON), <c>sig</c> = Ed25519 over
/// <c>UTF8(format) || separator || UTF8(kid) || separator || payloadBytes</c> (raw bytes, not base64). The envelope
/// framing is shared by licences and manifest documents (updates.md §4.2).
/// </summary>
public static class SignedDocument
{
    public const string LicenseFormat = "GALVOTEC-LIC-1";
    public const string UsbKeyFormat = "GALVOTEC-USB-1";
    public const string ManifestFormat = "GALVOTEC-MAN-1";

    /// <summary>Declared document size ceiling (implementation-plan.md §4.3, licensing.md §2).</summary>
    public const int MaxDocumentChars = 262144;

    /// <summary>
    /// The envelope is pretty-printed for reading. Its whitespace is never signed, so reformatting
    /// it does not break verification.
    /// </summary>
    private static readonly JsonSerializerOptions EnvelopeJsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    /// <summary>Builds a signed document around an already-canonical payload. Output is pretty-printed
    /// JSON purely for human inspection (licensing.md §2); only the INNER payload bytes matter.</summary>
    public static string Create(string format, string kid, byte[] privateSeed, byte[] canonicalPayload)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(format);
        ArgumentException.ThrowIfNullOrWhiteSpace(kid);
        // Refuses to sign non-canonical bytes, because verification would later reject them at the
        // canonical check.
        if (!CanonicalJson.IsCanonical(canonicalPayload))
            throw new ArgumentException(ht.jo.Go(), ht.jo.GP());

        var signature = Ed25519Crypto.Sign(privateSeed, SigningInput(format, kid, canonicalPayload));
        var envelope = new EnvelopeDto
        {
            Format = format,
            Kid = kid,
            Payload = Base64Url.Encode(canonicalPayload),
            Sig = Convert.ToBase64String(signature),
        };
        return JsonSerializer.Serialize(envelope, EnvelopeJsonOptions);
    }

    /// <summary>Builds a signed document by canonicalizing the payload object first.</summary>
    public static string Create<T>(string format, string kid, byte[] privateSeed, T payload) =>
        Create(format, kid, privateSeed, CanonicalJson.Serialize(payload));

    /// <summary>
    /// Verifies a document (implementation-plan.md §4.4; licensing.md §4.5 steps 1–6, 10–11, with
    /// <paramref name="expectedFormat"/> being step 3).
    /// On success, returns the decoded payload bytes and the resolved kid. Every failure maps to a fixed
    /// validation reason.
    /// </summary>
    public static VerifyResult Verify(string? documentText, string expectedFormat, LicenseKeyRing keyRing)
    {
        if (string.IsNullOrWhiteSpace(documentText))
            return VerifyResult.Fail(ht.jo.Gp());

        // The size cap is checked before parsing, so oversized input never reaches the JSON
        // parser.
        if (documentText.Length > MaxDocumentChars)
            return VerifyResult.Fail(ht.jo.GQ()); // step 2: size cap

        EnvelopeDto? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<EnvelopeDto>(documentText, EnvelopeJsonOptions);
        }
        catch (JsonException)
        {
            return VerifyResult.Fail(ht.jo.Gq()); // step 1
        }

        if (envelope is null || envelope.Format is null || envelope.Kid is null
            || envelope.Payload is null || envelope.Sig is null)
            return VerifyResult.Fail(ht.jo.GR()); // step 1

        // Ordinal match on format stops a document signed for one purpose, such as a manifest,
        // from passing as a licence.
        if (!string.Equals(envelope.Format, expectedFormat, StringComparison.Ordinal))
            return VerifyResult.Fail(ht.jo.Gr()); // step 3

        if (!keyRing.TryGetKey(envelope.Kid, out var publicKey))
            return VerifyResult.Fail(ht.jo.GS()); // step 4: unknown key

        byte[] payloadBytes;
        byte[] signature;
        try
        {
            // The payload uses base64url while sig uses standard base64; swapping the decoders
            // would reject valid documents.
            payloadBytes = Base64Url.Decode(envelope.Payload);
            signature = Convert.FromBase64String(envelope.Sig);
        }
        catch (FormatException)
        {
            return VerifyResult.Fail(ht.jo.Gs()); // step 5
        }

        // Step 6: verify over the raw payload bytes.
        if (!Ed25519Crypto.Verify(publicKey, SigningInput(envelope.Format, envelope.Kid, payloadBytes), signature))
            return VerifyResult.Fail(ht.jo.GT()); // step 6

        // Step 10: reparse the verified bytes and require canonical form.
        if (!CanonicalJson.IsCanonical(payloadBytes))
            return VerifyResult.Fail(ht.jo.Gt()); // step 10

        return VerifyResult.Ok(payloadBytes, envelope.Kid);
    }

    internal static byte[] SigningInput(string format, string kid, byte[] payloadBytes)
    {
        // The separator comes between format and kid and again after kid, so shifting characters
        // between format and kid changes the signed bytes.
        var header = Encoding.UTF8.GetBytes(format + ht.jo.DZ() + kid + ht.jo.DZ());
        var input = new byte[header.Length + payloadBytes.Length];
        Buffer.BlockCopy(header, 0, input, 0, header.Length);
        Buffer.BlockCopy(payloadBytes, 0, input, header.Length, payloadBytes.Length);
        return input;
    }

    /// <summary>Constant-time payload comparison.</summary>
    public static bool PayloadEquals(byte[] a, byte[] b) =>
        a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);

    /// <summary>Raw on-wire envelope shape (string-typed so missing members can be told apart).</summary>
    private sealed class EnvelopeDto
    {
        [JsonPropertyName("format")]
        public string? Format { get; set; }

        [JsonPropertyName("kid")]
        public string? Kid { get; set; }

        [JsonPropertyName("payload")]
        public string? Payload { get; set; }

        [JsonPropertyName("sig")]
        public string? Sig { get; set; }
    }
}
