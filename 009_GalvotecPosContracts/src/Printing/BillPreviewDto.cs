namespace Galvotec.Pos.Contracts.Printing;

// The rendered bill preview: Text is the character grid (rows joined by `\n`),
// Width its column span.
public sealed record BillPreviewDto(
    string Text,
    int Width);
