using System.Text;

namespace Galvotec.Pos.Printing.Labels;

/// <summary>
/// Metnin mürekkep sınırları (advance kutusu değil, gliflerin gerçek dış hatları), kalem
/// konumuna göre piksel cinsinden; y yukarı pozitiftir.
/// </summary>
public static class TextMetrics
{
    /// <summary>Mürekkebin sol ve sağ sınırı; hiç mürekkep yoksa (0, 0).</summary>
    public static (float Left, float Right) InkX(TrueTypeFont font, float size, string text)
    {
        float left = float.MaxValue, right = float.MinValue;
        foreach (var (glyph, penX) in Layout(font, size, text))
        {
            if (glyph.IsEmpty) continue;
            float scale = size / font.UnitsPerEm;
            left = Math.Min(left, penX + glyph.XMin * scale);
            right = Math.Max(right, penX + glyph.XMax * scale);
        }
        return right < left ? (0f, 0f) : (left, right);
    }

    /// <summary>Taban çizgisinin üstündeki en yüksek ve altındaki en düşük mürekkep; boşsa (0, 0).</summary>
    public static (float Ascent, float Descent) InkY(TrueTypeFont font, float size, string text)
    {
        float scale = size / font.UnitsPerEm;
        float top = float.MinValue, bottom = float.MaxValue;
        foreach (var (glyph, _) in Layout(font, size, text))
        {
            if (glyph.IsEmpty) continue;
            top = Math.Max(top, glyph.YMax * scale);
            bottom = Math.Min(bottom, glyph.YMin * scale);
        }
        return top < bottom ? (0f, 0f) : (top, bottom);
    }

    /// <summary>
    /// Her karakterin glifi ve kalem konumu (ilerleme genişliği + kerning); çizim ve ölçüm aynı
    /// yerleşimi kullanır.
    /// </summary>
    internal static IEnumerable<(GlyphOutline Glyph, float PenX)> Layout(TrueTypeFont font, float size, string text)
    {
        float scale = size / font.UnitsPerEm;
        float pen = 0f;
        int previous = -1;
        foreach (Rune rune in (text ?? string.Empty).EnumerateRunes())
        {
            int index = font.GlyphIndex(rune.Value);
            if (previous >= 0) pen += font.Kerning(previous, index) * scale;
            GlyphOutline glyph = font.Glyph(index);
            yield return (glyph, pen);
            pen += glyph.AdvanceWidth * scale;
            previous = index;
        }
    }
}
