namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>
/// Kurulum adım çipi: metin + geçerli adım mı + bitmiş mi.
/// </summary>
public sealed record SetupStepChip(string Text, bool IsCurrent, bool IsDone);
