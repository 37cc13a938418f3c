/*
 * Defines the messages for PIN recovery and a signed grant that allows one device's recovery.
 * Create signs a payload under a fixed format tag. Verify checks the signature against the key
 * ring, then the schema, the request, license and device binding, the server nonce, the method and
 * the time window. It returns the payload with a null error, or null with an error code.
 */
using System.Security.Cryptography;
using Galvotec.Pos.Licensing.Crypto;

namespace Galvotec.Pos.Licensing.Protocol;

public sealed record PinRecoveryVerifyRequest
{
    public Guid RequestId { get; init; }
    public string Code { get; init; } = string.Empty;
}

public sealed record PinRecoveryStatusRequest
{
    public Guid RequestId { get; init; }
}

public sealed record PinRecoveryGrantResponse
{
    /// <summary>
    /// Defaults to "not_found", so a response built without setting Status reports no match, while
    /// Grant and RemainingAttempts stay null.
    /// </summary>
    public string Status { get; init; } = "not_found";
    public string? Grant { get; init; }
    public int? RemainingAttempts { get; init; }
}

public sealed record PinRecoveryGrantPayload
{
    /// <summary>
    /// Verify rejects any payload whose Schema differs from this value.
    /// </summary>
    public const int CurrentSchema = 1;

    public int Schema { get; init; } = CurrentSchema;
    public Guid RequestId { get; init; }
    public Guid LicenseId { get; init; }
    public Guid DeviceId { get; init; }
    public string ServerNonce { get; init; } = string.Empty;
    public string Method { get; init; } = string.Empty;
    public string? ApprovedBy { get; init; }
    public DateTime IssuedAt { get; init; }
    public DateTime ExpiresAt { get; init; }
}

public static class PinRecoveryGrant
{
    public const string Format = "GALVOTEC-PINR-1";
    public const string MethodCode = "code";
    public const string MethodSupport = "support";

    public static string Create(string kid, byte[] privateSeed, PinRecoveryGrantPayload payload) =>
        SignedDocument.Create(Format, kid, privateSeed, payload);

    public static PinRecoveryGrantPayload? Verify(
        string document,
        LicenseKeyRing keyRing,
        Guid requestId,
        Guid licenseId,
        Guid deviceId,
        string serverNonce,
        DateTime nowUtc,
        out string? error)
    {
        // The signature and format check runs first, and on failure its error is passed through
        // unchanged.
        var result = SignedDocument.Verify(document, Format, keyRing);
        if (!result.IsValid)
        {
            error = result.Error;
            return null;
        }

        PinRecoveryGrantPayload? p;
        try
        {
            p = CanonicalJson.Deserialize<PinRecoveryGrantPayload>(result.Payload);
        }
        catch (Exception)
        {
            error = "invalid_grant_payload";
            return null;
        }

        if (p.Schema != PinRecoveryGrantPayload.CurrentSchema)
        {
            error = "unsupported_grant_schema";
            return null;
        }
        // Binding to all three ids keeps a grant issued for one recovery request from being
        // accepted on another license or device.
        if (p.RequestId != requestId || p.LicenseId != licenseId || p.DeviceId != deviceId)
        {
            error = "grant_binding_mismatch";
            return null;
        }
        if (!ConstantTimeEquals(p.ServerNonce, serverNonce))
        {
            error = "grant_nonce_mismatch";
            return null;
        }
        if (p.Method is not (MethodCode or MethodSupport))
        {
            error = "unsupported_grant_method";
            return null;
        }
        // Allows two minutes of clock skew on IssuedAt and caps the lifetime at 720 seconds. For
        // example, a grant issued at 10:00 and expiring at 10:13 spans 780 seconds and fails even
        // before it expires.
        if (p.ExpiresAt < nowUtc
            || p.IssuedAt > nowUtc.AddMinutes(2)
            || p.ExpiresAt - p.IssuedAt > TimeSpan.FromSeconds(720))
        {
            error = "grant_expired";
            return null;
        }

        error = null;
        return p;
    }

    /// <summary>
    /// 24 random bytes give 32 base64url characters, which is inside the 16–64 range that
    /// IsValidServerNonce accepts.
    /// </summary>
    public static string NewServerNonce() =>
        Base64Url.Encode(RandomNumberGenerator.GetBytes(24));

    public static bool IsValidServerNonce(string? nonce) =>
        nonce is { Length: >= 16 and <= 64 }
        && nonce.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>
    /// Compares the UTF-8 bytes in fixed time once the lengths match, and treats null inputs as
    /// empty strings.
    /// </summary>
    private static bool ConstantTimeEquals(string a, string b)
    {
        var x = System.Text.Encoding.UTF8.GetBytes(a ?? string.Empty);
        var y = System.Text.Encoding.UTF8.GetBytes(b ?? string.Empty);
        return x.Length == y.Length && CryptographicOperations.FixedTimeEquals(x, y);
    }
}
