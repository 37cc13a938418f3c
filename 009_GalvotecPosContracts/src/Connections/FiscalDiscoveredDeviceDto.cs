/*
 * Immutable value record carrying a device's Host, Port and Serial fields.
 */
namespace Galvotec.Pos.Contracts.Connections;

public sealed record FiscalDiscoveredDeviceDto(string Host, int Port, string Serial);
