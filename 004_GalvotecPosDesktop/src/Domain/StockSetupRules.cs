/*
 * Suggests how stock is set up for a new menu item from its name alone. A name counts as resale
 * when one of its tokens is in the resale word list and none is in the tagged word list.
 * Otherwise, if a recipe template matches, a recipe is suggested; if not, nothing is set up. Names
 * are folded through MenuIndex.Fold and split into tokens by NameTokens. Every hint and template
 * rule compares whole tokens or token runs, never substrings. Pack sizes are also parsed and named
 * here.
 */
using System.Globalization;
using Galvotec.Pos.Contracts.Inventory;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// Ürün adından stok kurulum seçimi önerir: hazır alınıp satılan ürünler için stok kaydı,
/// bir tarif şablonuyla eşleşenler için tarif.
/// </summary>
public static class StockSetupRules
{
    private const string CoffeeAndTea = "Kahve ve çay";

    private const string MeatAndPoultry = "Et ve tavuk";

    private const string Vegetables = "Sebze";

    private const string Dairy = "Süt ürünleri";

    private const string DryGoods = "Kuru gıda";

    /// <summary>
    /// Words that mark a product as bought and resold as is. They only count when no tagged word is
    /// present.
    /// </summary>
    private static readonly string[] ResaleHints =
    [
        "su", "gazli", "limonata", "boxsu", "meyvesuyu", "ayran",
        "cola", "kola", "fanta", "fuse", "fuze", "buzlu", "komurluk", "komur",
        "bira", "sarap", "bal", "sut", "corabastirma"
    ];

    /// <summary>
    /// Any of these tokens stops a name from being treated as resale, even when a resale hint is
    /// also present.
    /// </summary>
    private static readonly string[] TaggedHints =
    [
        "ekmek", "beyaz", "sivi", "tavukhot", "tavuk", "tavukdonerdurum", "etdoner", "tavukdoner",
        "etdonerdurum", "et", "karides", "benzin", "supsade", "gazyagi", "petsulu", "set",
        "supurge", "etiketli", "barkod", "ete"
    ];

