namespace Galvotec.Pos.Desktop.Services;

/// <summary>A library picture suggested for a product name, with its match score (50–100).</summary>
public sealed record LibraryMatch(LibraryImage Image, int Score);
