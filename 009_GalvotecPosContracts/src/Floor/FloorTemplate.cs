namespace Galvotec.Pos.Contracts.Floor;

/// <summary>
/// Başlangıç kat planı şablonları: salon + ayrı alanlar (bahçe/teras); her
/// alanın masaları kendi öneki + numarasıyla adlandırılır (Masa 1.., B1..).
/// </summary>
public sealed record FloorTemplate(
    string Key, string Name, string Description,
    IReadOnlyList<FloorTemplateArea> Areas)
{
    /// <summary>Toplam eklenecek masa sayısı (önizleme başlığı için).</summary>
    public int TableCount => Areas.Sum(a => a.TableCount);
}

public static class FloorTemplates
{
    /// <summary>
    /// Lookup ignores case, so "Salon10" finds "salon10"; an unknown key gives null rather than
    /// throwing.
    /// </summary>
    public static FloorTemplate? Find(string key) =>
        All.FirstOrDefault(t => string.Equals(t.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>Masa adı: öneki/sonu boş geçilirse yine de anlamlı kalsın.</summary>
    public static string TableName(string prefix, int number) =>
        $"{prefix ?? string.Empty}{number.ToString(System.Globalization.CultureInfo.InvariantCulture)}".Trim();

    /// <summary>İlk alan, adsız alan ya da harfle başlamayan ad için "Masa ";
    /// diğer alanlarda adın büyük ilk harfi ("Bahçe" → "B").</summary>
    public static string SuggestedPrefix(string areaName, bool firstArea)
    {
        // The first area always gets "Masa " whatever its name, so the main hall keeps numbered
        // "Masa 1.." tables.
        if (firstArea || string.IsNullOrWhiteSpace(areaName)) return "Masa ";
        // Trimming first means a name with leading spaces still yields its first visible
        // character.
        var first = areaName.Trim()[0];
        // Turkish casing keeps dotted and dotless i distinct, so an area named "iç bahçe" gets
        // "İ", not "I"; digits or symbols fall back to "Masa ".
        return char.IsLetter(first) ? char.ToUpper(first, System.Globalization.CultureInfo.GetCultureInfo("tr-TR")) + "" : "Masa ";
    }

    /// <summary>
    /// Each area's prefix matches what SuggestedPrefix would give for its name, and the Description
    /// text is written by hand, so counts changed here must be changed there too.
    /// </summary>
    public static readonly IReadOnlyList<FloorTemplate> All =
    [
        new FloorTemplate(
            Key: "salon10",
            Name: "Tek salon",
            Description: "Salon: 10 masa",
            Areas:
            [
                new FloorTemplateArea(Name: "Salon", TableCount: 10, Prefix: "Masa ", Capacity: 4),
            ]),
        new FloorTemplate(
            Key: "salon-bahce",
            Name: "Salon ve bahçe",
            Description: "Salon: 10 masa · Bahçe: 6 masa",
            Areas:
            [
                new FloorTemplateArea(Name: "Salon", TableCount: 10, Prefix: "Masa ", Capacity: 4),
                new FloorTemplateArea(Name: "Bahçe", TableCount: 6, Prefix: "B", Capacity: 4),
            ]),
        new FloorTemplate(
            Key: "salon-teras-bahce",
            Name: "Salon, teras ve bahçe",
            Description: "Salon: 12 · Teras: 8 · Bahçe: 8 masa",
            Areas:
            [
                new FloorTemplateArea(Name: "Salon", TableCount: 12, Prefix: "Masa ", Capacity: 4),
                new FloorTemplateArea(Name: "Teras", TableCount: 8, Prefix: "T", Capacity: 4),
                new FloorTemplateArea(Name: "Bahçe", TableCount: 8, Prefix: "B", Capacity: 4),
            ]),
        new FloorTemplate(
            Key: "kucuk-kafe",
            Name: "Küçük kafe",
            Description: "Salon: 6 masa (2 kişilik)",
            Areas:
            [
                new FloorTemplateArea(Name: "Salon", TableCount: 6, Prefix: "Masa ", Capacity: 2),
            ]),
    ];
}
