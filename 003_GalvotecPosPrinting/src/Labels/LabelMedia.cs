namespace Galvotec.Pos.Printing.Labels;

/// <summary>Etiket rulosu: boyut, aralık, çözünürlük, baskı yönü ve bit tersliği.</summary>
public sealed record LabelMedia
{
    public double WidthMm { get; init; } = 50;
    public double HeightMm { get; init; } = 30;
    /// <summary>İki etiket arasındaki boşluk (TSPL GAP).</summary>
    public double GapMm { get; init; } = 2;
    public int Dpi { get; init; } = 203;
    public bool Rotate180 { get; init; }
    public bool InvertBits { get; init; }
}
