namespace Galvotec.Pos.Printing.Labels;

/// <summary>Glif anahat noktası (TrueType font birimlerinde, y yukarı); OnCurve = eğri üzerinde.</summary>
public readonly record struct GlyphPoint(float X, float Y, bool OnCurve);

/// <summary>Glifin vektör anahattı: kapalı konturlar (font birimlerinde, y yukarı),
/// ilerleme genişliği ve sınır kutusu.</summary>
public sealed record GlyphOutline(
    IReadOnlyList<GlyphPoint[]> Contours,
    int AdvanceWidth,
    int XMin,
    int YMin,
    int XMax,
    int YMax)
{
    /// <summary>
    /// Glyphs such as the space have no contours but still have an advance width.
    /// </summary>
    public bool IsEmpty => Contours.Count == 0;
}
