namespace Galvotec.Pos.Desktop.Domain.Pdf;

/// <summary>A table column: its header, its share of the width and its alignment.</summary>
public sealed record PdfColumn(string Header, double Weight = 1, PdfAlign Align = PdfAlign.Left);
