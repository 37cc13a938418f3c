namespace Galvotec.Pos.Data;

/// <param name="Rejections">Biri bile varsa yedek reddedilir.</param>
public sealed record SafetyReport(
    IReadOnlyList<string> Rejections,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> DiagramCodeToDrop);
