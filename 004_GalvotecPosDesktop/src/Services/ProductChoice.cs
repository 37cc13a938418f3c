/*
 * Holds an optional portion id together with the chosen modifier ids.
 */
namespace Galvotec.Pos.Desktop.Services;

public sealed record ProductChoice(Guid? PortionId, IReadOnlyList<Guid> ModifierIds);
