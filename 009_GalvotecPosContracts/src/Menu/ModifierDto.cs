namespace Galvotec.Pos.Contracts.Menu
{
    // A single modifier (e.g. "Kalorisiz", "Wrap", "Ekstra Sos") with the
    // price change it applies to a line.
    public sealed record ModifierDto(
        Guid Id,
        string Name,
        ModifierKind Kind,
        decimal PriceDelta,
        int SortOrder,
        bool IsActive);
}
