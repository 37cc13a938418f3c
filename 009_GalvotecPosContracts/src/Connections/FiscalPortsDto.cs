/*
 * Immutable record carrying a read-only list of port name strings.
 */
namespace Galvotec.Pos.Contracts.Connections;

public sealed record FiscalPortsDto(IReadOnlyList<string> Ports);
