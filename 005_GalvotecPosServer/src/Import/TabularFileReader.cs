/*
 * Turns an uploaded price-list file, given as bytes, into a header row and numbered data rows of
 * string cells, and adds helpers that normalize header keys and parse number and yes/no cell text.
 * Read rejects empty or over-512 KB input, sends content that begins with the zip signature to the
 * xlsx reader, and decodes everything else as text for the CSV parser. Both parsers collect (row
 * number, cells) records and pass them to BuildTabular, which drops blank rows, takes the first
 * remaining record as the header and filters out comment rows. Before the xlsx reader opens any
 * XML, it checks the zip entry count, the total uncompressed size and the compression ratio, and
 * it reads XML with DTD processing prohibited. Every rejection is a DomainException built by
 * Invalid with the code "invalid_import_file".
 */
using System.IO.Compression;
using System.Text;
using System.Xml;
using Galvotec.Pos.Contracts.Import;
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Server.Import;

/// <summary>Ham tablo verisi + CSV okuyucu.</summary>
public sealed record TabularData(ImportFileFormat Format, IReadOnlyList<string> Header, IReadOnlyList<TabularRow> Rows);

/// <summary>
/// RowNumber is the source line (CSV) or the sheet's r attribute (xlsx), so it still points at the
/// user's own row after blank and comment rows are removed.
/// </summary>
public sealed record TabularRow(int RowNumber, IReadOnlyList<string> Cells);

public static class TabularFile
{
    /// <summary>Bir xlsx'in açtığında ulaşabileceği toplam METİN en üst sınırı.</summary>
    private const long MaxUncompressedBytes = 32L * 1024 * 1024;

    /// <summary>
    /// Checked before any entry is opened; the rejection message repeats 200, so the text must
    /// change with this value.
    /// </summary>
    private const int MaxZipEntries = 200;

    /// <summary>
    /// Registers the code-page provider so that GetEncoding(1254) in Decode resolves, because .NET
    /// only ships the Unicode, ASCII and Latin-1 encodings by default.
    /// </summary>
    static TabularFile() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public static TabularData Read(string fileName, byte[] content)
    {
        if (content.Length == 0)
            throw Invalid("Dosya boş.");
        // This cap applies to the bytes as uploaded; for xlsx, the uncompressed limits in ReadXlsx
        // apply on top of it.
        if (content.Length > 512 * 1024)
            throw Invalid("Dosya boyutu 512 KB'ı geçemez.");

        // xlsx = zip; sayfa içeriği xml olarak incelenir.
        bool isZip = content.Length > 4
                     && content[0] == (byte)'P' && content[1] == (byte)'K'
                     && content[2] == 0x03 && content[3] == 0x04;
        // The signature decides before the extension does: a zip named .csv still goes to
        // ReadXlsx, while a non-zip named .xlsx is rejected instead of being parsed as text. Any
        // other extension, or none at all, falls through to CSV.
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        if (isZip)
            return ReadXlsx(content);
        if (ext is ".xls" or ".xlsm")
            throw Invalid("Büyük fiyat listeleri için desteklenen biçim CSV veya XLSX'tir.");
        if (ext == ".xlsx")
            throw Invalid("Dosya XLSX olmayan içerik taşıyor.");

        return ReadCsv(Decode(content));
    }

    /// <summary>UTF-8 BOM / UTF-8 / TR-1254 (Türkçe Excel çıktısı) çözümleme.</summary>
    public static string Decode(byte[] content)
    {
        // The order is UTF-8 BOM, UTF-16 LE BOM, strict UTF-8, then code page 1254 as the last
        // resort. The BOM bytes are skipped rather than decoded into the text.
        if (content.Length >= 3 && content[0] == 0xEF && content[1] == 0xBB && content[2] == 0xBF)
            return Encoding.UTF8.GetString(content, 3, content.Length - 3);
        if (content.Length >= 2 && content[0] == 0xFF && content[1] == 0xFE)
            return Encoding.Unicode.GetString(content, 2, content.Length - 2);
        try
        {
            // throwOnInvalidBytes makes a non-UTF-8 file raise instead of decoding to replacement
            // characters, which is what lets the 1254 fallback run.
            return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(content);
        }
        catch (DecoderFallbackException)
        {
            return Encoding.GetEncoding(1254).GetString(content);
        }
    }

