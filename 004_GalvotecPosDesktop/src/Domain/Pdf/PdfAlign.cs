namespace Galvotec.Pos.Desktop.Domain.Pdf;

/// <summary>Horizontal alignment of a PDF column.</summary>
public enum PdfAlign
{
    Left,
    Center,
    Right
}
