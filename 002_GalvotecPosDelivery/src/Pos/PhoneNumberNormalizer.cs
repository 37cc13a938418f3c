namespace Galvotec.Pos.Delivery.Pos;

/// <summary>Arayan numarayı E.164'e çevirir; ülke kodu yoksa Türkiye (+90) varsayılır.</summary>
public static class PhoneNumberNormalizer
{
    /// <summary>
    /// "0532 123 45 67", "5321234567", "905321234567" and "+90 532 123 45 67" all give
    /// "+905321234567"; "+" or "00" keeps a foreign number. A hidden or unreadable number gives null.
    /// </summary>
    public static string? Normalize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var trimmed = raw.Trim();
        var digits = new string(trimmed.Where(char.IsAsciiDigit).ToArray());
        string? e164 = null;
        if (trimmed.StartsWith('+')) e164 = digits;
        else if (digits.StartsWith("00", StringComparison.Ordinal)) e164 = digits[2..];
        else if (digits.Length == 12 && digits.StartsWith("90", StringComparison.Ordinal)) e164 = digits;
        else if (digits.Length == 11 && digits[0] == '0') e164 = "90" + digits[1..];
        else if (digits.Length == 10 && digits[0] != '0') e164 = "90" + digits;
        return e164 is { Length: >= 8 and <= 15 } ? "+" + e164 : null;
    }
}
