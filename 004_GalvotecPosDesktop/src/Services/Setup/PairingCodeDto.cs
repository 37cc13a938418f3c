using Galvotec.Pos.Contracts;

namespace Galvotec.Pos.Desktop.Services.Setup;

/// <summary>Ajanın pairing-code ucundan dönen kodun görünümü.</summary>
public sealed record PairingCodeDto(
    string Code,
    DateTimeOffset ExpiresAt,
    IReadOnlyList<string> ServerUrls,
    string? CertificateSha256,
    string? QrPayload,
    DeviceKind? Kind = null,
    string? Station = null,
    string? GarsonSetupCode = null,
    DateTimeOffset? GarsonSetupExpiresAt = null,
    string? GarsonSetupQr = null)
{
    // "364638" → "364 638": okunabilirlik için ekran gösterimi
    public string Display => Code.Length == 6 ? Code[..3] + " " + Code[3..] : Code;

    /// <summary>Terminale tarattırılacak payload; yoksa ajanın kendi ilk adresiyle oluşturulur.</summary>
    public string Qr => QrPayload
        ?? $"kafepos://pair?url={Uri.EscapeDataString(ServerUrls?.FirstOrDefault() ?? string.Empty)}&code={Code}"
           + (CertificateSha256 is { Length: > 0 } ? "&fp=" + CertificateSha256 : string.Empty);
}
