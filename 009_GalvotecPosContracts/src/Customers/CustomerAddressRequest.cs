/*
 * Input for adding or updating an address: the address record's fields without the Id, each
 * length-bounded by data annotations.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Customers;

/// <summary>Adres ekle / güncelle isteği.</summary>
public sealed record CustomerAddressRequest
{
    /// <summary>
    /// Defaults to "Ev", so Required rejects only an explicitly sent null, empty or whitespace
    /// title.
    /// </summary>
    [Required]
    [StringLength(40, MinimumLength = 1)]
    public string Title { get; init; } = "Ev";

    [Required]
    [StringLength(300, MinimumLength = 3)]
    public string AddressLine { get; init; } = string.Empty;

    [StringLength(60)]
    public string? District { get; init; }

    [StringLength(60)]
    public string? City { get; init; }

    [StringLength(300)]
    public string? Directions { get; init; }
}
