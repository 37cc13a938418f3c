using Galvotec.Pos.Printing.Documents;

namespace Galvotec.Pos.Printing.Labels;

/// <summary>
/// Tek renkli çizim yüzeyi (nokta başına 1 bit, 1 = siyah): çizgiler, yuvarlak köşeli kutular,
/// TrueType dış hatlarından yazı ve ölçeklenen logo. Kenar dışına düşen noktalar atılır.
/// </summary>
public sealed class LabelCanvas
{
    private readonly int _width;
    private readonly int _height;
    private readonly bool[] _dots;

    public LabelCanvas(int width, int height)
    {
        _width = width;
        _height = height;
        _dots = new bool[width * height];
    }

    private void Set(int x, int y, bool black)
    {
        if (x >= 0 && y >= 0 && x < _width && y < _height) _dots[y * _width + x] = black;
    }

    /// <summary>[x0, x1) aralığında, y'den başlayarak <paramref name="thickness"/> kalınlıkta yatay çizgi.</summary>
    public void HLine(int x0, int x1, int y, int thickness)
    {
        for (int yy = y; yy < y + thickness; yy++)
            for (int x = x0; x < x1; x++)
                Set(x, yy, true);
    }

    /// <summary>Yuvarlak uçlu kalın çizgi: merkezi doğru parçasına en çok width/2 uzak noktalar.</summary>
    public void Line(float x0, float y0, float x1, float y1, float width)
    {
        float r = width / 2f;
        int minX = (int)MathF.Floor(MathF.Min(x0, x1) - r), maxX = (int)MathF.Ceiling(MathF.Max(x0, x1) + r);
        int minY = (int)MathF.Floor(MathF.Min(y0, y1) - r), maxY = (int)MathF.Ceiling(MathF.Max(y0, y1) + r);
        float dx = x1 - x0, dy = y1 - y0, len2 = dx * dx + dy * dy;
        for (int y = minY; y <= maxY; y++)
            for (int x = minX; x <= maxX; x++)
            {
                float px = x + 0.5f - x0, py = y + 0.5f - y0;
                float t = len2 == 0 ? 0 : Math.Clamp((px * dx + py * dy) / len2, 0f, 1f);
                float ex = px - t * dx, ey = py - t * dy;
                if (ex * ex + ey * ey <= r * r) Set(x, y, true);
            }
    }

    /// <summary>Yuvarlak köşeli kutu çerçevesi; çizgi kutunun içine doğru <paramref name="stroke"/> kalınlıktadır.</summary>
    public void RoundRect(int x, int y, int w, int h, int radius, int stroke)
    {
        for (int yy = y; yy < y + h; yy++)
            for (int xx = x; xx < x + w; xx++)
                if (InRoundRect(xx, yy, x, y, w, h, radius)
                    && !InRoundRect(xx, yy, x + stroke, y + stroke, w - 2 * stroke, h - 2 * stroke, Math.Max(0, radius - stroke)))
                    Set(xx, yy, true);
    }

    /// <summary>Dolu yuvarlak köşeli kutu; <paramref name="black"/> false ise alanı beyaza boyar.</summary>
    public void FillRoundRect(int x, int y, int w, int h, int radius, bool black)
    {
        for (int yy = y; yy < y + h; yy++)
            for (int xx = x; xx < x + w; xx++)
                if (InRoundRect(xx, yy, x, y, w, h, radius))
                    Set(xx, yy, black);
    }

    private static bool InRoundRect(int px, int py, int x, int y, int w, int h, int radius)
    {
        if (w <= 0 || h <= 0 || px < x || py < y || px >= x + w || py >= y + h) return false;
        radius = Math.Min(radius, Math.Min(w, h) / 2);
        // Köşe dairelerinin merkezine göre uzaklık; köşe bölgesi dışındaki her nokta içeridedir.
        float cx = Math.Clamp(px + 0.5f, x + radius, x + w - radius);
        float cy = Math.Clamp(py + 0.5f, y + radius, y + h - radius);
        float ddx = px + 0.5f - cx, ddy = py + 0.5f - cy;
        return ddx * ddx + ddy * ddy <= radius * radius;
    }

    /// <summary>
    /// Metni kalem konumu ve taban çizgisinden çizer. <paramref name="bold"/> mürekkebin rengidir:
    /// true siyah yazar, false koyu zemin (ör. sayaç rozeti) üstüne beyaz yazar.
    /// <paramref name="scaleX"/> glifleri yatayda daraltır.
    /// </summary>
    public void DrawText(TrueTypeFont font, float size, float penX, float baseline, string text, bool bold, float scaleX = 1f)
    {
        float scale = size / font.UnitsPerEm;
        foreach (var (glyph, pen) in TextMetrics.Layout(font, size, text))
        {
            if (glyph.IsEmpty) continue;
            var edges = new List<(float X0, float Y0, float X1, float Y1)>();
            foreach (GlyphPoint[] contour in glyph.Contours)
            {
                var points = Flatten(contour, size);
                for (int i = 0; i < points.Count; i++)
                {
                    var (ax, ay) = points[i];
                    var (bx, by) = points[(i + 1) % points.Count];
                    edges.Add((penX + (pen + ax * scale) * scaleX, baseline - ay * scale,
                               penX + (pen + bx * scale) * scaleX, baseline - by * scale));
                }
            }
            Fill(edges, bold);
        }
    }

