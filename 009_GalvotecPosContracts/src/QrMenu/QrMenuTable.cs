/*
 * Immutable, value-compared record of a table's code and name; Passive is false when the caller
 * omits it.
 */
namespace Galvotec.Pos.Contracts.QrMenu;

public sealed record QrMenuTable(string Code, string Name, bool Passive = false);
