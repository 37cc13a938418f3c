/*
 * Carries a backup password; validation requires 12 to 128 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.SystemInfo;

public sealed record CreateBackupRequest
{
    [Required, StringLength(128, MinimumLength = 12)]
    public string Password { get; init; } = string.Empty;
}
