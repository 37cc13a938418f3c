/*
 * Builds a fixed catalogue of ready-made modifier-group templates and turns a chosen template into
 * a group-creation request. The private helper builds each template, giving every item the same
 * modifier kind, and Find looks a template up by key. ToRequest copies the template's name and
 * selection limits, marks the group active and numbers the modifiers by list position from zero.
 * It also sets the price delta to zero for Remove items.
 */
using System.Linq;

namespace Galvotec.Pos.Contracts.Menu;

/// <summary>
/// Hazır modifier-grubu şablonundaki tek bir seçenek (ad · tür · fiyat farkı).
/// </summary>
public sealed record ModifierTemplateItem(string Name, ModifierKind Kind, decimal PriceDelta);

/// <summary>
/// Hazır modifier-grubu şablonu (ör. "Porsiyon / boy", "Pişirme").
/// Salt okunur sabit; <see cref="ToRequest"/> ile grup oluşturma isteğine çevrilir.
/// </summary>
public sealed record ModifierTemplate(
    string Key,
    string Name,
    string Description,
    int MinSelect,
    int MaxSelect,
    IReadOnlyList<ModifierTemplateItem> Items)
{
    /// <summary>Şablonu menü sırasıyla bir <see cref="ModifierGroupRequest"/>'e çevirir.</summary>
    public ModifierGroupRequest ToRequest(int sortOrder) =>
        new()
        {
            Name = Name,
            MinSelect = MinSelect,
            MaxSelect = MaxSelect,
            SortOrder = sortOrder,
            IsActive = true,
            Modifiers = Items.Select((m, i) => new ModifierRequest
            {
                Name = m.Name,
                Kind = m.Kind,
                PriceDelta = m.Kind == ModifierKind.Remove ? 0m : m.PriceDelta,
                SortOrder = i,
            }).ToList(),
        };
}

/// <summary>
/// Sabit şablonlar — F&amp;B için standart seçenek setleri.
/// </summary>
public static class ModifierTemplates
{
    /// <summary>
    /// Each tuple becomes an item with the single kind passed in, so one template never mixes
    /// kinds. Item order is kept, and ToRequest later turns it into SortOrder: for "boy", Küçük,
    /// Orta and Büyük get 0, 1 and 2, with deltas 0, 20 and 40.
    /// </summary>
    private static ModifierTemplate T(string key, string name, string description, int min, int max,
        ModifierKind kind, params (string Name, decimal Delta)[] items) =>
        new(key, name, description, min, max,
            items.Select(i => new ModifierTemplateItem(i.Name, kind, i.Delta)).ToList());

    /// <summary>
    /// The list is built once, when the class is first used. Min and max of 1 and 1 require exactly
    /// one choice, and "sos" allows zero to two. The eight keys are distinct, so Find can match at
    /// most one template.
    /// </summary>
    public static readonly IReadOnlyList<ModifierTemplate> All = new[]
    {
        T("boy", "Porsiyon / boy", "Küçük · Orta · Büyük (zorunlu, 1 seçim)", 1, 1, ModifierKind.Option,
            ("Küçük", 0m), ("Orta", 20m), ("Büyük", 40m)),
        T("pisirme", "Pişirme", "Az · Orta · İyi pişmiş (zorunlu, 1 seçim)", 1, 1, ModifierKind.Option,
            ("Az pişmiş", 0m), ("Orta pişmiş", 0m), ("İyi pişmiş", 0m)),
        T("ekstra", "Ekstra malzeme", "Peynir, sos, sucuk… (isteğe bağlı, fiyat farklı)", 0, 0,
            ModifierKind.Extra, ("Ekstra peynir", 20m), ("Ekstra sos", 10m), ("Sucuk", 30m), ("Acı", 0m)),
        T("cikar", "Çıkarılacaklar", "Soğan, domates, turşu… (isteğe bağlı)", 0, 0,
            ModifierKind.Remove, ("Soğansız", 0m), ("Domatessiz", 0m), ("Turşusuz", 0m), ("Marulsuz", 0m)),
        T("sos", "Sos seçimi", "Ketçap, mayonez, barbekü… (en çok 2)", 0, 2, ModifierKind.Option,
            ("Ketçap", 0m), ("Mayonez", 0m), ("Barbekü", 0m), ("Acı sos", 0m)),
        T("seker", "Şeker", "Sade · Az · Orta · Şekerli (zorunlu, 1 seçim)", 1, 1, ModifierKind.Option,
            ("Sade", 0m), ("Az şekerli", 0m), ("Orta şekerli", 0m), ("Şekerli", 0m)),
        T("sut", "Süt seçimi", "Laktozsuz, yulaf (isteğe bağlı, 1 seçim)", 0, 1, ModifierKind.Extra,
            ("Laktozsuz süt", 10m), ("Yulaf sütü", 15m)),
        T("icecek", "Menü içeceği", "Kola · Ayran · Su (zorunlu, 1 seçim)", 1, 1, ModifierKind.Option,
            ("Kola", 0m), ("Ayran", 0m), ("Su", 0m)),
    };

    /// <summary>
    /// Keys are compared without regard to case, so "BOY" finds "boy". An unknown or null key
    /// matches nothing and returns null.
    /// </summary>
    public static ModifierTemplate? Find(string key) =>
        All.FirstOrDefault(t => string.Equals(t.Key, key, StringComparison.OrdinalIgnoreCase));
}
