using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Menu;

/// <summary>
/// Merkezi vergi-oranı kaydı: ad, yüzde oran ve etkinlik durumu.
/// </summary>
public sealed record TaxRateDto(Guid Id, string Name, decimal RatePercent, bool IsActive);

/// <summary>Vergi oranı oluştur / güncelle isteği.</summary>
public sealed record TaxRateRequest
{
    /// <summary>
    /// Required rejects null, empty and whitespace-only names; the length must be 1 to 40.
    /// </summary>
    [Required, StringLength(40, MinimumLength = 1)]
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Both ends are inclusive, so 0 and 100 pass.
    /// </summary>
    [Range(0, 100)]
    public decimal RatePercent { get; init; }

    public bool IsActive { get; init; } = true;
}