    public static TabularData ReadCsv(string text)
    {
        // Ayraç: ilk satırda en çok geçen aday (; , veya tab).
        var firstLine = text.Split('\n', 2)[0];
        // Only the first line is counted, and quotes there are ignored. For "a;b,c" (one
        // semicolon, one comma), ';' wins because 1 >= max(1,1). For "a,b,c\td" (two commas, one
        // tab), ',' wins. A first line with no candidates at all falls back to ';'.
        char sep = Count(firstLine, ';') >= Math.Max(1, Count(firstLine, ','))
            ? ';'
            : Count(firstLine, '\t') > Count(firstLine, ',') ? '\t' : Count(firstLine, ',') > 0 ? ',' : ';';

        var records = new List<(int Row, List<string> Cells)>();
        var cur = new List<string>();
        var field = new StringBuilder();
        bool inQuotes = false;
        int rowNo = 1, lineNo = 1;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (inQuotes)
            {
                if (ch == '"')
                {
                    // A doubled quote inside quotes yields one literal quote. A single quote ends
                    // the quoted section, and any characters after it are appended to the same
                    // field as plain text.
                    if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else inQuotes = false;
                }
                else
                {
                    if (ch == '\n') lineNo++;
                    field.Append(ch);
                }
                continue;
            }
            // A quote opens quoting only at the very start of a field; a quote in the middle of a
            // field is kept as an ordinary character.
            if (ch == '"' && field.Length == 0)
            {
                inQuotes = true;
            }
            else if (ch == sep)
            {
                cur.Add(field.ToString());
                field.Clear();
            }
            else if (ch == '\r')
            {
                // satır sonu; \n sonraki döngüde işlenir
            }
            else if (ch == '\n')
            {
                cur.Add(field.ToString());
                field.Clear();
                records.Add((rowNo, cur));
                cur = [];
                lineNo++;
                rowNo = lineNo;
                // Allowing 5000 + 1 records leaves room for the header. Blank lines also count
                // here, and BuildTabular checks the data rows again after filtering.
                if (records.Count > 5000 + 1)
                    throw Invalid("Dosya 5000 satırı geçemez.");
            }
            else field.Append(ch);
        }
        // The error reports rowNo, which is the line where the unclosed quoted record began.
        if (inQuotes)
            throw Invalid($"{rowNo}. satır: kapatılmamış tırnak.");
        // A last line without a trailing newline is still kept. A file that ends in a newline
        // leaves field and cur empty here, so no extra empty record is added.
        if (field.Length > 0 || cur.Count > 0)
        {
            cur.Add(field.ToString());
            records.Add((rowNo, cur));
        }
        return BuildTabular(ImportFileFormat.Csv, records);
    }

    private static int Count(string s, char c)
    {
        int n = 0;
        foreach (var x in s)
            if (x == c) n++;
        return n;
    }

    // ---------------- XLSX ----------------

    /// <summary>
    /// İlk sayfayı okur: boş hücreler korunur.
    /// </summary>
    public static TabularData ReadXlsx(byte[] content)
    {
        try
        {
            // A malformed archive surfaces as InvalidDataException, which is mapped to the format
            // message at the end of this method.
            using var zip = new ZipArchive(new MemoryStream(content), ZipArchiveMode.Read);
            // Zip bomb sınırı: çok parçalı / aşırı açılan zip reddedilir.
            if (zip.Entries.Count > MaxZipEntries)
                throw Invalid("xlsx içeriği 200 parçayı geçemez.");
            long uncompressed = 0;
            // e.Length is the uncompressed size declared in the archive. Example: a 10 MB entry
            // stored in 40 KB has a ratio of 256 and is rejected. Entries with CompressedLength 0
            // skip the ratio test but still count toward the 32 MB total.
            foreach (var e in zip.Entries)
            {
                uncompressed += e.Length;
                if (uncompressed > MaxUncompressedBytes
                    || (e.CompressedLength > 0 && e.Length / Math.Max(1, e.CompressedLength) > 200))
                    throw Invalid("Dosya onaylandığında çok yoğun bir içerik açıyor. Daha küçük bir dosya deneyin.");
            }
            // The workbook, its relationships and the shared strings are read completely before
            // the sheet itself is streamed.
            var sheetPath = ResolveFirstSheet(zip);
            var sharedStrings = ReadSharedStrings(zip);

            var records = new List<(int Row, List<string> Cells)>();
            var sheetEntry = zip.GetEntry(sheetPath) ?? throw Invalid("xlsx içinde sayfa bulunamadı.");
            using var stream = sheetEntry.Open();
            using var reader = XmlReader.Create(stream, XmlSettings());

            List<string>? current = null;
            int nextRow = 0;
            while (reader.Read())
            {
                if (reader.NodeType != XmlNodeType.Element) continue;
                if (reader.LocalName == "row")
                {
                    // Cells are buffered in current, so a row is stored only when the next row
                    // element or the end of the document is reached.
                    if (current is not null) records.Add((nextRow, current));
                    // Example: rows with r=1 and r=5, followed by a row without r, are numbered 1,
                    // 5 and 6.
                    nextRow = int.TryParse(reader.GetAttribute("r"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var rr) ? rr : nextRow + 1;
                    current = [];
                    if (records.Count > 5000 + 1)
                        throw Invalid("Dosya 5000 satırı geçemez.");
                    // A self-closing row has no cells. It is stored immediately as an empty
                    // record, and setting current to null makes any following c elements be
                    // ignored until the next row.
                    if (reader.IsEmptyElement)
                    {
                        records.Add((nextRow, current));
                        current = null;
                    }
                    continue;
                }
                if (reader.LocalName != "c" || current is null) continue;

                // "C7" maps to index 2. Without a reference, the cell takes the next free
                // position, current.Count.
                int col = ColumnIndex(reader.GetAttribute("r"), current.Count);
                string? cellType = reader.GetAttribute("t");
                // Yalnızca ham değer (<v>) okunur; formül metni ASLA alınmaz → formül-enjeksiyonu yok.
                string value = reader.IsEmptyElement ? string.Empty : ReadCellValue(reader.ReadSubtree(), cellType, sharedStrings);

                // Boş / formül-hatas hücreleri atlamak kolon hizasını bozar → gap'leri doldur.
                while (current.Count < Math.Min(col, 512))
                    current.Add(string.Empty);
                // Gaps are padded with empty strings, so cells A and D give ["a","","","d"].
                // Columns from index 512 on are dropped.
                if (col < 512)
                    current.Add(value);
            }
            if (current is not null) records.Add((nextRow, current));

            return BuildTabular(ImportFileFormat.Xlsx, records);
        }
        catch (InvalidDataException)
        {
            // Archive and XML errors are both shown to the user as an unsupported format.
            throw Invalid("Büyük fiyat listeleri için desteklenen biçim CSV veya XLSX'tir.");
        }
        catch (XmlException)
        {
            throw Invalid("Büyük fiyat listeleri için desteklenen biçim CSV veya XLSX'tir.");
        }
    }

    /// <summary>XXE kapalı XML okuyucu ayarları (harici varlık / DTD yok).</summary>
    private static XmlReaderSettings XmlSettings() => new()
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
        IgnoreComments = true,
        IgnoreWhitespace = false,
    };

    /// <summary>
    /// Finds the first sheet element in workbook.xml, looks up its relationship id in
    /// workbook.xml.rels, and turns the target into a zip path. "worksheets/sheet2.xml" and
    /// "/xl/worksheets/sheet2.xml" both become "xl/worksheets/sheet2.xml". If any step yields
    /// nothing, the default sheet1 path is used.
    /// </summary>
    private static string ResolveFirstSheet(ZipArchive zip)
    {
        // xl/workbook.xml → ilk sheet rId → xl/_rels/workbook.xml.rels → özgün yol.
        string? relId = null;
        using (var wb = XmlReader.Create((zip.GetEntry("xl/workbook.xml") ?? throw Invalid("xlsx workbook yok.")).Open(), XmlSettings()))
        {
            while (wb.Read())
                if (wb.NodeType == XmlNodeType.Element && wb.LocalName == "sheet")
                {
                    // The id is read by namespace URI, so whatever prefix the file declares does
                    // not matter.
                    relId = wb.GetAttribute("id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
                    break;
                }
        }
        if (relId is not null)
        {
            var rels = zip.GetEntry("xl/_rels/workbook.xml.rels");
            if (rels is not null)
            {
                using var r = XmlReader.Create(rels.Open(), XmlSettings());
                while (r.Read())
                    if (r.NodeType == XmlNodeType.Element && r.LocalName == "Relationship" && r.GetAttribute("Id") == relId)
                    {
                        var target = r.GetAttribute("Target");
                        if (target is not null)
                        {
                            target = target.Replace('\\', '/');
                            return target.StartsWith('/') ? target.TrimStart('/') : "xl/" + target;
                        }
                    }
            }
        }
        return "xl/worksheets/sheet1.xml";
    }

    /// <summary>
    /// Each closing si adds exactly one entry, so a cell's numeric index matches the si order. Rich
    /// text with several t runs is concatenated into a single string.
    /// </summary>
    private static List<string> ReadSharedStrings(ZipArchive zip)
    {
        var result = new List<string>();
        var entry = zip.GetEntry("xl/sharedStrings.xml");
        if (entry is null) return result;
        using var reader = XmlReader.Create(entry.Open(), XmlSettings());
        StringBuilder? current = null;
        bool inText = false;
        bool more = reader.Read();
        while (more)
        {
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "t" && current is not null && !inText && !reader.IsEmptyElement)
            {
                // ReadElementContentAsString already moves the reader past the end tag, so the
                // loop continues without calling Read, which would otherwise skip a node.
                current.Append(reader.ReadElementContentAsString());    // ilkel <t>'ye kadar ilerler
                more = !reader.EOF;
                continue;
            }
            if (reader.NodeType == XmlNodeType.Element)
            {
                if (reader.LocalName == "si")
                    current = new StringBuilder();
                else if (reader.LocalName == "t")
                    inText = !reader.IsEmptyElement;
            }
            else if (reader.NodeType == XmlNodeType.EndElement)
            {
                if (reader.LocalName == "t") inText = false;
                else if (reader.LocalName == "si" && current is not null)
                {
                    result.Add(current.ToString());
                    current = null;
                }
            }
            if (result.Count > 200_000)
                throw Invalid("Paylaşılan metin tablosu çok büyük.");
            more = reader.Read();
        }
        return result;
    }

    /// <summary>
    /// Reads one c element through a subtree reader: v holds the stored value and t holds inline
    /// text. For example, t="s" with v="3" returns shared[3], while a non-numeric or out-of-range
    /// index returns empty. Booleans become "True" or "False". Any other type returns the v text,
    /// or the inline text when there is no v.
    /// </summary>
    private static string ReadCellValue(XmlReader cell, string? type, List<string> shared)
    {
        using (cell)
        {
            string? rawV = null;
            var raw = new StringBuilder();
            // The first Read positions the reader on the c element itself; the second one moves
            // into its children.
            cell.Read(); // <c>
            bool inside = cell.Read();
            while (inside)
            {
                if (cell.NodeType == XmlNodeType.Element && !cell.IsEmptyElement)
                {
                    // renkli metin parçaları <rPr> içine bazen bile bazen de düz metin koyar.
                    if (cell.LocalName is "v" or "t")
                    {
                        bool isV = cell.LocalName == "v";
                        string text = cell.ReadElementContentAsString();
                        if (isV) rawV = text; else raw.Append(text);
                        // As with shared strings, the content read already advanced the reader, so
                        // Read is not called again.
                        inside = !cell.EOF;
                        continue;
                    }
                }
                inside = cell.Read();
            }
            return type switch
            {
                "s" when int.TryParse(rawV, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var i)
                         && i >= 0 && i < shared.Count => shared[i],
                "s" => string.Empty,    // bozuk sharedStrings referansı
                "inlineStr" => raw.ToString(),
                "b" => rawV == "1" ? bool.TrueString : bool.FalseString,
                _ => rawV ?? raw.ToString(),
            };
        }
    }

    /// <summary>Excel sütun adı (A, B, …, AA) → 0 tabanlı index.</summary>
    private static int ColumnIndex(string? reference, int fallback)
    {
        // Leading capital letters are read as base 26: "AA12" gives 1*26+1 = 27, which is index
        // 26. Reading stops at the first non-capital letter, and a reference with no leading
        // capitals returns the fallback.
        if (string.IsNullOrEmpty(reference)) return fallback;
        int n = 0;
        foreach (var ch in reference)
        {
            if (ch is < 'A' or > 'Z') break;
            n = n * 26 + (ch - 'A' + 1);
        }
        return n > 0 ? n - 1 : fallback;
    }

    private static TabularData BuildTabular(ImportFileFormat format, List<(int Row, List<string> Cells)> records)
    {
        // Boş satırlar atlanır; kalan ilk kayıt başlık, sonrakiler veridir.
        var nonEmpty = records.Where(r => r.Cells.Any(c => !string.IsNullOrWhiteSpace(c))).ToList();
        // Reaching this point means every record was blank, so there is no header.
        if (nonEmpty.Count == 0)
            throw Invalid("Başlık satırı bulunamadı.");
        // Header cells are trimmed and lose a leading U+FEFF, which can remain after decoding;
        // data cells are only trimmed.
        var header = nonEmpty[0].Cells.Select(c => c.Trim().TrimStart('\uFEFF')).ToList();    // BOM suz başlık
        // A row counts as a comment when its first cell starts with #. Every row in nonEmpty has
        // at least one cell, so Cells[0] exists.
        var rows = nonEmpty.Skip(1)
            .Where(r => !r.Cells[0].TrimStart().StartsWith('#'))    // # ile başlayanlar yorum
            .Select(r => new TabularRow(r.Row, r.Cells.Select(c => c.Trim()).ToList()))
            .ToList();
        if (rows.Count > 5000)
            throw Invalid("Dosya 5000 satırı geçemez.");
        return new TabularData(format, header, rows);
    }

    /// <summary>
    /// Invalid returns the exception rather than throwing it, so callers write throw Invalid(...).
    /// </summary>
    public static DomainException Invalid(string reason) => new("invalid_import_file", reason);

    // ---------------- Hücre normalizasyonu (adapter katmanı) ----------------

    /// <summary>Başlık eşleme anahtarı: "Yabancı Kod" → "yabancikod".</summary>
    public static string NormalizeHeader(string s)
    {
        var sb = new StringBuilder();
        // Turkish-culture lowercasing turns 'I' into 'ı', and the switch then folds letters to
        // ASCII. Example: "İŞLEM No." becomes "islemno".
        var lower = s.Trim().ToLower(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
        foreach (var raw in lower)
        {
            var ch = raw switch
            {
                'ı' or 'İ' => 'i',
                'ş' => 's',
                'ğ' => 'g',
                'ü' => 'u',
                'ö' => 'o',
                'ç' => 'c',
                'â' => 'a',
                'î' => 'i',
                'û' => 'u',
                _ => raw,
            };
            // Spaces and punctuation are dropped, so "Birim-Fiyat" and "birim fiyat" both give the
            // same key.
            if (char.IsLetterOrDigit(ch))
                sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Türk ("2.660,40") ve ingiliz ("2,660.40") sayı biçimleri. Boş → null; geçersiz → false.
    /// Belirsiz veya iki ondalık ayracı olan durumlarda kullanıcı satırda açıkça düzeltmeli.
    /// </summary>
    public static bool TryParseDecimal(string? text, out decimal? value)
    {
        value = null;
        // A blank cell means "no value" rather than an error, so the result is true with a null
        // value.
        if (string.IsNullOrWhiteSpace(text))
            return true;
        // Only digits, commas, dots and minus signs are kept, so currency symbols and spaces
        // disappear: "₺ 1 250,5" becomes "1250,5" and parses as 1250.5.
        var cleaned = new string(text.Where(c => char.IsDigit(c) || c is ',' or '.' or '-').ToArray());
        if (cleaned.Length == 0 || cleaned == "-")
            return false;
        // Son ayraç ondalık kabul edilir; öndeki bin ayraçları atılır.
        var lastComma = cleaned.LastIndexOf(',');
        var lastDot = cleaned.LastIndexOf('.');
        // With both separators present, only the last one survives as the decimal point.
        // "2.660,40" and "2,660.40" both become "2660.40".
        if (lastComma >= 0 && lastDot >= 0)    // iki ayraç: sonuncusu ondalık, diğerleri atılır
        {
            int dec = Math.Max(lastComma, lastDot);
            cleaned = new string(cleaned.Where((c, i) => (c is not ',' and not '.') || i == dec).ToArray()).Replace(',', '.');
        }
        else if (lastComma >= 0)
        {
            // With commas only, a single comma is the decimal point, so "1,250" gives 1.250 and
            // not 1250.
            if (cleaned.Count(c => c == ',') > 1) return false;    // "5,000,00" belirsizliği
            cleaned = cleaned.Replace(',', '.');
        }
        else if (cleaned.Count(c => c == '.') > 1)
            return false;
        // A single dot is taken as a decimal point, so "1.250" gives 1.25; more than one dot was
        // already rejected. A minus sign anywhere but the start makes this parse fail.
        if (!decimal.TryParse(cleaned, System.Globalization.NumberStyles.AllowLeadingSign
                | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out decimal d))
            return false;
        value = d;
        return true;
    }

    public static bool TryParseBool(string? text, out bool? value)
    {
        value = null;
        if (string.IsNullOrWhiteSpace(text))
            return true;
        // Reusing the header normalization makes case, Turkish letters and punctuation irrelevant:
        // "Hayır" becomes "hayir" and "E." becomes "e".
        var normalized = NormalizeHeader(text);
        switch (normalized)
        {
            case "true" or "evet" or "1" or "x" or "e" or "y" or "yes" or "aktif" or "var":
                value = true;
                return true;
            case "false" or "hayir" or "0" or "no" or "pasif" or "yok" or "n" or "h":
                value = false;
                return true;
        }
        // Check marks are compared on the trimmed raw text, because NormalizeHeader would have
        // removed them.
        var raw = text.Trim();
        if (raw is "✓" or "✔")
        {
            value = true;
            return true;
        }
        return false;
    }
}
