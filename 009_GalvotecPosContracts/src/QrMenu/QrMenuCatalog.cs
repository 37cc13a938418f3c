/*
 * Two shared, read-only lookups map lowercase codes to a Turkish and an English label, one for
 * fourteen allergens and one for six diet tags. Both use ordinal comparison, so lookups are
 * case-sensitive and a code such as "Milk" finds nothing.
 */
namespace Galvotec.Pos.Contracts.QrMenu;

/// <summary>
/// Müşteri sitesinde gösterilen standart alerjen + diyet etiketi sözlüğü.
/// PDF ve web tarafında liste aynı olsun diye tek kataloğa bağlı.
/// </summary>
public static class QrMenuCatalog
{
    /// <summary>AB 1169/2011 Ek II — 14 alerjen.</summary>
    public static readonly IReadOnlyDictionary<string, (string Tr, string En)> Allergens =
        new Dictionary<string, (string, string)>(StringComparer.Ordinal)
        {
            // Keys are the stored codes, and each tuple holds the Turkish label first and the
            // English label second.
            ["gluten"] = ("Gluten", "Gluten"),
            ["crustaceans"] = ("Kabuklu deniz ürünleri", "Crustaceans"),
            ["eggs"] = ("Yumurta", "Eggs"),
            ["fish"] = ("Balık", "Fish"),
            ["peanuts"] = ("Yer fıstığı", "Peanuts"),
            ["soybeans"] = ("Soya", "Soybeans"),
            ["milk"] = ("Süt", "Milk"),
            ["nuts"] = ("Sert kabuklu yemişler", "Tree nuts"),
            ["celery"] = ("Kereviz", "Celery"),
            ["mustard"] = ("Hardal", "Mustard"),
            ["sesame"] = ("Susam", "Sesame"),
            ["sulphites"] = ("Sülfitler", "Sulphites"),
            ["lupin"] = ("Acı bakla", "Lupin"),
            ["molluscs"] = ("Yumuşakçalar", "Molluscs"),
        };

    /// <summary>Diyet etiketleri.</summary>
    public static readonly IReadOnlyDictionary<string, (string Tr, string En)> DietTags =
        new Dictionary<string, (string, string)>(StringComparer.Ordinal)
        {
            // Diet codes sit in a separate dictionary from the allergens, so "glutenfree" here and
            // "gluten" above never clash.
            ["vegan"] = ("Vegan", "Vegan"),
            ["vegetarian"] = ("Vejetaryen", "Vegetarian"),
            ["halal"] = ("Helal", "Halal"),
            ["glutenfree"] = ("Glutensiz", "Gluten-free"),
            ["spicy"] = ("Acılı", "Spicy"),
            ["organic"] = ("Organik", "Organic"),
        };
}
