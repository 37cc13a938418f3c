/*
 * Holds a single license mode as an immutable string value.
 */
namespace Galvotec.Pos.Server.Integration.Licensing;

public sealed record LicenseRuntime(string Mode);
