/*
 * Converts text between Unicode and the single-byte printer code pages CP857 and PC1254. For each
 * character, encoding first passes printable ASCII through unchanged. It then tries the page's
 * table, then an ASCII fallback string encoded the same way. Anything left becomes a space if it
 * is a control character, or '?' otherwise. Decoding reads 256-entry arrays built by inverting the
 * encode tables. The trial candidates pair a letter with a page and an ESC/POS command number, and
 * PageForCommandNumber maps a number back to its page through them.
 */
using System.Collections.Frozen;

namespace Galvotec.Pos.Printing.Text;

public sealed record CodePageCandidate(char Letter, PrinterCodePage Page, byte Number);

public static class TurkishCodePages
{
    /// Kod sayfası için varsayılan ESC/POS numarası: CP857 (13), PC1254 (48).
    public static byte DefaultEscPosNumber(PrinterCodePage page)
        => page == PrinterCodePage.Cp857 ? (byte)13 : (byte)48;

    // Deneme sayfasında harfle seçilen kod sayfası / komut numarası adayları.
    public static IReadOnlyList<CodePageCandidate> TrialCandidates { get; } =
    [
        new('A', PrinterCodePage.Cp857, 13),
        new('B', PrinterCodePage.Pc1254, 48),
        new('C', PrinterCodePage.Cp857, 61),
        new('D', PrinterCodePage.Pc1254, 91),
        new('E', PrinterCodePage.Cp857, 29),
        new('F', PrinterCodePage.Pc1254, 32),
        new('G', PrinterCodePage.Cp857, 37),
        new('H', PrinterCodePage.Pc1254, 25),
    ];

    /// Komut numarasına karşılık gelen aday kod sayfası; aday yoksa null.
    public static PrinterCodePage? PageForCommandNumber(byte n)
        => TrialCandidates.FirstOrDefault(c => c.Number == n)?.Page;

    /// <summary>
    /// Any value other than Cp857 selects the 1254 table, and the encode and decode methods below
    /// choose their table the same way.
    /// </summary>
    public static IReadOnlyDictionary<char, byte> Table(PrinterCodePage page)
        => page == PrinterCodePage.Cp857 ? Cp857 : Pc1254;

    /// Karakter için ASCII alt değer; yoksa null.
    public static string? Fallback(char c)
        => Fallbacks.TryGetValue(c, out var fallback) ? fallback : null;

    /// <summary>
    /// This table holds only non-ASCII characters, because TryEncodeChar handles printable ASCII
    /// before any lookup.
    /// </summary>
    private static readonly FrozenDictionary<char, byte> Cp857 = new Dictionary<char, byte>
    {
        ['Ç'] = 0x80, ['ü'] = 0x81, ['é'] = 0x82, ['â'] = 0x83, ['ä'] = 0x84,
        ['à'] = 0x85, ['å'] = 0x86, ['ç'] = 0x87, ['ê'] = 0x88, ['ë'] = 0x89,
        ['è'] = 0x8A, ['ï'] = 0x8B, ['î'] = 0x8C, ['ı'] = 0x8D, ['Ä'] = 0x8E,
        ['Å'] = 0x8F, ['É'] = 0x90, ['æ'] = 0x91, ['Æ'] = 0x92, ['ô'] = 0x93,
        ['ö'] = 0x94, ['ò'] = 0x95, ['û'] = 0x96, ['ù'] = 0x97, ['İ'] = 0x98,
        ['Ö'] = 0x99, ['Ü'] = 0x9A, ['ø'] = 0x9B, ['£'] = 0x9C, ['Ø'] = 0x9D,
        ['Ş'] = 0x9E, ['ş'] = 0x9F, ['á'] = 0xA0, ['í'] = 0xA1, ['ó'] = 0xA2,
        ['ú'] = 0xA3, ['ñ'] = 0xA4, ['Ñ'] = 0xA5, ['Ğ'] = 0xA6, ['ğ'] = 0xA7,
        ['°'] = 0xF8,
    }.ToFrozenDictionary();

    private static readonly FrozenDictionary<char, byte> Pc1254 = Build1254();

    private static FrozenDictionary<char, byte> Build1254()
    {
        var d = new Dictionary<char, byte>();
        // Seeds 0xA0–0xFF as Latin-1, where the character code equals the byte; for example, 'é'
        // (U+00E9) maps to 0xE9.
        for (var c = 0xA0; c <= 0xFF; c++) d[(char)c] = (byte)c;
        // Latin-1'in bu baytlarındaki harfler 1254'te Türkçe harflerle değişir:
        // Ğ=0xD0, İ=0xDD, Ş=0xDE, ğ=0xF0, ı=0xFD, ş=0xFE.
        foreach (var (latin1, turkish, code) in new (char, char, int)[]
            { ('Ð', 'Ğ', 0xD0), ('Ý', 'İ', 0xDD), ('Þ', 'Ş', 0xDE), ('ð', 'ğ', 0xF0), ('ý', 'ı', 0xFD), ('þ', 'ş', 0xFE) })
        {
            // Removing the Latin-1 letter stops it from encoding to a byte that now prints a
            // Turkish letter. Without this, 'Ð' would print as 'Ğ'. It also leaves each of these
            // bytes with a single character for BuildDecode.
            d.Remove(latin1);
            d[turkish] = (byte)code;
        }
        // 0x80–0x9F aralığındaki 1254 noktalama ve simgeleri.
        foreach (var (c, b) in new (char, byte)[] { ('€', 0x80), ('‚', 0x82), ('ƒ', 0x83),
            ('„', 0x84), ('…', 0x85), ('†', 0x86), ('‡', 0x87), ('ˆ', 0x88), ('‰', 0x89),
            ('Š', 0x8A), ('‹', 0x8B), ('Œ', 0x8C), ('‘', 0x91), ('’', 0x92), ('“', 0x93),
            ('”', 0x94), ('•', 0x95), ('–', 0x96), ('—', 0x97), ('˜', 0x98), ('™', 0x99),
            ('š', 0x9A), ('›', 0x9B), ('œ', 0x9C), ('Ÿ', 0x9F) })
            d[c] = b;
        return d.ToFrozenDictionary();
    }

