namespace Galvotec.Pos.Desktop.Domain.Pdf;

/// <summary>The business name and logo printed in a report's header.</summary>
public sealed record PdfBranding(string BusinessName, byte[]? Logo);
