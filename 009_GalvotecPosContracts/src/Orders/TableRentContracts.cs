using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Orders;

/// <summary>
/// Bir ürünün tablo-kira ücret modu; null → tenant varsayılanı devralınır.
/// </summary>
public sealed record TableTimeChargeRequest
{
    /// <summary>
    /// EnumDataType rejects integer values that are not defined in TableTimeChargeMode during
    /// validation, because an enum property alone accepts any integer.
    /// </summary>
    [EnumDataType(typeof(TableTimeChargeMode))]
    public TableTimeChargeMode Mode { get; init; }

    /// <summary>
    /// Nullable, so the request can be sent without a product.
    /// </summary>
    public Guid? ProductId { get; init; }
}

/// <summary>
/// Cihaz bootstrap cevabının tablo-kira alanı; ürün bazlı istisnalar bu alanda yoktur.
/// </summary>
public sealed record TableRentSettingsDto(bool Enabled);

/// <summary>Tenant masa kira ayarları.</summary>
public sealed record TableRentSettingsRequest
{
    public bool Enabled { get; init; }
}
