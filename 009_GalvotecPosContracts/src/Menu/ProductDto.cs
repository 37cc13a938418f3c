using System.Text.Json.Serialization;

namespace Galvotec.Pos.Contracts.Menu;

/// <summary>
/// Wire contract for one sellable product. Optional members default to null or Piece, so a payload
/// that omits them still deserializes with the older single-station, count-based behaviour.
/// </summary>
public sealed record ProductDto(
    Guid Id,
    Guid CategoryId,
    string Name,
    string Description,
    decimal Price,
    Guid TaxRateId,
    decimal TaxRatePercent,
    string Barcode,
    string ShortCode,
    string KitchenStation,
    bool IsOpenPrice,
    int SortOrder,
    bool IsActive,
    IReadOnlyList<PortionDto> Portions,
    IReadOnlyList<Guid> ModifierGroupIds,
    string? ImageUrl = null,
    // v33 — 86'd (sold-out) fields. Null when not sold out. A non-null SoldOutAt
    // means the product is hidden from the client ordering view; SoldOutBy and
    // SoldOutSource are the manual-revert / audit breadcrumb the cloud returns
    // verbatim from the PC Center's sold-out write.
    DateTimeOffset? SoldOutAt = null,
    string? SoldOutBy = null,
    ProductSoldOutSource? SoldOutSource = null,
    // v33 — Hybrid LWW: wall-clock the product's 86 state last changed, used by
    // the LWW merge in ProductCatalogSyncApplier.
    DateTimeOffset? AvailabilityChangedAt = null,
    // v34 — UNIT vs WEIGHED. A per-kg (WEIGHED) product shows a grams keypad at
    // sale instead of a quantity; UNIT is the pre-v34 count-based behaviour.
    ProductSaleUnit SaleUnit = ProductSaleUnit.Piece,
    // v35 — the scale PLU, the barcode an in-scale printout embeds. Null for UNIT
    // products and for WEIGHED products not yet on a scale.
    string? ScalePlu = null,
    // v38 — Comma-separated extra kitchen stations, parsed into a list;
    // empty/null for products with no extras, so the merged station queue and
    // non-merged station scoping behave exactly as before.
    IReadOnlyList<string>? ExtraStations = null,
    // v48 — per-channel price overrides keyed by Portion (null/absent = single placeholder
    // portion). read back on sync/GET; the sale-time resolver lands separately.
    IReadOnlyList<ProductChannelPriceDto>? ChannelPrices = null)
{
    // v34 — derived, render-only convenience; the serialized payload carries the
    // authoritative SaleUnit / ScalePlu so this is ignored wire-wise.
    [JsonIgnore]
    public bool IsWeighed => SaleUnit == ProductSaleUnit.Kilogram;
}