    /// <summary>
    /// Templates are tried in list order, and MatchTemplate takes the first rule that returns true.
    /// Moving an entry can change which recipe a name gets when several rules match it.
    /// </summary>
    private static readonly IReadOnlyList<RecipeTemplate> TemplateList =
    [
        new("donerTopu", "Döner topu",
            static n => n.HasAny("donerton", "donerton", "donerton"),
            A("donerTopu", CoffeeAndTea, 7)),
        new("donerDurum", "Durum döner",
            static n => n.HasAny("durumdoner", "durumdoner", "durumdoner"),
            A("donerTopu", CoffeeAndTea, 18)),
        new("tavukdoner", "Tavuk döner ekmek",
            static n => n.Has("tavukdoner") && !n.HasAny("durumar", "tavukdonerdurum", "etdonerdurum"),
            A("donerTopu", CoffeeAndTea, 9)),
        new("etdoner", "Et döner ekmek",
            static n => n.HasAny("etdoner", "etdoner"),
            A("donerTopu", CoffeeAndTea, 9)),
        new("tavukdonerdurum", "Tavuk döner durum",
            static n => n.Has("tavukdonerdurum") && !n.HasAny("durumar", "durum"),
            A("donerTopu", CoffeeAndTea, 9),
            L("durumEkmek", Dairy, 200)),
        new("etdonerdurum", "Et döner durum",
            static n => n.HasAny("etdonerdurum", "etdoner", "durumar"),
            A("donerTopu", CoffeeAndTea, 9),
            L("durumEkmek", Dairy, 120)),
        new("etDurum", "Et durum",
            static n => n.HasAny("etdurum", "etdurum"),
            A("donerTopu", CoffeeAndTea, 12)),
        new("tavukhot", "Tavuk hot dog",
            static n => n.Has("tavukhot") && !n.HasAny("dondurma"),
            A("hotDogEkmek", CoffeeAndTea, 4)),
        new("supSet", "Süpürge 5 li set",
            static n => n.Has("supurge") && n.HasAny("5li", "5 li", "setbes", "setbes"),
            A("supurgeSopa", MeatAndPoultry, 100), P("supurgeCopPoseti", DryGoods, 1),
            A("suRenkli", Vegetables, 30), A("suBeyaz", Vegetables, 15)),
        new("supBesli", "Süpürge 3 lü set",
            static n => n.Has("supurge") && !n.HasAny("5li", "5li", "setbes", "setbes", "setbes"),
            A("supurgeSopa", MeatAndPoultry, 150), A("sabunSivi", DryGoods, 50),
            A("suRenkli", Vegetables, 40)),
        new("supsade", "Süpürge",
            static n => n.Has("supsade") && !n.HasAny("5li", "5li", "sabun", "setbes", "sabun", "dondurma"),
            A("supurgeSopa", MeatAndPoultry, 150), A("suBeyaz", Vegetables, 10)),
        new("gazyagi", "Gazyağı",
            static n => n.Has("gazyagi") && !n.HasAny("kerosen", "kerosen"),
            P("gazyagiTeneke", DryGoods, 2), A("suBeyaz", Dairy, 40), A("minipetbest", Dairy, 5)),
        new("petsulu", "Benzin sulu pet",
            static n => n.Has("petsulu"),
            P("petSise", Dairy, 2), A("suRenkli", Vegetables, 100), A("folyeBoy", Vegetables, 40),
            L("boncuk", DryGoods, 10)),
        new("supSabun", "Süpürge ve sabun",
            static n => n.Has("sabun") && n.HasAny("sivi", "supurge"),
            A("sabunKalip", DryGoods, 50), A("suBeyaz", Vegetables, 20), L("boncuk", DryGoods, 5)),
        new("benzin", "Benzin",
            static n => n.Has("benzin") && !n.HasAny("gazyagi", "supurge"),
            A("sabunSivi", DryGoods, 70), A("minipetbest", Dairy, 8)),
        new("ayakKabi", "Ayakkabı",
            static n => n.HasAny("ayakkabi", "ayakkabi"),
            A("folyeBoy", Vegetables, 200, 15), L("boncuk", DryGoods, 15)),
        new("karisikSet", "Karışık set",
            static n => n.Has("karisik") && n.Has("set") || n.Has("karisikset"),
            A("suRenkli", Vegetables, 80), A("suYesil", Vegetables, 60),
            A("folyeBoy", Vegetables, 20), A("suBeyaz", Vegetables, 15)),
    ];

    public static bool IsLikelyResale(string productName)
    {
        // A name with no letter or digit tokens, including a null name, is never resale.
        var name = new NameTokens(productName);
        if (name.Tokens.Count == 0) return false;
        if (name.HasAny(TaggedHints)) return false;
        return name.HasAny(ResaleHints);
    }

    /// <summary>
    /// Hazır satılan ürün için stok kaydı, şablonla eşleşen ürün için tarif önerilir;
    /// ikisi de değilse stok kurulumu atlanır.
    /// </summary>
    public static StockSetupChoice Suggest(string productName)
    {
        // The resale check runs first, so a resale name gets no recipe even if a template would
        // match it.
        if (IsLikelyResale(productName)) return StockSetupChoice.Resale;
        return MatchTemplate(productName) is null ? StockSetupChoice.None : StockSetupChoice.Recipe;
    }

    /// <summary>
    /// Ingredient stocked in kilograms and used in grams, with an optional waste percent. For
    /// example, A("donerTopu", CoffeeAndTea, 7) means 7 g per portion from a kilogram stock item.
    /// </summary>
    private static TemplateIngredient A(string Name, string Group, decimal Quantity, decimal waste = 0) =>
        new(Name, StockUnit.Kilogram, Group, Quantity, StockUnit.Gram, waste);

