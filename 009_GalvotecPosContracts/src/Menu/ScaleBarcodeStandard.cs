namespace Galvotec.Pos.Contracts.Menu;

/// <summary>
/// The standard scale label formats (GS1 in-store EAN-13: 2-digit prefix, PLU, value, check
/// digit), the default rules, validation of a store's settings and reading a label.
/// </summary>
public static class ScaleBarcodeStandard
{
    /// <summary>Id of the store's own format in a rule.</summary>
    public const string CustomFormatId = "ozel";

    public static ScaleBarcodeFormatDto Gs1Weight { get; } = new()
    {
        Id = "gs1-agirlik", Name = "GS1 ağırlık (5 PLU + 5 gram)", PluLength = 5, ValueLength = 5,
        Value = ScaleValueKind.Weight, ValueDecimals = 3,
    };

    public static ScaleBarcodeFormatDto Gs1Price { get; } = new()
    {
        Id = "gs1-tutar", Name = "GS1 tutar (5 PLU + 5 kuruşlu tutar)", PluLength = 5, ValueLength = 5,
        Value = ScaleValueKind.Price, ValueDecimals = 2,
    };

    public static IReadOnlyList<ScaleBarcodeFormatDto> Library { get; } = [Gs1Weight, Gs1Price];

    /// <summary>GS1 default: prefixes 20–26 carry a weight, 27–28 an amount.</summary>
    public static ScaleBarcodeSettingsDto Default { get; } = new()
    {
        Rules =
        [
            new() { Prefixes = "20,21,22,23,24,25,26", FormatId = Gs1Weight.Id },
            new() { Prefixes = "27,28", FormatId = Gs1Price.Id },
        ],
        Custom = Gs1Weight with { Id = CustomFormatId, Name = "Mağazaya özel biçim" },
    };

    /// <summary>An error text for settings that cannot read labels, or null when they are valid.</summary>
    public static string? Validate(ScaleBarcodeSettingsDto settings)
    {
        if (settings.Rules.Count > 10) return "En çok 10 terazi kuralı tanımlanabilir.";
        if (settings.Custom is { } custom && custom.PluLength + custom.ValueLength + (custom.PriceCheckDigit ? 1 : 0) > 10)
            return "Özel biçimde PLU ve değer hanesi toplam 10'u geçemez.";
        var seen = new HashSet<string>();
        foreach (var rule in settings.Rules)
        {
            if (FormatOf(settings, rule.FormatId) is null) return $"Bilinmeyen terazi biçimi: {rule.FormatId}.";
            var prefixes = ExpandPrefixes(rule.Prefixes);
            if (prefixes.Count == 0) return "Her kuralın en az bir iki haneli ön eki olmalı.";
            foreach (var p in prefixes)
            {
                if (p.Length != 2 || !p.All(char.IsAsciiDigit)) return $"Ön ek iki rakam olmalı: {p}.";
                if (!seen.Add(p)) return $"Ön ek birden çok kuralda: {p}.";
            }
        }

        return null;
    }

    /// <summary>
    /// Reads a 13-digit label: the matching rule's format gives the PLU and the weight (kg) or the
    /// amount. False when no rule claims the prefix or the check digit is wrong.
    /// </summary>
    public static bool TryRead(ScaleBarcodeSettingsDto settings, string code, out string plu, out ScaleValueKind kind, out decimal value)
    {
        plu = string.Empty;
        kind = ScaleValueKind.Weight;
        value = 0m;
        if (code.Length != 13 || !code.All(char.IsAsciiDigit) || Ean13CheckDigit(code) != code[12] - '0') return false;
        var rule = settings.Rules.FirstOrDefault(r => ExpandPrefixes(r.Prefixes).Contains(code[..2]));
        if (rule is null || FormatOf(settings, rule.FormatId) is not { } format || ValueOf(format, code) is not { } read)
            return false;
        plu = code.Substring(2, format.PluLength).TrimStart('0');
        kind = format.Value;
        value = read;
        return true;
    }

    /// <summary>What a format reads from a label: the PLU digits, the PLU as typed on the product card, and the value.</summary>
    public sealed record LearnRead(string Plu, string PluKey, ScaleValueKind Kind, decimal Value);

    public sealed record LearnMatch(ScaleBarcodeFormatDto Format, LearnRead Read);

    /// <summary>The prefixes of a rule, as written in it (comma, semicolon or space separated).</summary>
    public static IReadOnlyList<string> ExpandPrefixes(string text) =>
        (text ?? string.Empty).Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries);

    /// <summary>EAN-13 check digit of the first 12 digits: weights 1 and 3 alternate.</summary>
    public static int Ean13CheckDigit(ReadOnlySpan<char> first12)
    {
        var sum = 0;
        for (var i = 0; i < 12; i++) sum += (first12[i] - '0') * (i % 2 == 0 ? 1 : 3);
        return (10 - sum % 10) % 10;
    }

    /// <summary>
    /// The library formats that read this label as the given weight (kg) or amount, in library
    /// order; a weight is compared to the gram and an amount to the kuruş.
    /// </summary>
    public static IReadOnlyList<LearnMatch> Learn(string code, decimal? weight, decimal? price)
    {
        var matches = new List<LearnMatch>();
        if (code.Length != 13 || !code.All(char.IsAsciiDigit)) return matches;
        foreach (var format in Library)
        {
            var expected = format.Value == ScaleValueKind.Weight ? weight : price;
            if (expected is null || ValueOf(format, code) is not { } value) continue;
            var decimals = format.Value == ScaleValueKind.Weight ? 3 : 2;
            if (Math.Round(value, decimals) != Math.Round(expected.Value, decimals)) continue;
            var plu = code.Substring(2, format.PluLength);
            matches.Add(new LearnMatch(format, new LearnRead(plu, plu.TrimStart('0'), format.Value, value)));
        }
        return matches;
    }

    private static ScaleBarcodeFormatDto? FormatOf(ScaleBarcodeSettingsDto settings, string id) =>
        id == CustomFormatId ? settings.Custom : Library.FirstOrDefault(f => f.Id == id);

    /// <summary>
    /// The value field follows the prefix, the PLU and the optional price check digit; null when it
    /// would run into the EAN check digit.
    /// </summary>
    private static decimal? ValueOf(ScaleBarcodeFormatDto format, string code)
    {
        var start = 2 + format.PluLength + (format.PriceCheckDigit ? 1 : 0);
        if (start + format.ValueLength > 12) return null;
        return long.Parse(code.Substring(start, format.ValueLength)) / (decimal)Math.Pow(10, format.ValueDecimals);
    }
}
