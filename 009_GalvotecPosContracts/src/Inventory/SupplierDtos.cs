using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Inventory;

/// <summary>Response payload for a Supplier.</summary>
public sealed record SupplierDto(
    Guid Id,
    string Name,
    string? TaxNumber,
    string? PhoneMasked,
    string? Note,
    bool IsActive
);

/// <summary>
/// Request payload for creating or updating a supplier.
/// </summary>
public sealed record SupplierRequest
{
    [Required, StringLength(120, MinimumLength = 1)]
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Optional, but when present it must be 10 or 11 ASCII digits with nothing else; "1234567890"
    /// passes, "123-456-7890" fails.
    /// </summary>
    [RegularExpression(@"^[0-9]{10,11}$")]
    public string? TaxNumber { get; init; }

    /// <summary>
    /// Only the length is checked here; the response carries a masked phone instead of this value.
    /// </summary>
    [StringLength(30)]
    public string? Phone { get; init; }

    [StringLength(300)]
    public string? Note { get; init; }

    public bool IsActive { get; init; } = true;
}
