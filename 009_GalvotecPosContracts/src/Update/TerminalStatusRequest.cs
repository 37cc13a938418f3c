/*
 * Carries a terminal's machine name and running version, both required and length-capped by
 * validation attributes.
 */
namespace Galvotec.Pos.Contracts.Update;

using System.ComponentModel.DataAnnotations;

public sealed record TerminalStatusRequest
{
    /// <summary>
    /// The C# required modifier forces callers to set it when constructing the record.
    /// </summary>
    [Required, MaxLength(64)] public required string MachineName { get; init; }
    [Required, MaxLength(20)] public required string Version { get; init; }   // the terminal build actually running
}
