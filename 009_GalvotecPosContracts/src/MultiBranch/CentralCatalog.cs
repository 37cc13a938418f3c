using System.Text.Json.Serialization;

namespace Galvotec.Pos.Contracts.MultiBranch;

/// <summary>
/// A modifier group in the central menu — e.g. "Add-ons" with Extra cheese / Bacon ($2.00).
/// A product binds to whole groups via <see cref="CentralProduct.ModifierGroupIds"/>,
/// mirroring how an outlet's POS wires its own product-modifier joins.
/// </summary>
public sealed record CentralModifierGroup
{
    /// <summary>Stable across restaging — modifier rows reference stable IDs.</summary>
    public required Guid Id { get; init; }

    /// <summary>Display name, e.g. "Add-ons", "Sides", "Sauces".</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Minimum selections the cashier must take before adding (0 = optional).</summary>
    public int MinSelect { get; init; }

    /// <summary>0 = unlimited, mirroring the POS modifier-group "Max" convention.</summary>
    public int MaxSelect { get; init; }

    /// <summary>
    /// Orders groups on a product's modifier panel. Equal values carry no tie-break here, so a
    /// stable order needs distinct values per product.
    /// </summary>
    public int SortOrder { get; init; }

    /// <summary>The choices inside this group, Extra / Remove flagged by Kind.</summary>
    public List<CentralModifier> Modifiers { get; init; } = new();
}

/// <summary>
/// One orderable modifier — e.g. "Extra cheese" with a $2.00 price delta, mirroring
/// <c>KitchenModifierSnapshot</c> over the wire: the price field is
/// <see cref="PriceDelta"/>, optional, defaulting to zero.
/// </summary>
public sealed record CentralModifier
{
    /// <summary>Unique within the owning group.</summary>
    public required Guid Id { get; init; }

    /// <summary>Display name, e.g. "Extra cheese", "No onion", "Jalapeño".</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Whether this is an Extra (add, with a price delta) or a Remove (strip — zero until a
    /// POS adds per-kind pricing) (see <see cref="ModifierKind"/>).
    /// </summary>
    public ModifierKind Kind { get; init; } = ModifierKind.Extra;

    /// <summary>
    /// How much this choice adds to the line — e.g. Extra cheese ($2.00). Optional on the
    /// wire: omit it (or send zero) for a free option, such as Remove onion.
    /// </summary>
    public decimal PriceDelta { get; init; }

    /// <summary>
    /// Orders choices inside the owning group only; values need not be unique across groups.
    /// </summary>
    public int SortOrder { get; init; }
}

/// <summary>
/// A sizing option for a product — e.g. Small / Medium / Large — carrying its own absolute
/// price. A product with no portions falls back to <see cref="CentralProduct.Price"/>.
/// </summary>
public sealed record CentralPortion
{
    /// <summary>
    /// Stable across restaging — sales history references the portion it was sold in
    /// (<c>sales_line.portion_id</c>). The product mirror regenerates ids on each sync;
    /// the central catalog must not, or offline replay would orphan its FKs.
    /// </summary>
    public required Guid Id { get; init; }

    /// <summary>Display name, e.g. "Small", "Medium", "Large", "6-piece", "12-piece".</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>The absolute price for the product at this portion.</summary>
    public decimal Price { get; init; }

    /// <summary>
    /// Orders size options for display, for example Small before Large. The price is independent of
    /// this order, so a larger portion is not assumed to cost more.
    /// </summary>
    public int SortOrder { get; init; }
}

/// <summary>
/// Per-channel price for a product or one of its portions. On the POS a
/// <c>ProductPortionPrice</c> row's <c>PortionId = null</c> means the parent product's
/// <see cref="CentralProduct.Price"/>; the central wire rule is presence-based — absent
/// <see cref="CentralProduct.ChannelPrices"/> entirely preserves the cached-counter
/// fallback for snapshots from older PosCentral.
/// </summary>
public sealed record CentralChannelPrice
{
    /// <summary>
    /// Null = applies to the parent product's <see cref="CentralProduct.Price"/>;
    /// non-null = applies to that product <see cref="CentralPortion"/>.<see cref="CentralPortion.Id"/>.
    /// </summary>
    public Guid? PortionId { get; init; }

