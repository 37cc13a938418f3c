namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Sihirbaz sayfasındaki tek bir adım ([1] → [2] → [3]).</summary>
public sealed record PairingStep(int No, string Glyph, string Text);
