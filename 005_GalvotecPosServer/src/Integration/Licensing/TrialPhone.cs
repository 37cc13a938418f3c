namespace Galvotec.Pos.Server.Integration.Licensing;

/// <summary>
/// Deneme telefonunun sunucu tarafı tek kural noktası. Yalın 10 hane,
/// başında 0 olan 11 hane, 90 ile başlayan 12 hane ve 0090 ile başlayan
/// biçimler +90 ile başlayan tek biçime indirgenir; 5 ile başlamayan veya
/// 10 haneye inmeyen numaralar reddedilir.
/// </summary>
public static class TrialPhone
{
    public static string? Normalize(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return null;

        // Every non-digit is dropped first, so spaces, dashes, brackets and a leading plus are all
        // accepted.
        var digits = new string(input.Where(char.IsAsciiDigit).ToArray());
        // A 0090 prefix is stripped at any length, while 90 and 0 need the exact lengths 12 and
        // 11; e.g. "0 532 123 45 67" gives "5321234567" and then "+905321234567".
        if (digits.StartsWith("0090", StringComparison.Ordinal))
            digits = digits[4..];
        else if (digits.StartsWith("90", StringComparison.Ordinal) && digits.Length == 12)
            digits = digits[2..];
        else if (digits.StartsWith('0') && digits.Length == 11)
            digits = digits[1..];

        // A number must end as exactly 10 digits starting with 5; anything else, including empty
        // input, yields null.
        if (digits.Length != 10 || digits[0] != '5')
            return null;

        return "+90" + digits;
    }
}
