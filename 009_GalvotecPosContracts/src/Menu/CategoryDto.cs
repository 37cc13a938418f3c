/*
 * Immutable menu category record; ExtraStations is null unless a list is supplied.
 */
namespace Galvotec.Pos.Contracts.Menu;

public sealed record CategoryDto(
    Guid Id,
    string Name,
    int SortOrder,
    string Color,
    string KitchenStation,
    bool IsActive,
    IReadOnlyList<string>? ExtraStations = null);
