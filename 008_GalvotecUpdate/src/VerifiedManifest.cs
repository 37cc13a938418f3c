using System.Security.Cryptography;

namespace Galvotec.Update;

/// <summary>
/// DOĞRULANMIŞ manifest: imzası, kimliği, kanalı ve süresi HEPSİ geçmiş olan
/// manifest.
/// </summary>
/// <param name="PayloadBytes">İmzanın doğrulandığı ham payload baytları.</param>
public sealed record VerifiedManifest(UpdateManifest Envelope, UpdatePayload Payload, byte[] PayloadBytes, string RawJson)
{
    /// <summary>Payload baytlarının SHA-256'sı (küçük harf hex).</summary>
    public string PayloadSha256 => Convert.ToHexString(SHA256.HashData(PayloadBytes)).ToLowerInvariant();

    /// <summary>
    /// Only "files" packages carry a per-file list; bundle packages instead name a known installer
    /// and may give a download URL.
    /// </summary>
    public bool IsFiles => Payload.Package.Kind == UpdateFormat.KindFiles;
}
