using System.Globalization;
using System.Text;

namespace Galvotec.Pos.Printing.Labels;

/// <summary>
/// Bitmap'leri yazıcı dilinin ham baytlarına çevirir.
///
/// TSPL:    SIZE mm / GAP / DIRECTION / REFERENCE / CLS / BITMAP / PRINT 1,1
/// ZPL:     ^XA ^MN ^PW ^LL ^LH ^PO ^FO ^GFA ^PQ1 ^XZ
/// ESC/POS: GS v 0 raster (en fazla 255 satırlık parçalar)
/// </summary>
public static class LabelEncoder
{
    /// <summary>
    /// Any language other than Zpl or EscPos, including Tspl, gets TSPL output, so an unlisted
    /// language never throws.
    /// </summary>
    public static byte[] Encode(LabelLanguage language, IReadOnlyList<LabelBitmap> labels, LabelMedia media) =>
        language switch
        {
            LabelLanguage.Zpl    => Zpl(labels, media),
            LabelLanguage.EscPos => EscPos(labels, media),
            _                    => Tspl(labels, media),   // Tspl ve diğer diller
        };

    /// <summary>
    /// Invariant culture keeps the decimal point a dot on every locale, and "0.##" keeps at most
    /// two decimals, so 50.125 becomes "50.13".
    /// </summary>
    private static string Mm(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Rough size only. For 384x240 dots the raster is 48*240 = 11520 bytes, so ZPL gives 23160,
    /// ESC/POS gives 11520+8+12 = 11540 and TSPL gives 11640.
    /// </summary>
    public static int EstimateBytes(LabelLanguage language, int widthDots, int heightDots)
    {
        // Each row is rounded up to whole bytes, so a width of 385 dots takes 49 bytes.
        var raster = ((widthDots + 7) / 8) * heightDots;
        return language switch
        {
            LabelLanguage.Zpl    => 2 * raster + 120,                      // görüntü çift-hex
            LabelLanguage.EscPos => raster + 8 * ((heightDots + 254) / 255) + 12, // 255 yükseklik parçaları
            _                    => raster + 120,                          // TSPL
        };
    }

    public static byte[] Tspl(IReadOnlyList<LabelBitmap> labels, LabelMedia media)
    {
        using var ms = new MemoryStream();
        void W(string s) => ms.Write(Encoding.ASCII.GetBytes(s));

        // Media setup is sent once for the whole job; only the bitmap part repeats per label.
        W($"SIZE {Mm(media.WidthMm)} mm,{Mm(media.HeightMm)} mm\r\n");
        W($"GAP {Mm(media.GapMm)} mm,0 mm\r\n");
        W($"DIRECTION {(media.Rotate180 ? 0 : 1)},0\r\n");
        W("REFERENCE 0,0\r\n");
        foreach (var l in labels)
        {
            W("CLS\r\n");
            // The raw bitmap bytes follow right after this header with no encoding, so the header
            // must give the exact row length and row count.
            W($"BITMAP 0,0,{l.BytesPerRow},{l.Height},0,");
            foreach (var b in l.Data)
                ms.WriteByte(media.InvertBits ? b : unchecked((byte)~b));
            W("\r\n");
            W("PRINT 1,1\r\n");   // 1 kopya
        }
        return ms.ToArray();
    }

    public static byte[] Zpl(IReadOnlyList<LabelBitmap> labels, LabelMedia media)
    {
        // ^GFA: çift-hex görüntü verisi; InvertBits ile bitler ters çevrilir.
        var sb = new StringBuilder();
        foreach (var l in labels)
        {
            // Both total-byte fields of ^GFA carry the binary length, not the hex text length,
            // which is twice as long.
            var bin = l.Data.Length;
            sb.Append("^XA^MNY")
              .Append("^PW").Append(l.Width.ToString(CultureInfo.InvariantCulture))
              .Append("^LL").Append(l.Height.ToString(CultureInfo.InvariantCulture))
              .Append("^LH0,0^PO").Append(media.Rotate180 ? 'I' : 'N');
            sb.Append("^FO0,0^GFA,").Append(bin).Append(',').Append(bin).Append(',')
              .Append(l.BytesPerRow).Append(',');
            foreach (var b in l.Data)
                sb.Append((media.InvertBits ? unchecked((byte)~b) : b).ToString("X2",
                    CultureInfo.InvariantCulture));
            sb.Append("^FS^PQ1^XZ\r\n");
        }
        return Encoding.ASCII.GetBytes(sb.ToString());
    }

    public static byte[] EscPos(IReadOnlyList<LabelBitmap> labels, LabelMedia media)
    {
        using var ms = new MemoryStream();
        foreach (var original in labels)
        {
            // ESC/POS has no print-direction command, so the image is turned in memory before it
            // is sent.
            var l = media.Rotate180 ? Rotate180(original) : original;
            // ESC @ resets the printer for each label, so settings from an earlier label or job do
            // not carry over.
            ms.Write([0x1B, 0x40,           // ESC @
                      0x1C, 0x2E,           // FS . — çift baytlı karakter modunu kapat
                      0x1B, 0x61, 0x01]);   // ESC a 1 — ortala
            // GS v 0 — raster; yükseklik en fazla 255 satırlık parçalar halinde
            var bytesPerRow = l.BytesPerRow;
            // One GS v 0 block can hold at most 255 rows here; a 600-row label is sent as blocks
            // of 255, 255 and 90 rows.
            for (int y = 0; y < l.Height; y += 255)
            {
                var rows = Math.Min(255, l.Height - y);
                // Width in bytes and height in rows are sent low byte first.
                ms.Write([0x1D, 0x76, 0x30, 0x00,
                          (byte)(bytesPerRow & 0xFF), (byte)(bytesPerRow >> 8),
                          (byte)(rows & 0xFF), (byte)(rows >> 8)]);
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < bytesPerRow; c++)
                    {
                        var b = l.Data[(y + r) * bytesPerRow + c];
                        ms.WriteByte(media.InvertBits ? unchecked((byte)~b) : b);
                    }
            }
            ms.Write([0x1B, 0x61, 0x00,     // ortalamayı geri al
                      0x1D, 0x56, 0x42, 0x03]); // besleme + kesme
        }
        return ms.ToArray();
    }

