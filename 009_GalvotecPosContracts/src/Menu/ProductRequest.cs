using Galvotec.Pos.Contracts.Common;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Menu
{
    // Catalog add/edit request. No `Id` for add — server assigns. `Stations`
    // is a list because a product can print on multiple stations simultaneously
    // (a "Special Sandwich" printing on both burger + sandwich stations, or a
    // signature drink printing on both coffee bar and blender).
    public sealed record ProductRequest
    {
        /// <summary>
        /// Validated non-empty so the request can never point at the default all-zero category id.
        /// </summary>
        [NotEmptyGuid] public required Guid CategoryId { get; init; }
        /// <summary>
        /// Required plus a minimum length of one rejects a blank name even though the property
        /// defaults to an empty string.
        /// </summary>
        [Required, StringLength(100, MinimumLength = 1)]
        public required string Name { get; init; } = string.Empty;
        [StringLength(500)] public string? Description { get; init; }
        /// <summary>
        /// Zero is accepted, so a free item passes validation; one million is the inclusive upper
        /// bound.
        /// </summary>
        [Range(0, 1000000)] public required decimal Price { get; init; }
        /// <summary>
        /// Like CategoryId, must carry a real tax rate id rather than the default Guid.
        /// </summary>
        [NotEmptyGuid] public required Guid TaxRateId { get; init; }
        [StringLength(50)] public string? Barcode { get; init; }
        // Short code typed at POS when barcode is unavailable (Tier-1
        // "bar kısa kodu"). Kept nullable — legacy POS payloads still decode
        // the same way.
        [StringLength(20)] public string? ShortCode { get; init; }
        // Kitchen station this product prints to (Tier-1: "Mutfak yazızı" /
        // "F2 tuşu cihaz seçimi"). Nullable — POS payloads that pre-date this
        // field still decode the same way.
        [StringLength(40)] public string? KitchenStation { get; init; }
        // Base station list. Nullable (matching KitchenStation) so POS payloads
        // that pre-date the column still decode the same way.
        public List<string>? Stations { get; init; }
        // "Fiyatsız" / manual-entry flag. Non-nullable bool: defaults to
        // false (priced product), and `init` lets payloads that pre-date the
        // field simply not send it.
        public bool IsOpenPrice { get; init; }
        /// <summary>
        /// No validation attribute, so negative sort orders are accepted as sent.
        /// </summary>
        public int SortOrder { get; init; }
        /// <summary>
        /// Defaults to true, so a payload that omits the key creates an active product.
        /// </summary>
        public bool IsActive { get; init; } = true;
        // Per-size price catalog. Empty by default so existing POS payloads
        // (no `Portions` key) still deserialize. Capped at 20 — well above any
        // realistic "Küçük/Orta/Büyük/Extra" count, prevents a typo from
        // creating a pathological payload.
        [CountRange(0, 20)] public List<PortionRequest> Portions { get; init; } = [];
        // Modifier groups. Empty default keeps every existing POS payload
        // working untouched (no `ModifierGroupIds` key in JSON). Capped at 20.
        [CountRange(0, 20)] public List<Guid> ModifierGroupIds { get; init; } = [];
        // Optional menu image URL. Capped at 500 to accommodate long
        // signed/object-storage URLs.
        [StringLength(500)] public string? ImageUrl { get; init; }
        // How this item is sold: a fixed piece combo (default, "Bütün"), priced
        // per kg on the scale ("Kilo"), or an uncounted cut ("Dilme"). Defaults
        // to Whole so every existing POS payload (no `SaleUnit` key) still
        // deserializes. See ProductSaleUnit.
        [EnumDataType(typeof(ProductSaleUnit))]
        public ProductSaleUnit SaleUnit { get; init; } = ProductSaleUnit.Whole;
        // Scale PLU for a Kilo item. Null for non-Kilo items; digits only.
        [StringLength(6)]
        [RegularExpression("^[0-9]*$")]
        public string? ScalePlu { get; init; }
        /// <summary>
        /// Unlike Portions and ModifierGroupIds this list has no empty default, so a payload that
        /// omits it must still supply a list for the count check to pass.
        /// </summary>
        [CountRange(0, 42)] public List<ProductChannelPriceRequest> ChannelPrices { get; init; }
    }
}
