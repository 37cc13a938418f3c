/*
 * Holds four ready-made starter menus as immutable records of categories and their priced
 * products, each category built by the helper C from name and price pairs. All lists them in a
 * fixed order, Find looks one up by key, and ToRequest copies a template's names, colors and
 * prices into a MenuBulkRequest for bulk creation. PriceText formats a price for display using
 * Turkish culture.
 */
using System.Globalization;

namespace Galvotec.Pos.Contracts.Menu;

/// <summary>
/// Başlangıç şablonu: bir kategori + içindeki ürünler.
/// </summary>
public sealed record MenuTemplateCategory(
    string Name,
    string Color,
    IReadOnlyList<MenuTemplateProduct> Products);

/// <summary>
/// One sample product with its price; nothing here checks the name or the price.
/// </summary>
public sealed record MenuTemplateProduct(string Name, decimal Price);

/// <summary>
/// Hazır menü şablonu: anahtar, ad, açıklama, simge ve kategoriler.
/// </summary>
public sealed record MenuTemplate(
    string Key,
    string Name,
    string Description,
    string Glyph,
    IReadOnlyList<MenuTemplateCategory> Categories)
{
    /// <summary>
    /// Adds up the product counts of all categories, so Cafe gives 10 + 7 + 5 + 4 + 3 = 29 and a
    /// template with no categories gives 0.
    /// </summary>
    public int ProductCount => Categories.Sum(c => c.Products.Count);
}

/// <summary>
/// Hazır menü şablonları: kategoriler, içindeki ürünler ve örnek fiyatlarla.
/// Sırayla Kafe / Restoran / Döner-fast food / Pastane.
/// </summary>
public static class MenuTemplates
{
    /// <summary>
    /// Turns name and price tuples into a category with a materialized product list; integer
    /// literals such as 25 convert implicitly to decimal inside the tuples, and calling it with no
    /// tuples gives an empty category.
    /// </summary>
    private static MenuTemplateCategory C(
        string name, string color, params (string Name, decimal Price)[] products) =>
        new(name, color, products.Select(p => new MenuTemplateProduct(p.Name, p.Price)).ToList());

    /// <summary>
    /// The first argument, "kafe", is the key that Find matches; the fourth is the display glyph
    /// passed to Glyph.
    /// </summary>
    public static readonly MenuTemplate Cafe = new(
        "kafe", "Kafe", "Sıcak ve soğuk içecekler, kahvaltı, tatlı, atıştırmalık", "\uEC32",
        new List<MenuTemplateCategory>
        {
            C("Sıcak İçecekler", "#6D4C41",
                ("Çay", 25), ("Fincan çay", 40), ("Türk kahvesi", 90), ("Espresso", 90),
                ("Americano", 110), ("Latte", 130), ("Cappuccino", 130), ("Filtre kahve", 110),
                ("Sıcak çikolata", 130), ("Bitki çayı", 70)),
            C("Soğuk İçecekler", "#1565C0",
                ("Su", 20), ("Ayran", 40), ("Soda", 40), ("Kola", 70),
                ("Limonata", 90), ("Ice latte", 140), ("Taze portakal suyu", 120)),
            C("Kahvaltı", "#F9A825",
                ("Serpme kahvaltı (2 kişilik)", 900), ("Menemen", 180), ("Omlet", 160),
                ("Kaşarlı tost", 150), ("Simit tabağı", 180)),
            C("Tatlılar", "#AD1457",
                ("Cheesecake", 180), ("Brownie", 160), ("Sufle", 170), ("Tiramisu", 180)),
            C("Atıştırmalık", "#2E7D32",
                ("Patates kızartması", 120), ("Sandviç", 190), ("Kruvasan", 110)),
        });

