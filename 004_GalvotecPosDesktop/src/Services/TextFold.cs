namespace Galvotec.Pos.Desktop.Services;

public static class TextFold
{
    private static readonly Dictionary<char, char> Map = new Dictionary<char, char>
    {
        ['ı'] = 'i',
        ['ş'] = 's',
        ['ğ'] = 'g',
        ['ü'] = 'u',
        ['ö'] = 'o',
        ['ç'] = 'c',
        ['â'] = 'a',
        ['î'] = 'i',
        ['û'] = 'u'
    };

    public static string Normalize(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder(text.Length);
        bool flag = true;
        foreach (char ch in text)
        {
            // Handled before ToLowerInvariant, which would turn 'I' into 'i' instead of 'ı'; 'ı'
            // is then mapped to 'i' anyway.
            char c = ch == 'I' ? 'ı' : (ch == 'İ' ? 'i' : char.ToLowerInvariant(ch));
            if (Map.TryGetValue(c, out var value))
            {
                c = value;
            }
            if (char.IsLetterOrDigit(c))
            {
                stringBuilder.Append(c);
                flag = false;
            }
            else if (!flag)
            {
                stringBuilder.Append(' ');
                flag = true;
            }
        }
        return stringBuilder.ToString().Trim();
    }

    public static string StripParentheses(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }
        int num = text.IndexOf('(');
        // A parenthesis at index 0 is not stripped, so a name that is only a bracketed part keeps
        // its text.
        if (num > 0)
        {
            return text.Substring(0, num).Trim();
        }
        return text.Trim();
    }

    /// <summary>
    /// True only when needle occurs bounded by spaces or the string ends; relies on both inputs
    /// being normalised to single spaces.
    /// </summary>
    public static bool ContainsWord(string haystack, string needle)
    {
        if (needle.Length == 0 || haystack.Length < needle.Length)
        {
            return false;
        }
        int num = 0;
        int num2;
        while ((num = haystack.IndexOf(needle, num, StringComparison.Ordinal)) >= 0)
        {
            num2 = num + needle.Length;
            if ((num == 0 || haystack[num - 1] == ' ') && (num2 == haystack.Length || haystack[num2] == ' '))
            {
                return true;
            }
            // Overlapping matches are skipped; for single-space word text a whole-word hit cannot
            // start inside an earlier occurrence.
            num = num2;
        }
        return false;
    }
}
