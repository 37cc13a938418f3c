/*
 * Immutable portion record holding its id, name, price and sort position.
 */
namespace Galvotec.Pos.Contracts.Menu;

public sealed record PortionDto(Guid Id, string Name, decimal Price, int SortOrder);