    /// <summary>
    /// Five categories with 3 + 5 + 3 + 3 + 5 = 19 products under the key "restoran".
    /// </summary>
    public static readonly MenuTemplate Restaurant = new(
        "restoran", "Restoran", "Çorba, ana yemek, salata, tatlı ve içecekler", "\uE8D2",
        new List<MenuTemplateCategory>
        {
            C("Çorbalar", "#8D6E63",
                ("Mercimek çorbası", 90), ("Ezogelin çorbası", 90), ("Tavuk suyu çorba", 100)),
            C("Ana Yemekler", "#C62828",
                ("Izgara köfte", 380), ("Tavuk şiş", 340), ("Adana kebap", 420),
                ("Karışık ızgara", 650), ("Etli kuru fasulye", 250)),
            C("Salatalar", "#2E7D32",
                ("Çoban salata", 120), ("Mevsim salata", 140), ("Sezar salata", 220)),
            C("Tatlılar", "#AD1457",
                ("Sütlaç", 130), ("Künefe", 220), ("Baklava", 220)),
            C("İçecekler", "#1565C0",
                ("Su", 20), ("Ayran", 40), ("Kola", 70), ("Şalgam", 50), ("Çay", 25)),
        });

    /// <summary>
    /// Five categories with 17 products under the key "doner".
    /// </summary>
    public static readonly MenuTemplate FastFood = new(
        "doner", "Döner / fast food", "Döner, burger, yan ürün, menüler ve içecekler",
        "\uE7BF",
        new List<MenuTemplateCategory>
        {
            C("Dönerler", "#EF6C00",
                ("Tavuk döner dürüm", 180), ("Et döner dürüm", 280), ("İskender", 420),
                ("Tavuk döner porsiyon", 260), ("Et döner porsiyon", 380)),
            C("Burger", "#C62828",
                ("Hamburger", 260), ("Cheeseburger", 290), ("Tavuk burger", 240)),
            C("Yan Ürünler", "#F9A825",
                ("Patates kızartması", 100), ("Soğan halkası", 110), ("Çıtır tavuk", 200)),
            C("Menüler", "#6A1B9A",
                ("Dürüm menü", 260), ("Burger menü", 340)),
            C("İçecekler", "#1565C0",
                ("Ayran", 40), ("Kola", 70), ("Su", 20), ("Şalgam", 50)),
        });

    /// <summary>
    /// Four categories with 17 products under the key "pastane".
    /// </summary>
    public static readonly MenuTemplate Patisserie = new(
        "pastane", "Pastane", "Pasta, tatlı, unlu mamul ve içecekler", "\uED55",
        new List<MenuTemplateCategory>
        {
            C("Pastalar", "#AD1457",
                ("Yaş pasta (dilim)", 160), ("Çikolatalı pasta (dilim)", 170),
                ("Doğum günü pastası (6 kişilik)", 950)),
            C("Tatlılar", "#6D4C41",
                ("Ekler", 60), ("Profiterol", 170), ("Trileçe", 150), ("Kazandibi", 130)),
            C("Unlu Mamuller", "#F9A825",
                ("Poğaça", 40), ("Açma", 40), ("Simit", 25), ("Kurabiye (100 g)", 80),
                ("Börek (porsiyon)", 120)),
            C("İçecekler", "#1565C0",
                ("Çay", 25), ("Türk kahvesi", 90), ("Su", 20), ("Ayran", 40),
                ("Taze portakal suyu", 120)),
        });

    /// <summary>
    /// Static field initializers run in textual order, so this list must stay below the four
    /// template fields; placed above them, it would capture null entries.
    /// </summary>
    public static readonly IReadOnlyList<MenuTemplate> All = new List<MenuTemplate>
    {
        Cafe, Restaurant, FastFood, Patisserie,
    };

    /// <summary>
    /// Compares keys ordinally and ignores case, so "KAFE" finds Cafe; a null or unknown key
    /// matches no template and yields null.
    /// </summary>
    public static MenuTemplate? Find(string? key) =>
        All.FirstOrDefault(t => string.Equals(t.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Şablonu toplu oluşturma isteğine çevirir.
    /// </summary>
    public static MenuBulkRequest ToRequest(MenuTemplate template) =>
        new()
        {
            Categories = template.Categories.Select(c => new MenuBulkCategory
            {
                Name = c.Name,
                Color = c.Color,
                Products = c.Products.Select(p => new MenuBulkProduct
                {
                    Name = p.Name,
                    Price = p.Price,
                }).ToList(),
            }).ToList(),
        };

    /// <summary>
    /// The "0.##" format shows at most two decimals and drops trailing zeros, and tr-TR uses a
    /// comma as the decimal separator, so 90 gives "90" and 12.5 gives "12,5".
    /// </summary>
    public static string PriceText(decimal price) =>
        price.ToString("0.##", CultureInfo.GetCultureInfo("tr-TR"));
}
