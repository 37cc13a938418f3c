/*
 * Formats and parses Turkish-style amounts. Format writes tr-TR digit grouping followed by the
 * symbol from Symbol, and TryParse accepts either a comma or a dot as the decimal mark.
 */
using System.Globalization;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// Türkçe tutar biçimi (3.804,07 ₺) ve tutar ayrıştırma.
/// </summary>
public static class Money
{
    public static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Format of a percentage figure (one decimal).</summary>
    public const string Pct = "0.0";

    /// <summary>Format of a long date with time, e.g. 13 Aralık 2026 18:40.</summary>
    public const string DateLong = "d MMMM yyyy HH:mm";

    /// <summary>
    /// Midpoints round away from zero, so 2.345 becomes 2.35 rather than the banker's-rounding
    /// result 2.34.
    /// </summary>
    public static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    public static string Format(decimal value, string currency = "TRY") =>
        value.ToString("N2", Turkish) + " " + Symbol(currency);

    /// <summary>
    /// Codes match case-insensitively, and an unknown code is returned unchanged as its own symbol.
    /// </summary>
    public static string Symbol(string currency) => currency.ToUpperInvariant() switch
    {
        "TRY" => "₺",
        "USD" => "$",
        "EUR" => "€",
        "GBP" => "£",
        _ => currency,
    };

    /// <summary>"1.234,56" → 1234.56; "14,56" / "14.56" / "14" da kabul eder.</summary>
    public static bool TryParse(string? text, out decimal value)
    {
        value = 0m;
        if (string.IsNullOrWhiteSpace(text)) return false;

        string cleaned = text.Trim().Replace("₺", string.Empty).Replace(" ", string.Empty);

        int commaIndex = cleaned.LastIndexOf(',');
        int dotIndex = cleaned.LastIndexOf('.');
        // When both marks appear, the last one is the decimal mark: "1.234,56" drops the dot and
        // becomes 1234.56, and "1,234.56" drops the comma.
        if (commaIndex >= 0 && dotIndex >= 0)
        {
            char thousandSeparator = commaIndex > dotIndex ? '.' : ',';
            cleaned = cleaned.Replace(thousandSeparator.ToString(), string.Empty);
            if (commaIndex > dotIndex)
                cleaned = cleaned.Replace(',', '.');
        }
        else
        {
            // A lone mark of either kind becomes the decimal point, so "14,56" and "14.56" both
            // parse to 14.56.
            cleaned = cleaned.Replace(',', '.');
        }

        return decimal.TryParse(
            cleaned,
            NumberStyles.Number,
            CultureInfo.InvariantCulture,
            out value);
    }
}
