/*
 * Holds a menu product with its price, portions, per-channel prices, modifier group links, kitchen
 * stations, weighing settings and sold-out state. Collections are private lists exposed read-only.
 * The methods that change them validate the whole input first, then remove entries missing from it
 * and add or update the rest. Prices pass through ValidatePrice, which rejects negatives and
 * rounds. Availability changes go through Touch, which returns a stamp that never moves backwards,
 * so callers can use it as a version.
 */
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;

namespace Galvotec.Pos.Core.Menu;

public sealed class Product : Entity
{
    /// <summary>
    /// These lists are exposed read-only through Portions, ModifierGroups and ChannelPrices, and
    /// the methods below are what add and remove their entries.
    /// </summary>
    private readonly List<ProductPortion> _portions = new();
    private readonly List<ProductModifierGroup> _modifierGroups = new();
    private readonly List<ProductChannelPrice> _channelPrices = new();

    public string Name { get; private set; } = string.Empty;

    private Product() { Name = string.Empty; } // EF Core

    public Product(
        Guid categoryId, string name, decimal price, Guid taxRateId, int sortOrder = 0)
    {
        CategoryId = categoryId;
        TaxRateId = taxRateId;
        Name = RequireText(name, "name_required", 100);
        Price = ValidatePrice(price);
        SortOrder = sortOrder;
        // New products start active, and sortOrder is stored without any range check.
        IsActive = true;
    }

    public Guid CategoryId { get; private set; }
    public string? Description { get; private set; }
    public decimal Price { get; private set; }
    public Guid TaxRateId { get; private set; }
    public string? Barcode { get; private set; }
    public string? ShortCode { get; private set; }
    public string? KitchenStation { get; private set; }

    /// <summary>
    /// Primary dışındaki diğer istasyonlar — virgül değil, "|" ile ayrılır.
    /// </summary>
    public string? ExtraStations { get; private set; }

    /// <summary>
    /// PrintStation.Name altkümesi; Primary dahil. Boş liste → (null, null).
    /// </summary>
    public void SetStations(IEnumerable<string> stations)
    {
        (KitchenStation, ExtraStations) = StationList.Split(stations);
    }

    public bool IsOpenPrice { get; private set; }
    public int SortOrder { get; private set; }
    public bool IsActive { get; private set; }
    public string? ImageUrl { get; private set; }

    public void SetImage(string? imageUrl)
    {
        var url = OptionalText(imageUrl, 500);
        // Accepts absolute http or https URLs, with the scheme matched case-insensitively, or a
        // path starting exactly with "/api/". Anything else throws, while a null result from
        // OptionalText clears the image.
        if (url is not null
            && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("/api/", StringComparison.Ordinal))
            throw new DomainException("validation_failed");
        ImageUrl = url;
    }

    // ---- Anlık tükendi ----
    public DateTimeOffset? SoldOutAt { get; private set; }
    public string? SoldOutBy { get; private set; }
    public ProductSoldOutSource? SoldOutSource { get; private set; }

    public DateTimeOffset? AvailabilityChangedAt { get; private set; }

    public DateTimeOffset MarkSoldOut(DateTimeOffset now, string? by, ProductSoldOutSource source)
    {
        // Only active products can be marked sold out, whereas MarkAvailable has no such check.
        if (!IsActive) throw new DomainException("product_inactive");
        SoldOutAt = now;
        var name = by?.Trim();
        // The name is trimmed, a blank name becomes null, and anything over 60 characters keeps
        // its first 60.
        SoldOutBy = string.IsNullOrEmpty(name) ? null : name.Length > 60 ? name[..60] : name;
        SoldOutSource = source;
        return Touch(now);
    }

    public DateTimeOffset MarkAvailable(DateTimeOffset now)
    {
        SoldOutAt = null;
        SoldOutBy = null;
        SoldOutSource = null;
        return Touch(now);
    }

    private DateTimeOffset Touch(DateTimeOffset now)
    {
        // If the clock reads the same as or earlier than the last stamp, the stamp moves 1 ms past
        // it. For example, a last stamp of 12:00:00.000 with now at 11:59:58 gives 12:00:00.001.
        var stamp = AvailabilityChangedAt is { } prev && now <= prev
            ? prev.AddMilliseconds(1)
            : now;                      // saat geri çekilse de sürüm ASLA geri gitmez
        AvailabilityChangedAt = stamp;
        return stamp;
    }

