/*
 * Builds pre-order lines for a reserved table and holds the timing rules and set-price split used
 * with them. ReservationPreOrderLine validates and rounds its inputs on construction, stores
 * modifier ids as one joined string and is bound to its pre-order by Attach. PreOrderRules decides
 * when a booked reservation's lines go to the kitchen, using only the time the caller passes in.
 * SetPriceDistribution splits a per-person set price over the lines in proportion to price times
 * quantity and pushes the rounding remainder onto one line.
 */
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Floor;

/// <summary>
/// Ayrılmış masa için ön sipariş satırı. Ürün, porsiyon ve modifier'lar için özgün
/// kimlikleri ve miktarı taşır.
/// </summary>
public sealed class ReservationPreOrderLine : Entity
{
    /// <summary>Satır notu üst sınırı.</summary>
    public const int NoteMaxLength = 200;

    private ReservationPreOrderLine()
    {
        ProductName = string.Empty;
    }

    public ReservationPreOrderLine(
        int? slotNo,
        Guid productId,
        string productName,
        Guid? portionId,
        string? portionName,
        decimal quantity,
        IReadOnlyList<Guid> modifierIds,
        string? modifierNames,
        string? note,
        decimal unitPrice,
        decimal? priceOverride,
        bool fromSetMenu,
        string? kitchenStation)
    {
        // Quantity must be above 0 and at most 999: 999 is accepted, while 0 or 1000 throws.
        if (quantity <= 0 || quantity > 999) throw new DomainException("quantity_invalid");
        // A zero or negative slot number is stored as null.
        SlotNo = slotNo is > 0 ? slotNo : null;
        ProductId = productId;
        ProductName = productName;
        PortionId = portionId;
        PortionName = portionName;
        Quantity = MoneyMath.RoundQuantity(quantity);
        // CSV (Guid → string), virgülle ayrılmış.
        ModifierIds = string.Join(',', modifierIds);
        ModifierNames = OptionalText(modifierNames, 300);
        Note = OptionalText(note, NoteMaxLength);
        UnitPrice = MoneyMath.Round(unitPrice);
        PriceOverride = priceOverride is null ? null : MoneyMath.Round(priceOverride.Value);
        FromSetMenu = fromSetMenu;
        KitchenStation = OptionalText(kitchenStation, 40);
    }

    public Guid PreOrderId { get; private set; }
    /// <summary>Oturum slot numarası; pozitif değilse boş.</summary>
    public int? SlotNo { get; private set; }
    public Guid ProductId { get; private set; }
    public string ProductName { get; private set; }
    public Guid? PortionId { get; private set; }
    public string? PortionName { get; private set; }
    public decimal Quantity { get; private set; }
    public string ModifierIds { get; private set; } = string.Empty;
    public string? ModifierNames { get; private set; }
    public string? Note { get; private set; }
    public decimal UnitPrice { get; private set; }
    public decimal? PriceOverride { get; private set; }
    public bool FromSetMenu { get; private set; }
    public string? KitchenStation { get; private set; }
    public int SortOrder { get; private set; }

    /// <summary>
    /// Uses UnitPrice and Quantity only, so PriceOverride does not enter the total, e.g. 12.50 × 3
    /// = 37.50.
    /// </summary>
    public decimal Total => MoneyMath.Round(UnitPrice * Quantity);

    /// <summary>
    /// Reverses the join done in the constructor. An empty string gives an empty list; otherwise
    /// each comma-separated part goes through Guid.Parse.
    /// </summary>
    public IReadOnlyList<Guid> ModifierIdList =>
        string.IsNullOrEmpty(ModifierIds)
            ? Array.Empty<Guid>()
            : ModifierIds.Split(',').Select(Guid.Parse).ToList();

    /// <summary>
    /// Takes the owning pre-order id and the line's position and returns the same instance, so the
    /// call can be chained.
    /// </summary>
    internal ReservationPreOrderLine Attach(Guid preOrderId, int order)
    {
        PreOrderId = preOrderId;
        SortOrder = order;
        return this;
    }
}

/// <summary>
/// Ayrılmış Masa ön sipariş saf kuralları. Store'dan bağımsız; tüm zaman hesapları
/// çağıranın verdiği "şimdiki an"a göre yapılır.
/// </summary>
public static class PreOrderRules
{
    /// <summary>
    /// Mutfağa gönderim anı: randevudan hazırlık süresi kadar önce.
    /// </summary>
    public static DateTimeOffset KitchenSendAt(DateTimeOffset reservedFor, int kitchenLeadMinutes) =>
        reservedFor.AddMinutes(-kitchenLeadMinutes);

