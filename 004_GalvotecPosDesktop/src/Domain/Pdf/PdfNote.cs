/*
 * Immutable record holding one text note, whose Tone defaults to Info.
 */
namespace Galvotec.Pos.Desktop.Domain.Pdf;

public sealed record PdfNote(string Text, PdfTone Tone = PdfTone.Info);
