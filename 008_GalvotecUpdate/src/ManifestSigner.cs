using System.Text.Json;

namespace Galvotec.Update;

/// <summary>
/// Manifest üretici (sunucu/derleme tarafı). Payload serileştirilir → Ed25519 imzası →
/// base64url ile manifeste yazılır.
/// </summary>
public static class ManifestSigner
{
    /// <summary>Payload JSON baytlarından imzalı manifest JSON metni.</summary>
    public static string Sign(byte[] payloadJson, string keyId, byte[] privateSeed)
    {
        // doğrulayıcının reddedeceği bir payload imzalanmaz
        ManifestVerifier.ValidatePayload(
            JsonSerializer.Deserialize<UpdatePayload>(payloadJson, UpdateFormat.Json)
            ?? throw new UpdateRejectedException("bad_format", "Payload okunamadı."),
            new ManifestVerifyOptions());

        // The signature covers the exact payload bytes that are embedded as base64url, so the
        // verifier checks the same bytes.
        var manifest = new UpdateManifest(
            Format: "galvotec-update/1",
            KeyId: keyId,
            Payload: B64Url.Encode(payloadJson),
            Signature: B64Url.Encode(UpdateEd25519.Sign(privateSeed, payloadJson)));
        return JsonSerializer.Serialize(manifest, UpdateFormat.JsonIndented);
    }

    public static string Sign(UpdatePayload payload, string keyId, byte[] privateSeed)
    {
        // The payload is serialized with the same options used in validation, so the bytes signed
        // are the bytes stored.
        return Sign(JsonSerializer.SerializeToUtf8Bytes(payload, UpdateFormat.Json), keyId, privateSeed);
    }
}
