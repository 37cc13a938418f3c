namespace Galvotec.Pos.Contracts.Pairing;

/// <summary>Eşleşme kodu talebi: cihaz türü ve istasyon isteğe bağlıdır.</summary>
public sealed record PairingCodeRequest
{
    /// <summary>
    /// A nullable kind passes validation when absent. When present, it must be a defined DeviceKind
    /// value.
    /// </summary>
    [System.ComponentModel.DataAnnotations.EnumDataType(typeof(DeviceKind))]
    public DeviceKind? Kind { get; init; }

    /// <summary>
    /// Null is allowed. A non-null station longer than 40 characters fails validation.
    /// </summary>
    [System.ComponentModel.DataAnnotations.StringLength(40)]
    public string? Station { get; init; }
}

/// <summary>
/// Üretilen eşleşme kodu, geçerlilik süresi, sunucu adresleri, sertifika özeti ve QR içeriği;
/// varsa garson kurulum kodu ve QR'ı.
/// </summary>
public sealed record PairingCodeResponse(
    string Code,
    DateTimeOffset ExpiresAt,
    IReadOnlyList<string> ServerUrls,
    string CertificateSha256,
    string QrPayload,
    DeviceKind? Kind = null,
    string? Station = null,
    string? GarsonSetupCode = null,
    DateTimeOffset? GarsonSetupExpiresAt = null,
    string? GarsonSetupQr = null);

/// <summary>Eşleşmenin desteklenip desteklenmediği ve etkin bir kod olup olmadığı.</summary>
public sealed record PairStatusResponse(bool Supported, bool ActiveCode);

/// <summary>Eşleşme başlatma talebi: istemci nonce'u.</summary>
public sealed record PairStartRequest
{
    /// <summary>
    /// Required rejects null and empty strings. Otherwise the nonce must be 16 to 128 characters
    /// long.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Required]
    [System.ComponentModel.DataAnnotations.StringLength(128, MinimumLength = 16)]
    public string ClientNonce { get; init; } = string.Empty;
}

/// <summary>Eşleşme başlatma yanıtı.</summary>
public sealed record PairStartResponse(string PairingId, string ServerNonce, string CertificateSha256, int ExpiresInSeconds);
