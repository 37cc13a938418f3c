namespace Galvotec.Pos.Contracts.Printing;

/// <summary>Panele dönen yazıcı deneme sonucu.</summary>
public sealed record PrinterProbeResultDto(bool Sent, bool PreviewOnly, string? Problem);
