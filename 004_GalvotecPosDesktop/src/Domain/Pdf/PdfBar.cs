/*
 * Immutable record for one labelled bar; Detail defaults to null and Tone to Neutral.
 */
namespace Galvotec.Pos.Desktop.Domain.Pdf;

/// <summary>
/// Value and ValueText are set separately; nothing here keeps them consistent.
/// </summary>
public sealed record PdfBar(
 string Label,
 decimal Value,
 string ValueText,
 string? Detail = null, PdfTone Tone = PdfTone.Neutral);
