namespace Galvotec.Pos.Desktop.Domain.Pdf;

/// <summary>
/// A figure card: label, value, an optional hint and change against the previous period
/// (LowerIsBetter turns a rise red).
/// </summary>
public sealed record PdfCard(
    string Label,
    string Value,
    string? Hint = null,
    decimal? DeltaPercent = null,
    bool LowerIsBetter = false,
    PdfTone Tone = PdfTone.Neutral);
