namespace Galvotec.Pos.Desktop.Domain.Pdf;

/// <summary>Colour tone of a PDF cell or card.</summary>
public enum PdfTone
{
    Neutral,
    Good,
    Warn,
    Bad,
    Info
}
