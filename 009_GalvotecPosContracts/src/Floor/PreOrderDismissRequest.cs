/*
 * Request body giving the reason for closing a pending reservation, limited to 3–200 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Floor;

public sealed record PreOrderDismissRequest
{
    /// <summary>Bekleyen rezervasyonu kapatma gerekçesi.</summary>
    [Required, StringLength(200, MinimumLength = 3)]
    public string Reason { get; init; } = string.Empty;
}
