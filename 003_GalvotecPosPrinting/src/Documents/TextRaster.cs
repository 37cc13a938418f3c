using System.Collections.Concurrent;
using System.Text;
using Galvotec.Pos.Printing.EscPos;
using Galvotec.Pos.Printing.Labels;
using Galvotec.Pos.Printing.Profiles;
using Galvotec.Pos.Printing.Text;

namespace Galvotec.Pos.Printing.Documents;

/// <summary>
/// Kod sayfası Türkçe harfleri basamayan yazıcılar için satırı resme çevirir: her karakter
/// yazıcının kendi hücresi boyunda (en × 2·en nokta) tek aralıklı bir sistem yazı tipinden (yoksa
/// etiket yazı tiplerinden) çizilir; büyütme, kalın, altı çizili ve ters baskı yazıcının yaptığı
/// gibi uygulanır. Önizleme aynı hücreleri geri okur.
/// </summary>
public sealed class TextRaster
{
    private static readonly ConcurrentDictionary<int, TextRaster> Rasters = new();

    /// <summary>Geri okumada tanınan karakterler: ASCII, iki kod sayfasının harfleri ve ₺.</summary>
    private static readonly string Alphabet = new(
        Enumerable.Range(0x20, 0x5F).Select(i => (char)i)
            .Concat(TurkishCodePages.Table(PrinterCodePage.Cp857).Keys)
            .Concat(TurkishCodePages.Table(PrinterCodePage.Pc1254).Keys)
            .Append('₺')
            .Distinct()
            .ToArray());

    /// <summary>Normal ve kalın yüz; hiçbir yazı tipi yüklenemezse null (süreç başına bir kez).</summary>
    private static readonly Lazy<(LabelFace Regular, LabelFace Bold)?> Faces = new(LoadFaces);

    private readonly (LabelFace Regular, LabelFace Bold) _faces;
    private readonly ConcurrentDictionary<(bool Bold, char C), bool[]> _glyphs = new();
    private readonly ConcurrentDictionary<(TextSize, bool, bool, bool), Dictionary<string, char>> _readers = new();

    private TextRaster(int cellWidth, (LabelFace Regular, LabelFace Bold) faces)
    {
        CellWidth = cellWidth;
        _faces = faces;
    }

    private int CellWidth { get; }
    private int CellHeight => CellWidth * 2;

    /// <summary>Hücre eni (nokta) için raster; yazı tipi yoksa ya da hücre 8 noktadan darsa null.</summary>
    public static TextRaster? For(int cellWidth) =>
        cellWidth < 8 || Faces.Value is not { } faces
            ? null
            : Rasters.GetOrAdd(cellWidth, w => new TextRaster(w, faces));

    /// <summary>Satırdaki bir karakterin nokta eni: 576 nokta / 48 sütun = 12.</summary>
    public static int CellWidthFor(PrinterProfile profile) => profile.DotsPerLine / profile.Width;

    /// <summary>ASCII dışı bir karakter içeren satır (Türkçe harfler, ₺ …) resim olarak basılır.</summary>
    public static bool NeedsImage(string line) => line.Any(c => c > '~');

    public MonoBitmap Render(string text, bool bold = false, TextSize size = TextSize.Normal,
        bool underline = false, bool inverse = false)
    {
        var (cw, ch) = CellSize(size);
        int width = Math.Max(1, text.Length * cw);
        int bytesPerRow = (width + 7) / 8;
        var data = new byte[bytesPerRow * ch];
        for (int i = 0; i < text.Length; i++)
        {
            bool[] cell = Cell(text[i], bold, size, underline, inverse);
            for (int y = 0; y < ch; y++)
                for (int x = 0; x < cw; x++)
                    if (cell[y * cw + x])
                    {
                        int px = i * cw + x;
                        data[y * bytesPerRow + px / 8] |= (byte)(0x80 >> (px % 8));
                    }
        }
        return new MonoBitmap(width, ch, data);
    }

    /// <summary>
    /// Bu sınıfın çizdiği bir satır resmini metne çevirir; hücre eni resmin yüksekliğinden,
    /// büyütme ve biçim hücrelerin eşleşmesinden bulunur. Tanınmazsa null.
    /// </summary>
    public static (string Text, bool Wide)? TryReadAny(MonoBitmap image)
    {
        foreach (bool tall in new[] { false, true })
        {
            int cellHeight = tall ? image.Height / 2 : image.Height;
            if (cellHeight * (tall ? 2 : 1) != image.Height || cellHeight % 2 != 0) continue;
            if (For(cellHeight / 2) is not { } raster) continue;
            foreach (bool wide in new[] { false, true })
            {
                var size = (wide ? TextSize.DoubleWidth : TextSize.Normal) | (tall ? TextSize.DoubleHeight : TextSize.Normal);
                int cw = raster.CellSize(size).Width;
                int count = image.Width / cw;
                // Satır sonundaki dolgu en çok 7 noktadır (GS v 0 eni bayt cinsindendir).
                if (count == 0 || image.Width - count * cw >= 8) continue;
                for (int style = 0; style < 8; style++)
                    if (raster.TryRead(image, count, size, (style & 1) != 0, (style & 2) != 0, (style & 4) != 0) is { } text)
                        return (text, wide);
            }
        }
        return null;
    }

