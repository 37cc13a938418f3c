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
        // Starting as true drops leading separators; Trim removes a single trailing space. For
        // example, "  Çay - Büyük!" gives "cay buyuk".
        bool lastWasSpace = true;
        foreach (char ch in text)
        {
            // 'I' becomes 'ı', which Map then turns into 'i', so both "I" and "İ" end up as 'i'.
            char c = ch == 'I' ? 'ı' : (ch == 'İ' ? 'i' : char.ToLowerInvariant(ch));
            if (Map.TryGetValue(c, out var value))
            {
                c = value;
            }
            if (char.IsLetterOrDigit(c))
            {
                stringBuilder.Append(c);
                lastWasSpace = false;
            }
            else if (!lastWasSpace)
            {
                stringBuilder.Append(' ');
                lastWasSpace = true;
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
        int parenIndex = text.IndexOf('(');
        // Requiring an index above zero keeps text that starts with "(" whole.
        if (parenIndex > 0)
        {
            return text.Substring(0, parenIndex).Trim();
        }
        return text.Trim();
    }

    public static bool ContainsWord(string haystack, string needle)
    {
        if (needle.Length == 0 || haystack.Length < needle.Length)
        {
            return false;
        }
        int start = 0;
        int end;
        // Word boundaries are single spaces or the string ends, which matches the output of
        // Normalize; after a match that is not a whole word, the search resumes past it.
        while ((start = haystack.IndexOf(needle, start, StringComparison.Ordinal)) >= 0)
        {
            end = start + needle.Length;
            if ((start == 0 || haystack[start - 1] == ' ') && (end == haystack.Length || haystack[end] == ' '))
            {
                return true;
            }
            start = end;
        }
        return false;
    }
}