    /// <summary>
    /// Selects which price slot this row covers; pair it with PortionId, since one product can
    /// carry a row per channel for its own price and for each portion.
    /// </summary>
    public OrderType Channel { get; init; }

    /// <summary>
    /// Absolute price for this channel, not a delta on the product or portion price; replaces that
    /// slot's price for this channel.
    /// </summary>
    public decimal Price { get; init; }
}

/// <summary>
/// A product in the central menu, fully self-contained — category and tax rate are referenced
/// by their central ids and their display data is keyed off the snapshot's category/tax lists,
/// so a branch can render the item without the central back office being browsable.
/// </summary>
public sealed record CentralProduct
{
    /// <summary>Stable across deployments — sales history references this id.</summary>
    public required Guid Id { get; init; }

    /// <summary>References <see cref="CentralCategory.Id"/> on the same response.</summary>
    public required Guid CategoryId { get; init; }

    /// <summary>References <see cref="CentralTaxRate.Id"/> on the same response.</summary>
    public required Guid TaxRateId { get; init; }

    /// <summary>
    /// Defaults to an empty string rather than null, so a product sent without a name still
    /// deserializes and renders as a blank label.
    /// </summary>
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Nullable and not written to the wire as a null-skipped field, so a null value serializes as
    /// an explicit null, unlike ExtraStations and ChannelPrices.
    /// </summary>
    public string? Description { get; init; }

    /// <summary>Current sale price.</summary>
    public decimal Price { get; init; }

    /// <summary>1D barcode; loose-pack POS scanning resolves through this field.</summary>
    public string? Barcode { get; init; }

    /// <summary>Cashier-friendly shortcode for waiter-entry typing fallback.</summary>
    public string? ShortCode { get; init; }

    /// <summary>
    /// Kitchen station tag (e.g. "Hot", "Cold", "Bar"). KDS routing reads
    /// this on the branch side.
    /// </summary>
    public string? KitchenStation { get; init; }

    /// <summary>True when the cashier types the price at scan time (no fixed central price).</summary>
    public bool IsOpenPrice { get; init; }

    /// <summary>
    /// Display order within the category. The ties between equal values are left to the consumer,
    /// since the record imposes no uniqueness.
    /// </summary>
    public int SortOrder { get; init; }

    /// <summary>Inactive rows are filtered out of the snapshot — DTO exposes the field for completeness.</summary>
    public bool IsActive { get; init; } = true;

    /// <summary>
    /// Portions for this product. Empty when this product has no sizing (a fixed-price item);
    /// non-empty products priced via their portions, overriding <see cref="Price"/>.
    /// </summary>
    public List<CentralPortion> Portions { get; init; } = new();

    /// <summary>
    /// The modifier groups offered on this product — each resolves against the snapshot's
    /// <see cref="CentralCatalogResponse.ModifierGroups"/> by <see cref="CentralModifierGroup.Id"/>,
    /// and a product with none gets no modifier panel. Empty for a branch that has not opted in
    /// to modifiers (see <see cref="CentralCatalogResponse.ModifiersEnabled"/>).
    /// </summary>
    public List<Guid> ModifierGroupIds { get; init; } = new();

    /// <summary>
    /// Kitchen stations beyond <see cref="KitchenStation"/> — the POS <c>ProductStation</c>
    /// secondary join, <see cref="KitchenStation"/> staying the primary tag. Omitted from
    /// the wire when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? ExtraStations { get; init; }

    /// <summary>
    /// Per-channel prices (see <see cref="CentralChannelPrice"/>).
    /// <para>
    /// <b>Presence beats emptiness.</b> <c>null</c> (omitted from the wire) means the snapshot
    /// came from an older PosCentral that predates the per-channel price matrix: the branch must
    /// fall back to the cached-counter prices. <b>Any</b> <c>List&lt;CentralChannelPrice&gt;</c>
    /// instance — including an empty list — means "the server decided this product is
    /// channel-priced; the rows in this list are the only source of truth", so a branch replaces
    /// any prior rows for this product whenever the snapshot's <c>ChannelPrices</c> is non-null,
    /// even if the new list is empty.
    /// </para>
    /// <para>
    /// Implementations must translate <c>null</c> to "absent the field" and a non-null list to
    /// "authoritative full set, possibly empty" rather than re-deriving either from the other.
    /// </para>
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<CentralChannelPrice>? ChannelPrices { get; init; }
}
