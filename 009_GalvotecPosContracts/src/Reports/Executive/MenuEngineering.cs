/*
 * Sorts sold products into four classes by comparing each product's share of total quantity with
 * 70% of an equal share, and its unit profit with the quantity-weighted mean unit profit. Classify
 * returns an unsuccessful result with an empty map when too few products qualify; Name and
 * Description turn a class into Turkish display text.
 */
namespace Galvotec.Pos.Contracts.Reports.Executive;

/// <summary>
/// Menü mühendisliği: ürün bazlı popülerlik ve kârlılık sınıflaması.
/// Popülerlik eşiği %70 × eşit pay; kârlılık eşiği satış adediyle ağırlıklı ortalama birim kâr.
/// Maliyeti (birim kârı) olmayan ya da satılmamış ürünler sınıflanmaz.
/// </summary>
public static class MenuEngineering
{
    /// <summary>Popülerlik eşiği çarpanı (%70 × eşit pay).</summary>
    public const decimal PopularityFactor = 0.7m;
    /// <summary>n&lt;4 ile yanılsamalı sınıf üretilmez.</summary>
    public const int MinItems = 4;

    public static MenuEngineeringResult Classify(IEnumerable<MenuEngineeringItem> items)
    {
        // Products with no unit profit or a quantity of zero or less are dropped, so they are
        // absent from the map rather than classed.
        var valid = items.Where(i => i.UnitProfit is not null && i.Quantity > 0).ToList();
        var map = new Dictionary<Guid, MenuClass>();
        if (valid.Count < MinItems)
            return new MenuEngineeringResult(false, "Menü mühendisliği için maliyeti (reçetesi) olan en az 4 satılan ürün gerekir.", 0, 0, map);

        decimal totalQty = valid.Sum(i => i.Quantity);
        decimal totalMargin = valid.Sum(i => i.Quantity * i.UnitProfit!.Value);
        decimal popularity = totalQty > 0 ? totalMargin / totalQty : 0;
        // This threshold is in percent: with 5 valid products it is 14, so a product needs at
        // least 14% of the total quantity to count as popular.
        decimal threshold = 70.0m / valid.Count;

        foreach (var i in valid)
        {
            bool popular = totalQty > 0 && (i.Quantity / totalQty) * 100 >= threshold;
            // The comparison is against the weighted mean from above, e.g. profits 10 and 4 sold 1
            // and 3 times give (10+12)/4 = 5.5.
            bool profitable = i.UnitProfit!.Value >= popularity;
            // A repeated ProductId overwrites its earlier entry.
            map[i.ProductId] = popular
                ? (profitable ? MenuClass.Star : MenuClass.Plowhorse)
                : (profitable ? MenuClass.Puzzle : MenuClass.Dog);
        }
        return new MenuEngineeringResult(true, null, Math.Round(threshold, 2), Math.Round(popularity, 2), map);
    }

    public static string Name(MenuClass c) => c switch
    {
        MenuClass.Star => "Yıldız",
        MenuClass.Plowhorse => "At",
        MenuClass.Puzzle => "Bilmece",
        MenuClass.Dog => "Köpek",
        _ => "Sınıflanmadı"
    };

    public static string Description(MenuClass c) => c switch
    {
        MenuClass.Star => "Çok satan + kârlı: koruyun, öne çıkarın.",
        MenuClass.Plowhorse => "Çok satan ama düşük kâr: fiyatı ya da maliyeti gözden geçirin.",
        MenuClass.Puzzle => "Az satan ama kârlı: menüde öne alın, önerin.",
        MenuClass.Dog => "Az satan + düşük kâr: menüden çıkarmayı düşünün.",
        _ => "Maliyet (reçete) girilmediği için sınıflanamadı."
    };
}