    public IReadOnlyList<ProductPortion> Portions => _portions;
    public IReadOnlyList<ProductModifierGroup> ModifierGroups => _modifierGroups;
    public IReadOnlyList<ProductChannelPrice> ChannelPrices => _channelPrices;

    /// <summary>
    /// Kanala göre fiyat. Eşleşme yoksa null — çağıran ürünün normal fiyatına düşer.
    /// </summary>
    public decimal? ChannelPriceFor(OrderType channel, Guid? portionId) =>
        _channelPrices.FirstOrDefault(c => c.Channel == channel && c.PortionId == portionId)?.Price;

    /// <summary>
    /// Kanal fiyatlarını eksiksiz set olarak yazar. Verilen kümede
    /// OLMAYAN kanal fiyatı silinir. Portion kimliği bu ürüne ait olmalı.
    /// </summary>
    public void SetChannelPrices(IEnumerable<(Guid? PortionId, OrderType Channel, decimal Price)> prices)
    {
        var incoming = prices.ToList();
        // Only the delivery and takeaway order types may carry their own price; any other type
        // rejects the whole set before anything changes.
        if (incoming.Any(p => p.Channel is not (OrderType.Delivery or OrderType.TakeAway)))
            throw new DomainException("validation_failed");
        // Each (portion, channel) pair may appear only once, so two entries for (null, Delivery)
        // reject the whole set.
        if (incoming.Select(p => (p.PortionId, p.Channel)).Distinct().Count() != incoming.Count)
            throw new DomainException("validation_failed");
        // Every given portion Id must already belong to this product, so portions need to be
        // synced before their channel prices.
        if (incoming.Any(p => p.PortionId is { } id && _portions.All(x => x.Id != id)))
            throw new DomainException("portion_invalid");

        // Verilen kümede olmayan kanal fiyatı silinir
        _channelPrices.RemoveAll(c => !incoming.Any(p =>
            p.PortionId == c.PortionId && p.Channel == c.Channel));

        foreach (var (portionId, channel, price) in incoming)
        {
            var normalized = ValidatePrice(price);
            var existing = _channelPrices.FirstOrDefault(c =>
                c.PortionId == portionId && c.Channel == channel);
            // A matching pair keeps its existing row and only changes Price, while a new pair gets
            // a new row tied to this product's Id.
            if (existing is null)
                _channelPrices.Add(new ProductChannelPrice(Id, portionId, channel, normalized));
            else
                existing.Price = normalized;
        }
    }

    public void ScaleChannelPrices(Func<decimal, decimal> change)
    {
        foreach (var channelPrice in _channelPrices)
            channelPrice.Price = ValidatePrice(change(channelPrice.Price));
    }

    public void Update(
        Guid categoryId, string name, string? description, decimal price, Guid taxRateId,
        string? barcode, string? shortCode, string? kitchenStation,
        bool isOpenPrice, int sortOrder, bool isActive)
    {
        CategoryId = categoryId;
        Name = RequireText(name, "name_required", 100);
        Description = OptionalText(description, 500);
        Price = ValidatePrice(price);
        TaxRateId = taxRateId;
        Barcode = OptionalText(barcode, 50);
        ShortCode = OptionalText(shortCode, 20);
        // Update writes only the primary station and leaves ExtraStations as it was. SetStations
        // is the method that sets both.
        KitchenStation = OptionalText(kitchenStation, 40);
        IsOpenPrice = isOpenPrice;
        SortOrder = sortOrder;
        IsActive = isActive;
    }

    // ---- Ölçülü satış (PLU) ----
    public ProductSaleUnit SaleUnit { get; private set; }
    public bool IsWeighed => SaleUnit == ProductSaleUnit.Kilogram;
    public string? ScalePlu { get; private set; }

    public void SetWeighing(ProductSaleUnit saleUnit, string? scalePlu)
    {
        if (!Enum.IsDefined(saleUnit)) throw new DomainException("validation_failed");

        SaleUnit = saleUnit;
        ScalePlu = NormalizePlu(scalePlu);
    }