    private (int Width, int Height) CellSize(TextSize size) =>
        (CellWidth * (size.HasFlag(TextSize.DoubleWidth) ? 2 : 1), CellHeight * (size.HasFlag(TextSize.DoubleHeight) ? 2 : 1));

    private string? TryRead(MonoBitmap image, int count, TextSize size, bool bold, bool underline, bool inverse)
    {
        var (cw, ch) = CellSize(size);
        var reader = _readers.GetOrAdd((size, bold, underline, inverse), _ =>
        {
            var table = new Dictionary<string, char>();
            foreach (char c in Alphabet)
                table.TryAdd(Key(Cell(c, bold, size, underline, inverse)), c);
            return table;
        });
        var text = new StringBuilder(count);
        var dots = new bool[cw * ch];
        for (int i = 0; i < count; i++)
        {
            for (int y = 0; y < ch; y++)
                for (int x = 0; x < cw; x++)
                    dots[y * cw + x] = image.IsBlack(i * cw + x, y);
            if (!reader.TryGetValue(Key(dots), out char c)) return null;
            text.Append(c);
        }
        return text.ToString();
    }

    private static string Key(bool[] dots) => string.Create(dots.Length, dots, (span, d) =>
    {
        for (int i = 0; i < d.Length; i++) span[i] = d[i] ? '1' : '0';
    });

    /// <summary>Büyütülmüş (nokta ikilenerek), altı çizilmiş ve gerekirse ters çevrilmiş hücre.</summary>
    private bool[] Cell(char c, bool bold, TextSize size, bool underline, bool inverse)
    {
        bool[] glyph = _glyphs.GetOrAdd((bold, c), k => DrawGlyph(k.Bold, k.C));
        var (cw, ch) = CellSize(size);
        int sx = cw / CellWidth, sy = ch / CellHeight;
        var dots = new bool[cw * ch];
        for (int y = 0; y < ch; y++)
            for (int x = 0; x < cw; x++)
            {
                int gx = x / sx, gy = y / sy;
                bool black = glyph[gy * CellWidth + gx] || (underline && gy == CellHeight - 2);
                dots[y * cw + x] = black != inverse;
            }
        return dots;
    }

    /// <summary>Karakteri hücreye ortalar; hücreden geniş glif yatayda daraltılır.</summary>
    private bool[] DrawGlyph(bool bold, char c)
    {
        LabelFace face = bold ? _faces.Bold : _faces.Regular;
        float size = CellHeight / (face.Ascent - face.Descent);
        string s = c.ToString();
        var (ink0, ink1) = TextMetrics.InkX(face.Font, size, s);
        float inkWidth = ink1 - ink0;
        float squeeze = inkWidth > CellWidth - 1 ? (CellWidth - 1) / inkWidth : 1f;
        var canvas = new LabelCanvas(CellWidth, CellHeight);
        canvas.DrawText(face.Font, size, (CellWidth - inkWidth * squeeze) / 2f - ink0 * squeeze,
            face.Ascent * size, s, bold: true, squeeze);
        LabelBitmap bitmap = canvas.ToBitmap();
        var dots = new bool[CellWidth * CellHeight];
        for (int y = 0; y < CellHeight; y++)
            for (int x = 0; x < CellWidth; x++)
                dots[y * CellWidth + x] = bitmap.IsBlack(x, y);
        return dots;
    }

    private static (LabelFace, LabelFace)? LoadFaces()
    {
        var winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var win = Path.Combine(winDir is { Length: > 0 } ? winDir : @"C:\Windows", "Fonts");
        // Tek aralıklı aileler: l / I / 1 ve O / 0 ayrı çizilir, hücreye sığar.
        (string Dir, string Regular, string Bold)[] families =
        [
            (win, "consola.ttf", "consolab.ttf"),
            (win, "cour.ttf", "courbd.ttf"),
            ("/usr/share/fonts/truetype/dejavu", "DejaVuSansMono.ttf", "DejaVuSansMono-Bold.ttf"),
            ("/usr/share/fonts/truetype/liberation", "LiberationMono-Regular.ttf", "LiberationMono-Bold.ttf"),
        ];
        foreach (var (dir, regular, bold) in families)
        {
            if (TrueTypeFont.TryLoad(Path.Combine(dir, regular), out _) is not { } r
                || TrueTypeFont.TryLoad(Path.Combine(dir, bold), out _) is not { } b)
                continue;
            try
            {
                return (new LabelFace(r), new LabelFace(b));
            }
            catch (Exception e) when (e is InvalidDataException or IndexOutOfRangeException)
            {
                // bozuk font dosyası — sonraki aileye geç
            }
        }
        return LabelFonts.IsSystemAvailable ? (LabelFonts.System.Regular, LabelFonts.System.Bold) : null;
    }
}
