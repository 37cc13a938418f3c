/*
 * A fixed set of colour themes keyed by lowercase code, each giving a display label, an accent hex
 * colour and a darker ink colour, plus a check that a stored key names one of them.
 */
namespace Galvotec.Pos.Contracts.QrMenu;

/// <summary>
/// QR menü renk temaları: anahtar → (görünen ad, vurgu rengi, koyu renk).
/// </summary>
public static class QrMenuThemes
{
    /// <summary>
    /// The default key is itself an entry in All, so IsValid(Default) returns true.
    /// </summary>
    public const string Default = "lokmo";

    public static readonly IReadOnlyDictionary<string, (string Label, string Accent, string Ink)> All =
        new Dictionary<string, (string, string, string)>(StringComparer.Ordinal)
        {
            ["lokmo"] = ("Lokmo Lacivert", "#0F2E5C", "#0A1F3F"),
            ["turuncu"] = ("Sıcak Turuncu", "#E8590C", "#B34209"),
            ["kirmizi"] = ("İştah Kırmızısı", "#E11D48", "#9F1239"),
            ["yesil"] = ("Taze Yeşil", "#16A34A", "#15803D"),
            ["mavi"] = ("Asil Mavi", "#2563EB", "#1E40AF"),
            ["mor"] = ("Lüks Mor", "#7C3AED", "#5B21B6"),
            ["kahve"] = ("Espresso Kahve", "#9A6A3F", "#6B4423"),
            ["petrol"] = ("Petrol Yeşili", "#0D9488", "#0F766E"),
            ["altin"] = ("Altın Safran", "#B45309", "#92400E"),
        };

    /// <summary>
    /// Null returns false, and matching is ordinal, so "Mavi" is rejected while "mavi" is accepted.
    /// </summary>
    public static bool IsValid(string? key) => key is not null && All.ContainsKey(key);
}
