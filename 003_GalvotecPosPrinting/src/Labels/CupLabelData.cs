using System.Globalization;

namespace Galvotec.Pos.Printing.Labels;

/// <summary>
/// Bardak etiketine basılacak sipariş bilgileri.
/// </summary>
public sealed record CupLabelData
{
    public string CustomerName { get; init; } = string.Empty;

    public string DrinkName { get; init; } = string.Empty;

    public IReadOnlyList<string> Options { get; init; } = Array.Empty<string>();

    public string Note { get; init; } = string.Empty;

    public int OrderNo { get; init; }

    public DateTimeOffset? SentAt { get; init; }

    /// <summary>
    /// Index and Count default to 1, giving a single label numbered 1 of 1.
    /// </summary>
    public int Index { get; init; } = 1;

    public int Count { get; init; } = 1;

    public string BusinessName { get; init; } = string.Empty;

    public string FooterNote { get; init; } = string.Empty;

    public CupTemperature Temperature { get; init; } = CupTemperature.Unknown;

    /// <summary>Ürün ve seçenekler arasında bilinen soğuk içecek anahtar kelimelerini arar.</summary>
    /// <param name="drink">İçecek adı.</param>
    /// <param name="options">Birleşik seçenek metinleri.</param>
    /// <returns>Soğuk, sıcak veya bilinmeyen tahmini.</returns>
    public static CupTemperature Guess(string drink, IEnumerable<string> options)
    {
        // Padding with spaces lets " ice " and " hot " match words at the very start or end, while
        // "juice" or "shot" do not match.
        var text = " " + string.Join(' ', options.Prepend(drink)) + " ";
        // Both Turkish and invariant lowering are checked because "I" lowers to "ı" under tr-TR,
        // which would miss "ice" in "ICED"; invariant lowering alone would turn "SICAK" into
        // "sicak" and miss "sıcak".
        string[] texts = [text.ToLower(CultureInfo.GetCultureInfo("tr-TR")), text.ToLowerInvariant()];
        string[] cold = ["buzlu", "soğuk", "iced", " ice ", "cold", "frapp", "frozen", "shake", "smoothie"];
        string[] hot = ["sıcak", " hot "];

        // soğuk anahtar kelime listesi daima önceliklidir
        if (cold.Any(k => texts.Any(t => t.Contains(k, StringComparison.Ordinal))))
        {
            return CupTemperature.Cold;
        }

        if (hot.Any(k => texts.Any(t => t.Contains(k, StringComparison.Ordinal))))
        {
            return CupTemperature.Hot;
        }

        return CupTemperature.Unknown;
    }
}