    /// <summary>
    /// TrueType konturu (ikinci derece B-spline) çokgene: eğri dışı iki nokta arasında örtük eğri
    /// üstü orta nokta vardır; her eğri boyuta göre birkaç doğru parçasına bölünür.
    /// </summary>
    private static List<(float X, float Y)> Flatten(GlyphPoint[] contour, float size)
    {
        int n = contour.Length;
        var result = new List<(float, float)>();
        // Başlangıç: ilk eğri üstü nokta, yoksa ilk iki eğri dışı noktanın ortası.
        int start = Array.FindIndex(contour, p => p.OnCurve);
        GlyphPoint first = start >= 0
            ? contour[start]
            : new GlyphPoint((contour[0].X + contour[n - 1].X) / 2, (contour[0].Y + contour[n - 1].Y) / 2, true);
        if (start < 0) start = n - 1;
        int steps = Math.Clamp((int)(size / 6), 2, 12);
        (float X, float Y) current = (first.X, first.Y);
        result.Add(current);
        (float X, float Y)? control = null;
        for (int k = 1; k <= n; k++)
        {
            GlyphPoint p = contour[(start + k) % n];
            if (!p.OnCurve)
            {
                if (control is { } c)
                {
                    var mid = ((c.X + p.X) / 2, (c.Y + p.Y) / 2);
                    Curve(result, current, c, mid, steps);
                    current = mid;
                }
                control = (p.X, p.Y);
                continue;
            }
            if (control is { } ctrl) Curve(result, current, ctrl, (p.X, p.Y), steps);
            else result.Add((p.X, p.Y));
            current = (p.X, p.Y);
            control = null;
        }
        if (control is { } last) Curve(result, current, last, (first.X, first.Y), steps);
        return result;
    }

    private static void Curve(List<(float, float)> into, (float X, float Y) a, (float X, float Y) c, (float X, float Y) b, int steps)
    {
        for (int i = 1; i <= steps; i++)
        {
            float t = (float)i / steps, u = 1 - t;
            into.Add((u * u * a.X + 2 * u * t * c.X + t * t * b.X, u * u * a.Y + 2 * u * t * c.Y + t * t * b.Y));
        }
    }

    /// <summary>Sıfır olmayan sarım kuralıyla tarama satırı dolgusu; nokta merkezleri örneklenir.</summary>
    private void Fill(List<(float X0, float Y0, float X1, float Y1)> edges, bool black)
    {
        if (edges.Count == 0) return;
        int minY = Math.Max(0, (int)MathF.Floor(edges.Min(e => MathF.Min(e.Y0, e.Y1))));
        int maxY = Math.Min(_height - 1, (int)MathF.Ceiling(edges.Max(e => MathF.Max(e.Y0, e.Y1))));
        var crossings = new List<(float X, int Winding)>();
        for (int y = minY; y <= maxY; y++)
        {
            float sy = y + 0.5f;
            crossings.Clear();
            foreach (var (x0, y0, x1, y1) in edges)
            {
                if ((y0 <= sy) == (y1 <= sy)) continue;
                crossings.Add((x0 + (sy - y0) / (y1 - y0) * (x1 - x0), y1 > y0 ? 1 : -1));
            }
            crossings.Sort((a, b) => a.X.CompareTo(b.X));
            int winding = 0;
            for (int i = 0; i < crossings.Count - 1; i++)
            {
                winding += crossings[i].Winding;
                if (winding == 0) continue;
                int from = (int)MathF.Ceiling(crossings[i].X - 0.5f), to = (int)MathF.Ceiling(crossings[i + 1].X - 0.5f);
                for (int x = from; x < to; x++) Set(x, y, black);
            }
        }
    }

    /// <summary>Logoyu (x, y, w, h) kutusuna en yakın komşu ile ölçekler; yalnız siyah noktaları çizer.</summary>
    public void DrawImage(MonoBitmap image, int x, int y, int w, int h)
    {
        for (int yy = 0; yy < h; yy++)
            for (int xx = 0; xx < w; xx++)
                if (image.IsBlack(xx * image.Width / w, yy * image.Height / h))
                    Set(x + xx, y + yy, true);
    }

    public LabelBitmap ToBitmap()
    {
        int bytesPerRow = (_width + 7) / 8;
        var data = new byte[bytesPerRow * _height];
        for (int y = 0; y < _height; y++)
            for (int x = 0; x < _width; x++)
                if (_dots[y * _width + x])
                    data[y * bytesPerRow + x / 8] |= (byte)(0x80 >> (x % 8));
        return new LabelBitmap(_width, _height, data);
    }
}
