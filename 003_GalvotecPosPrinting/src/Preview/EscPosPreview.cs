/*
 * Turns an ESC/POS byte stream into plain-text preview lines for tests and debugging. RenderLines
 * walks the bytes once and collects printable characters in a line buffer. Alignment, double width
 * and code page are state set by earlier commands and applied to later text. Line feeds and feed
 * commands close the buffer into aligned lines, while cut, drawer, beep, QR, barcode and
 * unreadable raster commands become bracketed marker lines. Raster images first go through
 * ReadTextImage, which tries to recover text from the bitmap, and Render joins the same lines with
 * newlines.
 */
using System.Text;
using Galvotec.Pos.Printing.Text;

namespace Galvotec.Pos.Printing.Preview;

/// <summary>
/// ESC/POS komut akışını test ve hata ayıklama için düz metne çevirir.
/// </summary>
public static class EscPosPreview
{
    /// <summary>
    /// Görsel kesim komutunun düz metin önizlemesindeki karşılığı.
    /// </summary>
    public const string CutMarker = "[--- KESİM ---]";

    /// <summary>
    /// Çekmece açma komutunun düz metin önizlemesindeki karşılığı.
    /// </summary>
    public const string DrawerMarker = "[ÇEKMECE]";

    /// <summary>
    /// Yazıcı bipinin düz metin önizlemesindeki karşılığı.
    /// </summary>
    public const string BeepMarker = "[BİP]";

    /// <summary>
    /// Raster görsel komutunun düz metin önizlemesindeki karşılığı.
    /// </summary>
    public const string ImageMarkerPrefix = "[LOGO ";