    /// Unicode → kodlu bayt. ASCII olduğu gibi geçer; tabloda olmayan karakterde false.
    public static bool TryEncodeChar(char c, PrinterCodePage page, out byte value)
    {
        // Both pages share printable ASCII 0x20–0x7E. Control characters such as '\n' are in no
        // table, so unless Fallbacks lists them they end up as a space.
        if (c >= 0x20 && c < 0x7F) { value = (byte)c; return true; }
        var table = page == PrinterCodePage.Cp857 ? Cp857 : Pc1254;
        return table.TryGetValue(c, out value);
    }

    public static byte[] Encode(string text, PrinterCodePage page)
    {
        // The capacity equals the text length, which is exact unless a fallback expands a
        // character.
        var bytes = new List<byte>(text.Length);
        Encode(text, page, bytes);
        return [.. bytes];
    }

    /// Çağıranın listesine doğrudan yazar. Desteklenmeyen karakter için ASCII alt değer denenir
    /// (… → ..., ₺ → TL); alt değer yoksa kontrol karakterleri boşluk, diğerleri '?' olur.
    public static void Encode(string text, PrinterCodePage page, List<byte> output)
    {
        foreach (var c in text)
        {
            if (TryEncodeChar(c, page, out var b)) { output.Add(b); continue; }
            if (Fallbacks.TryGetValue(c, out var fallback))
            {
                foreach (var fc in fallback)
                    output.Add(TryEncodeChar(fc, page, out var fb) ? fb : (byte)'?');
                continue;
            }
            output.Add(char.IsControl(c) ? (byte)' ' : (byte)'?');
        }
    }

    /// Desteklenemeyen birebir karakter → ASCII alt değer.
    private static readonly FrozenDictionary<char, string> Fallbacks = new Dictionary<char, string>
    {
        ['₺'] = "TL", ['€'] = "EUR", ['–'] = "-", ['—'] = "-",
        ['‘'] = "'", ['’'] = "'", ['‚'] = ",", ['“'] = "\"", ['”'] = "\"", ['„'] = "\"",
        ['…'] = "...", ['•'] = "*", ['×'] = "x", ['\u00A0'] = " ", ['\t'] = " ", ['™'] = "TM",
        ['½'] = "1/2", ['·'] = "-", ['‧'] = "-", ['∙'] = "-", ['−'] = "-", ['‐'] = "-", ['‑'] = "-",
        ['«'] = "\"", ['»'] = "\"", ['‹'] = "<", ['›'] = ">", ['→'] = "->", ['←'] = "<-",
        ['✓'] = "+", ['✔'] = "+", ['¼'] = "1/4", ['¾'] = "3/4", ['²'] = "2", ['³'] = "3",
        ['±'] = "+/-", ['\u00A0'] = " ", ['\u202F'] = " ", ['\u2009'] = " ", ['\u2007'] = " ",
        ['\u200B'] = "", ['\u00AD'] = "", ['©'] = "(c)", ['®'] = "(R)",
        ['ß'] = "ss", ['ã'] = "a", ['õ'] = "o", ['Ã'] = "A", ['Õ'] = "O",
        ['ś'] = "s", ['ź'] = "z", ['ž'] = "z", ['č'] = "c", ['š'] = "s",
    }.ToFrozenDictionary();

    public static string Decode(ReadOnlySpan<byte> bytes, PrinterCodePage page)
    {
        var table = page == PrinterCodePage.Cp857 ? Cp857Decode : Pc1254Decode;
        var sb = new System.Text.StringBuilder(bytes.Length);
        // This cannot fail, since every byte has an entry; bytes that no table maps decode to '?'.
        foreach (var b in bytes) sb.Append(table[b]);
        return sb.ToString();
    }

    public static char DecodeByte(byte b, PrinterCodePage page)
        => (page == PrinterCodePage.Cp857 ? Cp857Decode : Pc1254Decode)[b];

    /// <summary>
    /// These fields must stay below Cp857 and Pc1254, because static initializers run in textual
    /// order and BuildDecode would otherwise read null.
    /// </summary>
    private static readonly char[] Cp857Decode = BuildDecode(Cp857);
    private static readonly char[] Pc1254Decode = BuildDecode(Pc1254);

    private static char[] BuildDecode(IReadOnlyDictionary<char, byte> table)
    {
        var decode = new char[256];
        // Control bytes and 0x7F–0xFF start as '?', printable ASCII maps to itself, and table
        // entries then overwrite their bytes, so 0x0A decodes to '?'.
        for (var i = 0; i < 256; i++) decode[i] = i is < 0x20 or >= 0x7F ? '?' : (char)i;
        foreach (var (c, b) in table) decode[b] = c;
        return decode;
    }
}
