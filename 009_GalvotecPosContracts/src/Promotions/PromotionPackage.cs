using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Galvotec.Pos.Contracts.Promotions;

/// <summary>
/// Merkezden şubeye promosyon aktarımı — import paket kontratları. Envelope
/// {format, kid, payload, sig} dışarıdan gelen paketi sarar.
/// </summary>
public sealed record PromotionPackageEnvelope
{
    /// <summary>
    /// Format defaults to this value, so an envelope built without setting Format still declares
    /// version 1.
    /// </summary>
    public const string FormatV1 = "GALVOTEC-PROMO-1";

    /// <summary>
    /// The lowercase JSON names fix the wire keys, so renaming these properties does not change the
    /// envelope format.
    /// </summary>
    [JsonPropertyName("format")] public string Format { get; init; } = FormatV1;
    [JsonPropertyName("kid")] public string Kid { get; init; } = string.Empty;
    [JsonPropertyName("payload")] public string Payload { get; init; } = string.Empty;
    [JsonPropertyName("sig")] public string Sig { get; init; } = string.Empty;
}

/// <summary>
/// Paket payload'u. Schema=1. BranchCodes boş ⇒ tüm şubeler hedef.
/// </summary>
public sealed record PromotionPackagePayload
{
    /// <summary>
    /// The payload has no JsonPropertyName attributes, so its key names depend on the serializer
    /// options used.
    /// </summary>
    public int Schema { get; init; } = 1;
    public Guid PackageId { get; init; }
    public Guid TenantId { get; init; }
    /// <summary>Tenant-içi paket sürümü.</summary>
    public long Version { get; init; }
    public DateTime IssuedAt { get; init; }
    public string? Note { get; init; }
    /// <summary>Boş ⇒ tüm şubeler. Aksi hâlde yalnız listelenen şubeler hedeflenir.</summary>
    public List<string> BranchCodes { get; init; } = [];
    public List<CentralPromotion> Promotions { get; init; } = [];
}

/// <summary>
/// Merkez promosyonu — kimliği ve tanımı.
/// </summary>
public sealed record CentralPromotion
{
    public Guid Id { get; init; }
    /// <summary>
    /// This defaults to a fresh instance, so a promotion with no definition in the JSON still holds
    /// a non-null Definition.
    /// </summary>
    public PromotionDefinitionDto Definition { get; init; } = new();
}

/// <summary>
/// `promo import` transport isteği. DryRun=true ⇒ yalnız doğrulama ve fark hesabı,
/// lokal veritabanına DEĞİŞİKLİK YAZILMAZ.
/// </summary>
public sealed record ImportPromotionPackageRequest
{
    [Required] public PromotionPackageEnvelope Package { get; init; } = new();
    public bool DryRun { get; init; }
}

/// <summary>
/// Import sonucu — DryRun=false iken gerçek uygulanma; true iken "bu paket geçerli,
/// applied olabilir" sinyali (DB'ye yazma olmadı). Created/Updated/Archived:
/// imported kayıtlara göre.
/// </summary>
public sealed record PromotionPackageResultDto(
    Guid PackageId,
    long Version,
    bool DryRun,
    int Created,
    int Updated,
    int Archived,
    IReadOnlyList<string> Warnings);
