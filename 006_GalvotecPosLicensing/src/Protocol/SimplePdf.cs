/*
 * Renders a title and plain text into a single-font PDF 1.4 byte array without a library. Wrapped
 * lines are split into pages of 52, and object bodies are collected in a list whose position plus
 * one is their object number: catalog, page tree, font, then a page and its content stream for
 * each page. The objects are written in order while their byte offsets are recorded, and those
 * offsets become the cross-reference table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Galvotec.Pos.Licensing.Protocol;

/// <summary>
/// Kütüphanesiz, basit düz metin PDF üretici (Latin-1, Helvetica).
/// WinAnsiEncoding'de karşılığı olmayan karakterler '?' olarak yazılır.
/// </summary>
public static class SimplePdf
{
    /// <summary>
    /// These are A4 dimensions in points, and MaxCharsPerLine counts characters, not glyph widths.
    /// </summary>
    private const int PageWidth = 595, PageHeight = 842;
    private const int Margin = 56, BodySize = 10, HeadSize = 14;
    private const int MaxCharsPerLine = 92;

    public static byte[] FromText(string title, string text)
    {
        var lines = new List<(string Text, bool Head)> { (title, true), ("", false) };
        foreach (var raw in text.Replace("\r", "").Split('\n'))
            foreach (var wr in WrapLine(raw, MaxCharsPerLine))
                lines.Add((wr, false));

        int linesPerPage = 52;
        // The title and blank line count toward the first page, so 110 lines become pages of 52,
        // 52 and 6.
        var pages = lines.Chunk(Math.Max(1, linesPerPage)).ToList();

        var objects = new List<byte[]>();
        // 1: Catalog, 2: Pages, 3: Font, 4.. sayfa başına 2 nesne (page + content)
        var kidsRefs = Enumerable.Range(0, pages.Count).Select(i => 4 + (i * 2)).ToList();
        objects.Add(Latin1($"<< /Type /Catalog /Pages 2 0 R >>"));
        objects.Add(Latin1($"<< /Type /Pages /Kids [{string.Join(' ', kidsRefs.Select(id => $"{id} 0 R"))}] /Count {pages.Count} >>"));
        objects.Add(Latin1("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"));

        foreach (var page in pages)
        {
            var content = new MemoryStream();
            PutText("", ref content);
            int y = PageHeight - Margin;
            foreach (var (ln, head) in page)
            {
                int size = head ? HeadSize : BodySize;
                PutText($"BT /F1 {size} Tf {Margin} {y} Td (", ref content);
                content.Write(EscapeTextForPdf(ln));
                PutText(") Tj ET\n", ref content);
                y -= head ? size + 4 : HeadSize;
            }
            PutText("", ref content);
            var streamBytes = content.ToArray();
            // objects.Count is 3 plus 2 per finished page, so this is the page's own object
            // number, 4 on the first page, with its content at 5.
            var page3 = 4 + objects.Count - 3;
            objects.Add(Latin1($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {PageWidth} {PageHeight}] /Resources << /Font << /F1 3 0 R >> >> /Contents {page3 + 1} 0 R >>"));
            // streams are handled below
            objects.Add(Latin1($"<< /Length {streamBytes.Length} >>\nstream\n") is var header ? header.Concat(streamBytes).Concat(Latin1("\nendstream")).ToArray() : null!);
        }
        using var file = new MemoryStream();
        file.Write(Latin1("%PDF-1.4\n%âãÏÓ\n"));      // binary magic
        var offsets = new List<long>();
        for (int i = 0; i < objects.Count; i++)
        {
            offsets.Add(file.Position);
            file.Write(Latin1($"{i + 1} 0 obj\n"));
            file.Write(objects[i]);
            file.Write(Latin1("\nendobj\n"));
        }
        long xref = file.Position;
        var xrefText = new StringBuilder();
        xrefText.Append(CultureInfo.InvariantCulture, $"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
        // Each entry is a ten-digit offset, generation and flag ending in space and newline; entry
        // 0 is the free head, so Size is count plus one.
        foreach (var off in offsets) xrefText.Append(CultureInfo.InvariantCulture, $"{off:D10} 00000 n \n");
        xrefText.Append(CultureInfo.InvariantCulture, $"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF");
        file.Write(Latin1(xrefText.ToString()));
        return file.ToArray();
    }

    internal static IEnumerable<string> WrapLine(string line, int width)
    {
        // Longer lines are cut at the last space at or before index width, or at width when there
        // is none, and each continuation gets a "..." prefix; width 10 turns "aaaa bbbb cccc" into
        // "aaaa bbbb" and "...cccc".
        if (line.Length <= width) { yield return line; yield break; }
        var rest = line;
        while (rest.Length > width)
        {
            int cut = rest.LastIndexOf(' ', width);
            if (cut <= 0) cut = width;
            yield return rest[..cut].TrimEnd();
            rest = "..." + rest[cut..].TrimStart();
        }
        if (rest.Trim().Length > 0) yield return rest;
    }

    private static byte[] Latin1(string s) => Encoding.Latin1.GetBytes(s);

    /// <summary>Türkçe karakterleri WinAnsi'ye eşler; parantez ve ters bölüyü kaçışlar.</summary>
    internal static byte[] EscapeTextForPdf(string s)
    {
        // Characters 0xA0 to 0xFF keep their code, listed characters are mapped, and others become
        // '?'; parentheses and backslash are escaped, so "(a)" becomes \(a\) inside the Tj string.
        var output = new List<byte>(s.Length);
        foreach (char c in s)
        {
            byte b = c switch
            {
                'Ğ' => 0xD0, 'İ' => 0xDD, 'Ş' => 0xDE,
                'ğ' => 0xF0, 'ı' => 0xFD, 'ş' => 0xFE,
                '…' => (byte)'.',                         // ellipsis (üç nokta)
                '–' or '—' => (byte)'-',
                '·' => 0xB7,
                '“' or '”' => (byte)'"',
                '‘' or '’' => (byte)'\'',
                _ => c < 128 ? (byte)c : (c >= 0xA0 && c <= 0xFF ? (byte)c : (byte)'?'),
            };
            // PDF dizgesinde özel karakterleri kaçışla
            if (b is (byte)'(' or (byte)')' or (byte)'\\') output.Add(0x5C);
            output.Add(b);
        }
        return output.ToArray();
    }

    private static void PutText(string fragment, ref MemoryStream ms)
    {
        var bytes = Latin1(fragment);
        ms.Write(bytes);
    }
}
