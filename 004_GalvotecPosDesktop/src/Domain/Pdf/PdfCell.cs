namespace Galvotec.Pos.Desktop.Domain.Pdf;

/// <summary>A table cell's text and colour tone; plain text makes a neutral cell.</summary>
public sealed record PdfCell(string? Text, PdfTone Tone = PdfTone.Neutral)
{
    public static implicit operator PdfCell(string? text) => new(text);
}