    public static string? NormalizePlu(string? plu)
    {
        var value = plu?.Trim();
        if (string.IsNullOrEmpty(value)) return null;

        // Up to six ASCII digits are allowed, and then leading zeros are dropped. For example, "
        // 00420 " becomes "420", while "000" ends up empty and throws, as does "1234567".
        if (value.Length > 6 || !value.All(char.IsAsciiDigit))
            throw new DomainException("validation_failed");
        value = value.TrimStart('0');
        return value.Length == 0 ? throw new DomainException("validation_failed") : value;
    }

    /// <summary>
    /// Deactivation leaves the sold-out fields as they are.
    /// </summary>
    public void Deactivate() => IsActive = false;

    public ProductPortion AddPortion(string name, decimal price, int sortOrder = 0)
    {
        // The portion's price is validated and rounded here because ProductPortion stores it as
        // given.
        var p = new ProductPortion(Id, name, ValidatePrice(price), sortOrder);
        _portions.Add(p);
        return p;
    }

    /// <summary>
    /// Porsiyon setini <paramref name="portions"/> ile eksiksiz eşitler: Id'siz
    /// eklenir, Id'li yerlerinde güncellenir, listede olmayanlar (ve onlara ait
    /// kanal fiyatları) silinir.
    /// Geri dönüş değeri verilen sırayla aynı porsiyonlar.
    /// </summary>
    public IReadOnlyList<ProductPortion> SyncPortions(
        IEnumerable<(Guid? Id, string Name, decimal Price, int SortOrder)> portions)
    {
        var incoming = portions.ToList();
        var keepIds = incoming.Where(p => p.Id is not null).Select(p => p.Id!.Value).ToHashSet();

        // Any current portion whose Id is not in the input is removed along with its channel
        // prices. Product-level prices, which have a null PortionId, survive.
        _portions.RemoveAll(p => !keepIds.Contains(p.Id));
        _channelPrices.RemoveAll(c => c.PortionId is { } id && !keepIds.Contains(id));

        var result = new List<ProductPortion>(incoming.Count);
        foreach (var (id, pName, price, sortOrder) in incoming)
        {
            // An Id that matches no remaining portion is treated like a new entry and gets a new
            // portion from AddPortion, rather than raising an error.
            var p = id is null ? null : _portions.FirstOrDefault(x => x.Id == id.Value);
            if (p is null)
                p = AddPortion(pName, price, sortOrder);
            else
                p.Update(pName, ValidatePrice(price), sortOrder);
            result.Add(p);
        }
        return result;
    }

    public void SetModifierGroups(IEnumerable<Guid> modifierGroupIds)
    {
        // Distinct keeps first occurrences in order, and each group's SortOrder becomes its index.
        // For example, [A, B, A, C] gives A 0, B 1 and C 2.
        var ids = modifierGroupIds.Distinct().ToList();
        // Groups missing from the list are removed before existing ones are renumbered and new
        // ones are added.
        _modifierGroups.RemoveAll(x => !ids.Contains(x.ModifierGroupId));
        for (var i = 0; i < ids.Count; i++)
        {
            var existing = _modifierGroups.FirstOrDefault(x => x.ModifierGroupId == ids[i]);
            if (existing is null) _modifierGroups.Add(new ProductModifierGroup(Id, ids[i], i));
            else existing.SortOrder = i;
        }
    }

    private static decimal ValidatePrice(decimal price)
    {
        // Zero is accepted and only negatives throw. The result is rounded by MoneyMath.Round.
        if (price < 0) throw new DomainException("price_invalid");
        return MoneyMath.Round(price);
    }
}

/// <summary>
/// Per-channel price row whose Price has an internal setter, so Product's SetChannelPrices and
/// ScaleChannelPrices can change it in place while other assemblies can only read it.
/// </summary>
public sealed class ProductChannelPrice : Entity
{
    private ProductChannelPrice() { } // EF

    internal ProductChannelPrice(Guid productId, Guid? portionId, OrderType channel, decimal price)
    {
        ProductId = productId;
        PortionId = portionId;
        Channel = channel;
        Price = price;
    }

    public Guid ProductId { get; private set; }
    public Guid? PortionId { get; private set; }
    public OrderType Channel { get; private set; }
    public decimal Price { get; internal set; }
}
