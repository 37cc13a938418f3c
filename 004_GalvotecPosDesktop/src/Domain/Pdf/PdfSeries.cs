namespace Galvotec.Pos.Desktop.Domain.Pdf;

/// <summary>A chart series; a muted one is drawn thin and grey, a dashed one with a dashed line.</summary>
public sealed record PdfSeries(string Name, IReadOnlyList<decimal> Values, bool Muted = false, bool Dashed = false);