    /// <summary>Bitmap'i 180° döndürür (mantıksal bitmap, bit 1 = siyah).</summary>
    public static LabelBitmap Rotate180(LabelBitmap src)
    {
        var bpr = src.BytesPerRow;
        // Padding bits past Width stay white, because only real pixels are copied.
        var dst = new byte[src.Data.Length]; // hepsi 0 = beyaz
        for (int y = 0; y < src.Height; y++)
            for (int x = 0; x < src.Width; x++)
                if (src.IsBlack(x, y))
                {
                    int nx = src.Width - 1 - x, ny = src.Height - 1 - y;
                    // The target bit is counted from the most significant bit, so x=0 maps to
                    // 0x80.
                    dst[ny * bpr + (nx >> 3)] |= (byte)(0x80 >> (nx & 7));
                }
        return new LabelBitmap(src.Width, src.Height, dst);
    }

    /// <summary>Bellek içi etiket baytlarının dilini ilk komuttan tespit eder ve etiketleri sayar;
    /// tanınmazsa null.</summary>
    public static (LabelLanguage Dil, int EtiketSayisi)? Detect(ReadOnlySpan<byte> data)
    {
        // Only output that starts with the TSPL setup line is recognised; output that starts with
        // CLS or anything else is not.
        if (data.StartsWith("SIZE "u8))
        {
            // her `PRINT ` bir etiket sayılır
            int count = 0;
            // Each search resumes just past the previous "PRINT ", so no match is counted twice.
            // An input with no PRINT yields 0.
            for (int i = data.IndexOf("PRINT "u8); i >= 0; i = data.Slice(i + 6).IndexOf("PRINT "u8) is >= 0 and var r ? i + 6 + r : -1)
                count++;
            return (LabelLanguage.Tspl, count);
        }
        if (data.StartsWith("^XA"u8))
        {
            int count = 0;
            var rest = data;
            // Counts only closed ^XA...^XZ blocks; a trailing unterminated block is not counted.
            for (int i = rest.IndexOf("^XZ"u8); i >= 0; i = rest.IndexOf("^XZ"u8))
            {
                count++;
                rest = rest[(i + 3)..];
            }
            return (LabelLanguage.Zpl, count);
        }
        return null; // ESC/POS ve diğerleri tanınmaz
    }
}