    /// <summary>
    /// Ingredient counted in pieces both in stock and in the recipe, with no waste.
    /// </summary>
    private static TemplateIngredient P(string Name, string Group, decimal Quantity) =>
        new(Name, StockUnit.Piece, Group, Quantity, StockUnit.Piece, 0);

    /// <summary>
    /// Ingredient stocked in liters and used in milliliters, with no waste.
    /// </summary>
    private static TemplateIngredient L(string Name, string Group, decimal Quantity) =>
        new(Name, StockUnit.Liter, Group, Quantity, StockUnit.Milliliter, 0);

    public static IReadOnlyList<RecipeTemplate> Templates => TemplateList;

    public static RecipeTemplate? MatchTemplate(string productName)
    {
        var name = new NameTokens(productName);
        if (name.Tokens.Count == 0) return null;
        return TemplateList.FirstOrDefault(t => t.Matches(name));
    }

    /// <summary>
    /// A blank or null text is valid and returns null, meaning no pack size. Otherwise it must be a
    /// plain integer from 2 to 10000. For example, " 24 " gives 24, while "1", "-5" and "2.5" set
    /// valid to false. NumberStyles.None rejects signs, separators and inner spaces.
    /// </summary>
    public static int? ParsePackSize(string? text, out bool valid)
    {
        valid = true;
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var size) &&
            size >= 2 && size <= 10000)
            return size;
        valid = false;
        return null;
    }

    /// <summary>
    /// For example, 6 gives "6 li set".
    /// </summary>
    public static string PackName(int size) => $"{size} li set";
}

/// <summary>
/// Ürün adına göre eşleşen tarif şablonu: anahtar, başlık, eşleşme kuralı ve malzemeler.
/// </summary>
public sealed class RecipeTemplate
{
    /// <summary>
    /// The ingredients array is stored as passed, and its order is the order the template lists
    /// them in.
    /// </summary>
    public RecipeTemplate(string key, string title, Func<NameTokens, bool> matches,
        params TemplateIngredient[] ingredients)
    {
        Key = key;
        Title = title;
        Matches = matches;
        Ingredients = ingredients;
    }

    public string Key { get; }

    public string Title { get; }

    /// <summary>Ürün adının bu şablona uyup uymadığını belirleyen kural.</summary>
    public Func<NameTokens, bool> Matches { get; }

    /// <summary>Şablon malzemeleri.</summary>
    public IReadOnlyList<TemplateIngredient> Ingredients { get; }
}

/// <summary>
/// Name and Group identify the stock item, StockUnit is its stock unit, and Quantity is in Unit per
/// portion. WastePercent defaults to 0.
/// </summary>
public sealed record TemplateIngredient(
    string Name,
    StockUnit StockUnit,
    string Group,
    decimal Quantity,
    StockUnit Unit,
    decimal WastePercent = 0);

/// <summary>Ürün/şablon adları için token ayrıştırma + eşleşme yardımcıları.</summary>
public sealed class NameTokens
{
    private readonly string _joined;

    public NameTokens(string name)
    {
        // A null name is treated as empty.
        var folded = MenuIndex.Fold(name ?? string.Empty);
        // Every character that is not a letter or digit becomes a space, so punctuation also
        // splits tokens. For example, a folded "su-0,5" gives the tokens su, 0 and 5.
        Tokens = new string(folded.Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray())
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Padding with spaces lets Has match only whole tokens or runs of adjacent tokens. For the
        // tokens tavuk and doner, the joined text is " tavuk doner ". Has("tavuk doner") is true,
        // while Has("tav") is false.
        _joined = " " + string.Join(' ', Tokens) + " ";
    }

    public IReadOnlyList<string> Tokens { get; }

    /// <summary>Verilen phrase, adın kendi içinde bir/daha fazla kelimeyle tam eşleşiyorsa true.</summary>
    public bool Has(string phrase) => _joined.Contains(" " + phrase + " ", StringComparison.Ordinal);

    /// <summary>
    /// Calling this with no phrases returns false.
    /// </summary>
    public bool HasAny(params string[] phrases) => phrases.Any(Has);
}