    /// <summary>
    /// Veriyi okunur satırlar olarak döndürür.
    /// </summary>
    /// <param name="data">Yazıcıya gönderilecek ESC/POS verisi.</param>
    /// <param name="width">Karakter genişliği.</param>
    /// <param name="codePage">Ham baytların çözüleceği kod sayfası.</param>
    /// <param name="markDoubleWidth">Çift genişlikli satırları aralıklı yazarak ESC/POS'taki iki kat genişlik burcunu göster.</param>
    /// <returns>Boş satırlar dahil önizleme satırları.</returns>
    public static IReadOnlyList<string> RenderLines(byte[] data, int width = 48, PrinterCodePage codePage = PrinterCodePage.Cp857, bool markDoubleWidth = false)
    {
        var lines = new List<string>();
        var current = new StringBuilder();
        var align = TextAlign.Left;
        var doubleWidth = false;

        // Closes the buffered text into one line, even when the buffer is empty, so a bare 0x0A
        // yields an empty preview line; trailing padding from alignment is trimmed.
        void Flush()
        {
            var text = current.ToString();

            if (doubleWidth && markDoubleWidth)
            {
                text = string.Join(' ', text.ToCharArray());
            }

            lines.Add(TextLayout.Align(text, width, align).TrimEnd());
            current.Clear();
        }

        // Pending text is flushed first so a marker never merges with it; a marker at least as
        // wide as the line is kept as-is, otherwise any non-left alignment (right included)
        // centers it.
        void Marker(string marker)
        {
            if (current.Length > 0)
            {
                Flush();
            }
            lines.Add(marker.Length >= width
                ? marker
                : TextLayout.Align(marker, width, align == TextAlign.Left ? TextAlign.Left : TextAlign.Center).TrimEnd());
        }

        var codePageCurrent = codePage;
        byte[]? lastQr = null;

        // Reads past the end return 0, so a truncated command decodes with zero parameters instead
        // of throwing.
        byte At(int idx) => idx < data.Length ? data[idx] : (byte)0;

        var i = 0;
        while (i < data.Length)
        {
            var b = data[i];
            switch (b)
            {
                case 0x0A:
                    Flush(); i++; break;
                // Carriage returns are dropped; only 0x0A ends a line.
                case 0x0D:
                    i++; break;
                case 0x1B:
                    switch (At(i + 1))
                    {
                        case 0x40: // ESC @ sıfırlama
                            align = TextAlign.Left;
                            doubleWidth = false;
                            i += 2;
                            break;
                        case 0x61: // ESC a hizalama
                            // The modulo accepts both numeric and ASCII-digit parameters: 0x31
                            // (49) % 48 gives 1, the same as 0x01; anything above 2 is clamped to
                            // 2.
                            align = (TextAlign)Math.Min(2, At(i + 2) % 48);
                            i += 3;
                            break;
                        case 0x74: // ESC t kod sayfası
                            // An unknown table number leaves the current code page in effect.
                            codePageCurrent = TurkishCodePages.PageForCommandNumber(At(i + 2)) ?? codePageCurrent;
                            i += 3;
                            break;
                        case 0x64: // ESC d satır besleme
                            // Unlike a plain 0x0A, this flushes only non-empty text, then adds one
                            // empty line per requested feed, so ESC d 3 after "AB" gives "AB" plus
                            // three blank lines.
                            if (current.Length > 0)
                            {
                                Flush();
                            }
                            var feedCount = At(i + 2);
                            for (var n = 0; n < feedCount; n++)
                            {
                                lines.Add(string.Empty); // ileri akışı açıkça göster
                            }
                            i += 3;
                            break;
                        case 0x70: // ESC p çekmece
                            Marker(DrawerMarker);
                            // ESC p carries three parameter bytes, so the whole command is five
                            // bytes.
                            i += 5;
                            break;
                        case 0x42: // ESC B bip
                            Marker(BeepMarker);
                            i += 4;
                            break;
                        // These commands take exactly one parameter byte and do not change the
                        // preview.
                        case 0x20: case 0x21: case 0x2D: case 0x33:
                        case 0x45: case 0x47: case 0x4D: case 0x56:
                        case 0x72:
                            i += 3;
                            break;
                        // Any other ESC command is assumed to have no parameters and skips only
                        // its two bytes.
                        case 0x32: i += 2; break;
                        default: i += 2; break;
                    }
                    break;
                case 0x1C:
                    // ayrılmış FS komutları
                    i += 2;
                    break;
                case 0x1D:
                    switch (At(i + 1))
                    {
                        case 0x21: // GS ! karakter büyütme
                            // Only the upper nibble (width factor) is checked; height scaling in
                            // the lower nibble has no effect on the preview.
                            doubleWidth = (At(i + 2) & 0xF0) != 0;
                            i += 3;
                            break;
                        case 0x56: // GS V kesim
                            var mode = At(i + 2);
                            Marker(CutMarker);
                            // Modes 0x41 and 0x42 carry an extra feed byte after the mode.
                            i += mode is 0x41 or 0x42 ? 4 : 3;
                            break;
                        case 0x28 when At(i + 2) == 0x6B: // GS ( k QR frame
                            // The little-endian length counts the bytes after pL/pH, including the
                            // three header bytes before the payload that starts at i + 8.
                            var dataLength = At(i + 3) + At(i + 4) * 256;
                            var action = At(i + 6);
                            if (action == 0x50 && dataLength >= 3)
                            {
                                // Storing "ABC" gives dataLength 6 and keeps 3 bytes; the copy is
                                // clamped to what remains in the buffer.
                                lastQr = data.AsSpan(i + 8, Math.Min(dataLength - 3, data.Length - (i + 8))).ToArray();
                            }
                            else if (action == 0x51 && lastQr != null)
                            {
                                // Only the most recently stored payload is shown, decoded as
                                // UTF-8, and only when a print request follows a store.
                                Marker("[QR: " + Encoding.UTF8.GetString(lastQr) + "]");
                            }
                            // Five bytes for GS ( k pL pH plus the counted length, e.g. 11 for the
                            // "ABC" store.
                            i += 5 + dataLength;
                            break;
                        case 0x6B: // GS k barkod
                            var barcodeType = At(i + 2);
                            string barcodeData;
                            if (barcodeType <= 6)
                            {
                                // Types 0 to 6 use NUL-terminated data; a missing terminator takes
                                // the rest of the buffer.
                                var end = Array.IndexOf<byte>(data, 0x00, i + 3);
                                if (end < 0)
                                {
                                    end = data.Length;
                                }
                                barcodeData = Encoding.ASCII.GetString(data, i + 3, end - (i + 3));
                                Marker($"[BARKOD: {barcodeData}]");
                                // Resumes just after the NUL terminator.
                                i = end + 1;
                                break;
                            }
                            // Higher types instead give a one-byte length before the data.
                            var dataLen = At(i + 3);
                            barcodeData = Encoding.ASCII.GetString(data, i + 4, Math.Min(dataLen, data.Length - (i + 4)));
                            // For type 0x49 a leading two-character prefix that starts with '{' is
                            // dropped, so "{B12345" shows as "12345".
                            if (barcodeType == 0x49 && barcodeData.StartsWith('{'))
                            {
                                barcodeData = barcodeData[2..];
                            }
                            Marker($"[BARKOD: {barcodeData}]");
                            i += 4 + dataLen;
                            break;
                        case 0x76 when At(i + 2) == 0x30: // GS v0 raster görsel
                            // Both sizes are little-endian; one bit per pixel, so 48 bytes per row
                            // is a 384-pixel-wide image.
                            var bytesPerRow = At(i + 4) + At(i + 5) * 256;
                            var rows = At(i + 6) + At(i + 7) * 256;
                            var image = ReadTextImage(data, i + 8, bytesPerRow, rows);
                            if (image is { } read)
                            {
                                if (current.Length > 0)
                                {
                                    Flush();
                                }
                                // Recovered text is added as its own line and gets the same letter
                                // spacing as double-width text when marking is on.
                                lines.Add(read.Wide && markDoubleWidth
                                    ? string.Join(' ', read.Text.ToCharArray())
                                    : read.Text);
                            }
                            else
                            {
                                // Unreadable images show their pixel size, for example "[LOGO
                                // 384x120]".
                                Marker($"{ImageMarkerPrefix}{bytesPerRow * 8}x{rows}]");
                            }
                            // Skips the 8-byte header and the full bitmap whether or not it was
                            // readable.
                            i += 8 + bytesPerRow * rows;
                            break;
                        case 0x42: case 0x48: case 0x66: case 0x68: case 0x77:
                            i += 3;
                            break;
                        default: i += 2; break;
                    }
                    break;
                default:
                    // Other control bytes below 0x20 are silently ignored.
                    if (b >= 0x20)
                    {
                        current.Append(TurkishCodePages.DecodeByte(b, codePageCurrent));
                    }
                    i++;
                    break;
            }
        }
        // A trailing line feed already flushed the buffer, so no extra empty line is added here.
        if (current.Length > 0)
        {
            Flush();
        }
        return lines;
    }

