/*
 * Request body pairing the current PIN with a new one; an omitted PIN stays empty and fails
 * Required.
 */
using System.ComponentModel.DataAnnotations;

using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Auth;

public sealed record ChangePinRequest
{
    [Required]
    [Pin]
    public string CurrentPin { get; init; } = string.Empty;

    [Required]
    [Pin]
    public string NewPin { get; init; } = string.Empty;
}
