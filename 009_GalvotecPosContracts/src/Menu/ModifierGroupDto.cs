namespace Galvotec.Pos.Contracts.Menu
{
    // A modifier group with its constraint (e.g. "Sandviç tipi (in/on the
    // cafe)" - MinSelect=1, MaxSelect=1). Modifiers are nested so a single
    // record carries the whole group.
    public sealed record ModifierGroupDto(
        Guid Id,
        string Name,
        int MinSelect,
        int MaxSelect,
        int SortOrder,
        bool IsActive,
        IReadOnlyList<ModifierDto> Modifiers);
}
