using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Orders;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>Seçenek satırlarının insanca metinleri — ekranda, misafir makbuzunda ve mutfak fişinde
/// tek kalıp. <c>2×Kok</c>; çıkarma <c>− Soğansız</c>; <c>Ekstra Sos</c>; 1 adet için çarpan yazılmaz.</summary>
public static class ModifierText
{
    public static string Of(string name, ModifierKind kind, decimal quantity = 1m)
    {
        var label = kind switch
        {
            ModifierKind.Remove => Resources.Strings.Mod_Remove + " " + name,
            ModifierKind.Extra => Resources.Strings.Mod_Extra + " " + name,
            _ => name,
        };
        // Quantities of 1 or less show no multiplier. Up to two decimals are shown in Turkish
        // format, so 2.5 is written as "2,5×Kok".
        return quantity > 1m ? $"{quantity.ToString("0.##", Money.Turkish)}×{label}" : label;
    }

    /// <summary>Ad + tür + adet dizisinden metin — aynı başlıktakiler toplanır,
    /// ilk görünen sırayla (<c>2×Kok, Ekstra Sos</c>).</summary>
    public static IReadOnlyList<string> Format(IEnumerable<(string Name, ModifierKind Kind, decimal Quantity)> modifiers) =>
        modifiers
            .GroupBy(m => (m.Name, m.Kind))
            .Select(g => Of(g.Key.Name, g.Key.Kind, g.Sum(x => x.Quantity)))
            .ToList();

    /// <summary>Sipariş satırı seçenekleri — her biri 1 adet sayılır.</summary>
    public static IReadOnlyList<string> Format(IEnumerable<OrderLineModifierDto> modifiers) =>
        Format(modifiers.Select(m => (m.Name, m.Kind, 1m)));

    /// <summary>Mutfak seçenekleri — kendi adetleriyle.</summary>
    public static IReadOnlyList<string> Format(IEnumerable<KitchenModifierDto> modifiers) =>
        Format(modifiers.Select(m => (m.Name, m.Kind, m.Quantity)));
}
