/*
 * Turns pasted product text into numbered PastedProduct rows and writes the valid ones back out as
 * semicolon CSV. Parse normalises lines, picks a separator, splits them into cells, maps name,
 * price and category columns either from a header row or from which column reads as prices, and
 * then validates each row. TryPrice, built on Money.TryParse, decides both whether the first row
 * is a header and which column scores as price. Fold makes header words comparable. Rows that fail
 * validation keep an error text, and ToCsv skips them.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// Sisteme yapıştırılan ürün listesini (Excel / Google Sheets / metin) çözer: ayraç,
/// sütun eşleme, fiyat biçimi, doğrulama. Saf metin işleme — UI'dan bağımsız.
/// </summary>
public static partial class MenuPasteParser
{
    /// <summary>Tek seferde en çok 1000 ürün kartı.</summary>
    public const int MaxRows = 1000;

    public static IReadOnlyList<PastedProduct> Parse(string? text)
    {
        // Yalnız ilk MaxRows + 1 dolu satır işlenir; boş satırlar atlanır, satır numaraları korunur.
        var lines = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n')
            .Split('\n')
            .Select((l, i) => (no: i + 1, line: l.Trim('\uFEFF').TrimEnd()))
            .Where(l => l.line.Trim().Length > 0)
            .Take(MaxRows + 1)
            .ToList();
        if (lines.Count == 0) return Array.Empty<PastedProduct>();

        // Tab beats semicolon, which beats the trailing-price form. '|' is never split on: it
        // selects TrailingPair, and it is also the fallback. The trailing form is tested before
        // commas, so when every line has that shape, "Çay, 12,50" keeps name "Çay" and price
        // "12,50" instead of splitting into three cells.
        char separator = lines.Any(l => l.line.Contains('\t')) ? '\t'
            : lines.Any(l => l.line.Contains(';')) ? ';'
            : lines.All(l => Trailing().IsMatch(l.line.Trim())) ? '|'
            : lines.Any(l => l.line.Contains(',')) ? ',' : '|';

        // Quotes are only trimmed from the ends of a cell, so a separator inside quotes still
        // splits the cell.
        var rows = lines
            .Select(l => (l.no, cells: separator == '|'
                ? TrailingPair(l.line)
                : l.line.Split(separator).Select(c => c.Trim().Trim('"').Trim()).ToArray()))
            .ToList();

        int nameCol = -1, priceCol = -1, catCol = -1;
        var header = rows[0].cells.Select(Fold).ToArray();
        // A row is a header only if it has an Adlar word and no cell that reads as a price. Words
        // such as "tutar" or "kat" map a column but cannot make a row a header on their own.
        if (header.Any(Adlar) && !header.Any(c => TryPrice(c, out _)))
        {
            // Başlık satırı: sütunlar adlarından eşlenir, satır veriden çıkarılır.
            for (int i = 0; i < header.Length; i++)
            {
                if (priceCol < 0 && header[i] is "fiyat" or "price" or "fiyati" or "tutar")
                    priceCol = i;
                else if (catCol < 0 && header[i] is "kategori" or "category" or "kat" or "cat")
                    catCol = i;
                else if (nameCol < 0 && header[i] is "urun" or "product" or "isim" or "ad"
                    or "name" or "urunadi" or "menu malzemesi" or "malzeme")
                    nameCol = i;
            }
            rows.RemoveAt(0);
        }

        if (priceCol < 0 || nameCol < 0)
        {
            // Otomatik: en çok fiyat okunabilen sütun fiyattır; kalan sütunların ilki isim,
            // sonraki kategoridir.
            int count = rows.Count == 0 ? 0 : rows.Max(r => r.cells.Length);
            if (priceCol < 0)
            {
                // The score must be strictly higher, so a tie keeps the leftmost column. If no
                // column reads as a price, priceCol stays -1, and rows that pass the name checks
                // fail with "Fiyat yok.".
                int best = -1, bestScore = 0;
                for (int c = 0; c < count; c++)
                {
                    if (c == nameCol || c == catCol) continue;
                    int score = rows.Count(r => c < r.cells.Length && TryPrice(r.cells[c], out _));
                    if (score > bestScore) { best = c; bestScore = score; }
                }
                priceCol = best;
            }
            var rest = Enumerable.Range(0, count)
                .Where(c => c != priceCol && c != catCol && c != nameCol).ToList();
            // For example, with no header, "Çay;Sıcak;15" scores column 2 as price, so the name is
            // column 0 and the category is column 1.
            if (nameCol < 0 && rest.Count > 0) { nameCol = rest[0]; rest.RemoveAt(0); }
            if (catCol < 0 && rest.Count > 0) catCol = rest[0];
        }

        var parsed = new List<PastedProduct>();
        // When there is no header, the extra line read above is dropped here.
        foreach (var (no, cells) in rows.Take(MaxRows))
        {
            string name = Cell(nameCol, cells), priceText = Cell(priceCol, cells), cat = Cell(catCol, cells);
            string? error = null;
            decimal? price = null;
            // Only the first failing check is reported.
            if (name.Length == 0) error = "Ürün adı yok.";
            else if (name.Length > 100) error = "Ürün adı çok uzun (en çok 100).";
            else if (priceText.Length == 0) error = "Fiyat yok.";
            else if (TryPrice(priceText, out var p)) price = p;
            else error = $"Fiyat okunamadı: '{priceText}'.";
            parsed.Add(new PastedProduct(no, name, price, cat.Length == 0 ? null : cat, error));
        }
        return parsed;
    }

    /// <summary>"3 lt 100 TL" → isim: 3 lt, fiyat: 100; eşleşmeyen satır düz isimdir.</summary>
    private static string[] TrailingPair(string line)
    {
        // The lazy name group makes the price the final number: "3 lt 100 TL" gives "3 lt" and
        // "100". A match whose name is empty, such as "- 100", stays a single name cell.
        var m = Trailing().Match(line.Trim());
        return m.Success && m.Groups["name"].Value.Trim().Length > 0
            ? new[] { m.Groups["name"].Value.Trim(), m.Groups["price"].Value }
            : new[] { line.Trim() };
    }

    /// <summary>Başlık satırını tanıyan sütun adları (sadeleştirilmiş biçimde).</summary>
    private static bool Adlar(string c) => c is
        "urun" or "isim" or "ad" or "name" or "urunadi" or "malzeme"
        or "fiyat" or "price" or "fiyati" or "kategori" or "category";

    private static bool TryPrice(string c, out decimal value)
    {
        value = 0;
        // Currency marks are stripped first, and then any remaining letter rejects the text:
        // "12,50 TL" yields 12.50, but "12 adet" fails. Accepted values run from 0 to 1,000,000.
        string t = c.Replace("₺", string.Empty).Replace("TL", string.Empty, StringComparison.OrdinalIgnoreCase).Trim();
        if (t.Length == 0 || !t.Any(char.IsDigit) || t.Any(char.IsLetter)) return false;
        return Money.TryParse(t, out value) && value >= 0 && value <= 1_000_000m;
    }

    /// <summary>Türkçe metni sıkıştırılmış, boşluksuz, ASCII'ye indirilmiş küçük harfe çevirir —
    /// başlık tanıma için ("Ürün Adı" ≈ "urunadi").</summary>
    private static string Fold(string c)
    {
        // tr-TR lowercasing turns "I" into "ı" and "İ" into "i", and both then fold to "i".
        // Dropping non-alphanumerics afterwards also removes spaces.
        var ci = CultureInfo.GetCultureInfo("tr-TR");
        var sb = new StringBuilder();
        foreach (char ch in c.Trim().ToLower(ci))
        {
            char f = ch switch
            {
                'ç' => 'c', 'ğ' => 'g', 'ı' => 'i', 'ö' => 'o', 'ş' => 's', 'ü' => 'u', 'â' => 'a', 'î' => 'i', 'û' => 'u',
                _ => ch,
            };
            if (char.IsLetterOrDigit(f)) sb.Append(f);
        }
        return sb.ToString();
    }

    /// <summary>Hatasız satırları noktalı virgüllü kategori;ürün;fiyat biçimine döker;
    /// kategorisi olmayanlara varsa ürünün mevcut kategorisi, yoksa varsayılan kategori konur.</summary>
    public static string ToCsv(IEnumerable<PastedProduct> rows, string fallbackCategory,
        Func<string, string?>? existingCategoryOf = null)
    {
        // The category falls back from the row's own value to existingCategoryOf(name) and then to
        // fallbackCategory. Invariant "0.00" writes 12.5 as "12.50".
        var sb = new StringBuilder("kategori;urun;fiyat\n");
        foreach (var r in rows.Where(r => r.Error is null))
            sb.Append(Cell(r.Category ?? existingCategoryOf?.Invoke(r.Name) ?? fallbackCategory)).Append(';')
              .Append(Cell(r.Name)).Append(';')
              .Append(r.Price?.ToString("0.00", CultureInfo.InvariantCulture)).Append('\n');
        return sb.ToString();
    }

    /// <summary>
    /// A value containing a semicolon, quote or newline is wrapped in quotes, with inner quotes
    /// doubled.
    /// </summary>
    private static string Cell(string c) =>
        c.IndexOfAny([';', '"', '\n']) >= 0 ? "\"" + c.Replace("\"", "\"\"") + "\"" : c;

    private static string Cell(int c, string[] cells) =>
        c >= 0 && c < cells.Length ? cells[c].Trim() : string.Empty;

    [GeneratedRegex(@"^(?<name>.*?)[\s:;,\-–]+(?<price>\d[\d.,]*)\s*(?:₺|TL|tl)?\s*$")]
    private static partial Regex Trailing();
}
