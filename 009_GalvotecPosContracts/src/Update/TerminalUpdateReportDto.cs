namespace Galvotec.Pos.Contracts.Update;

using System.ComponentModel.DataAnnotations;

/// <summary>Terminal posts this when it downloads, installs, fails or rolls back an update — so Settings can show "last update: v1.1.27 OK, 2025-06-01 10:04".</summary>
public sealed record TerminalUpdateReportDto
{
    /// <summary>
    /// Required and init-only, so a report can't be built without naming the machine; MaxLength is
    /// enforced only when DataAnnotations validation runs.
    /// </summary>
    [Required, MaxLength(64)] public required string MachineName { get; init; }
    [Required, MaxLength(20)] public required string Component { get; init; }       // "terminal" | "server"
    /// <summary>
    /// FromVersion is optional, so a first install or an unknown previous build may omit it.
    /// </summary>
    [MaxLength(20)] public string? FromVersion { get; init; }
    [Required, MaxLength(20)] public required string ToVersion { get; init; }
    [Required, MaxLength(20)] public required string Outcome { get; init; }          // "downloaded" | "installing" | "installed" | "failed" | "rolled-back"
    [MaxLength(64)] public string? Code { get; init; }
    [MaxLength(500)] public string? Detail { get; init; }
}
