/*
 * Reports caller-ID configuration and run state; Problem and LastCallAt may be null.
 */
namespace Galvotec.Pos.Contracts.CallerId;

public sealed record CallerIdStatusDto(bool Enabled, CallerIdSourceKind Source, bool IsRunning,
    string? Problem, DateTimeOffset? LastCallAt);
