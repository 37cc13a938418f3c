using System.Security.Cryptography;
using System.Text;
using Galvotec.Pos.Licensing.Crypto;

namespace Galvotec.Pos.Licensing.Protocol;

/// <summary>
/// Device request signing: the signed input is
/// UTF-8(domain || route || separator) || CanonicalJson(body without signature);
/// the signature is an ECDSA P-256 (R||S) signature over the input, base64.
/// </summary>
public static class DeviceRequestSigning
{
    public const int MaxClockSkewSeconds = 300;

    public static byte[] SigningInput(string route, DeviceRequest request)
    {
        // The signature field is cleared before serializing, because the input cannot contain its
        // own signature.
        var unsigned = request with { Signature = null };
        // The route is bound into the input with a prefix and newline, so a body signed for one
        // route fails on another.
        var routeBytes = Encoding.UTF8.GetBytes("galvotec-v1" + route + "\n");
        var bodyBytes = CanonicalJson.Serialize(unsigned);
        return [.. routeBytes, .. bodyBytes];
    }

    public static string NewNonce() => Base64Url.Encode(RandomNumberGenerator.GetBytes(16));

    public static bool Verify(string route, DeviceRequest request, byte[] devicePublicKeySpki)
    {
        if (string.IsNullOrEmpty(request.Signature))
            return false;
        try
        {
            var sig = Convert.FromBase64String(request.Signature);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(devicePublicKeySpki, out _);
            // Only 256-bit curve keys are accepted; any other size is rejected before verifying.
            if (ecdsa.KeySize != 256) return false; // device keys are P-256
            return ecdsa.VerifyData(SigningInput(route, request), sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return false;
        }
    }
}