    /// <summary>
    /// GS v 0 raster görselini okunabiliyorsa metne çevirir.
    /// </summary>
    private static (string Text, bool Wide)? ReadTextImage(byte[] data, int offset, int bytesPerRow, int height)
    {
        // Kesilmiş doğrulama/arabellek çıktılarında okumayı dene ama kütüphane istisnasını sızdırma.
        if (bytesPerRow <= 0 || height <= 0 || offset + (long)bytesPerRow * height > data.Length)
        {
            // The long product keeps the bounds check from overflowing; non-positive sizes or a
            // bitmap running past the data end count as unreadable.
            return null;
        }

        try
        {
            // The reader's result is returned directly; a null from it means no text was
            // recognized.
            return Documents.TextRaster.TryReadAny(new Documents.MonoBitmap(
                bytesPerRow * 8,
                height,
                data.AsSpan(offset, bytesPerRow * height).ToArray()));
        }
        catch (ArgumentException)
        {
            // Only argument errors become "unreadable"; other exceptions still propagate to the
            // caller.
            return null;
        }
    }

    /// <summary>
    /// Veriyi tek bir önizleme metni olarak döndürür.
    /// </summary>
    /// <param name="data">Yazıcıya gönderilecek ESC/POS verisi.</param>
    /// <param name="width">Karakter genişliği.</param>
    /// <param name="codePage">Ham baytların çözüleceği kod sayfası.</param>
    /// <param name="markDoubleWidth">Çift genişlikli satırları aralıklı yazarak ESC/POS'taki iki kat genişlik burcunu göster.</param>
    /// <returns>Önizleme metni.</returns>
    public static string Render(byte[] data, int width = 48, PrinterCodePage codePage = PrinterCodePage.Cp857, bool markDoubleWidth = false)
        => string.Join('\n', RenderLines(data, width, codePage, markDoubleWidth));
}