    /// <summary>Gönderim penceresi: gönderim anında ve NoShow eşiğinden ÖNCE açıktır.</summary>
    public static bool ShouldSendKitchen(
        ReservationStatus status,
        DateTimeOffset reservedFor,
        int kitchenLeadMinutes,
        int graceMinutes,
        bool hasLines,
        DateTimeOffset? sentAt,
        DateTimeOffset? transferredAt,
        DateTimeOffset now) =>
        status == ReservationStatus.Booked
        && hasLines
        && sentAt is null
        && transferredAt is null
        && now >= KitchenSendAt(reservedFor, kitchenLeadMinutes)
        && now < ReservationRules.NoShowAfter(reservedFor, graceMinutes);

    /// <summary>
    /// Forwards unchanged to SetPriceDistribution.Distribute.
    /// </summary>
    public static IReadOnlyList<SetPriceShare> DistributeSetPrice(
        decimal perPersonPrice,
        IReadOnlyList<(decimal UnitPrice, decimal Quantity)> items) =>
        SetPriceDistribution.Distribute(perPersonPrice, items);
}

/// <summary>Sete düşen bir satırın birim fiyat payı.</summary>
public sealed record SetPriceShare(decimal UnitPrice, decimal? SplitUnitPrice);

/// <summary>
/// Set kişi fiyatını setteki ürünlere dağıtır (Pay = UnitPrice; ilk Split = SplitUnitPrice).
/// </summary>
public static class SetPriceDistribution
{
    /// <summary>
    /// Rounds to two decimals with halves away from zero, e.g. 0.125 becomes 0.13.
    /// </summary>
    private static decimal Round(decimal value) =>
        Math.Round(value, 2, MidpointRounding.AwayFromZero);

    public static IReadOnlyList<SetPriceShare> Distribute(
        decimal perPersonPrice,
        IReadOnlyList<(decimal UnitPrice, decimal Quantity)> items)
    {
        // An empty item list gives an empty result.
        if (items.Count == 0) return Array.Empty<SetPriceShare>();

        var weights = items.Select(i => i.UnitPrice * i.Quantity).ToList();
        var totalWeight = weights.Sum();
        var units = new decimal[items.Count];

        for (var i = 0; i < items.Count; i++)
        {
            // Each line's share is perPersonPrice × weight / totalWeight; when all weights are
            // zero, the price is split equally by line count. The share is then divided by
            // quantity and rounded to a unit price. For example, 100 over (30 × 1, 20 × 2) gives
            // weights 30 and 40 and units 42.86 and 28.57, which add back to 100.00.
            var share = totalWeight > 0
                ? perPersonPrice * weights[i] / totalWeight
                : perPersonPrice / items.Count;
            units[i] = Round(share / items[i].Quantity);
        }

        var result = units.Select(u => new SetPriceShare(u, null)).ToArray();

        // Yuvarlama artığı: tek adetli satır kalan tutarı üstlenir.
        decimal Others(int skip) => Enumerable.Range(0, items.Count)
            .Where(i => i != skip)
            .Sum(i => Round(units[i] * items[i].Quantity));

        // Others(-1) skips no index, so it gives the full rounded sum, and an exact match needs no
        // adjustment.
        if (Others(-1) == perPersonPrice) return result;

        // Working from the end, the last single-quantity line whose remainder is not negative
        // absorbs the difference. For example, three lines of 10 × 1 at 100 give 33.33 each,
        // summing to 99.99, so the last line gets 100 − 66.66 = 33.34.
        for (var i = items.Count - 1; i >= 0; i--)
        {
            if (items[i].Quantity != 1) continue;
            var rest = perPersonPrice - Others(i);
            if (rest >= 0)
            {
                result[i] = new SetPriceShare(rest, null);
                return result;
            }
        }

        // Tek adetli satır yoksa: son çok adetli satırın bir adedine ayrı birim fiyat.
        var last = items.Count - 1;
        // Example: a single line of quantity 3 at 100 gives a unit of 33.33 and a sum of 99.99.
        // The split unit is then 100 − 0 − 66.66 = 33.34, so two units sell at 33.33 and one at
        // 33.34.
        var lq = items[last].Quantity;
        if (lq > 1)
        {
            var splitUnit = perPersonPrice - Others(last) - Round(units[last] * (lq - 1));
            if (splitUnit >= 0)
                result[last] = new SetPriceShare(units[last], splitUnit);
        }

        // If neither adjustment applies, the rounded shares are returned as they are and may not
        // add up to the set price.
        return result;
    }
}
