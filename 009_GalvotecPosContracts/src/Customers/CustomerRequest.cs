/*
 * Input for creating or updating a customer: the detail record's editable fields, each bounded by
 * data annotations.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Customers;

/// <summary>Müşteri oluştur / güncelle isteği.</summary>
public sealed record CustomerRequest
{
    [Required]
    [StringLength(100, MinimumLength = 1)]
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Allows only digits, spaces, plus signs, parentheses and hyphens; a null phone passes
    /// unchecked.
    /// </summary>
    [StringLength(20)]
    [RegularExpression("^[0-9 +()\\-]*$")]
    public string? Phone { get; init; }

    [StringLength(150)]
    [EmailAddress]
    public string? Email { get; init; }

    [StringLength(500)]
    public string? Note { get; init; }

    /// <summary>Müşteri hesabıyla (cariyle) ödeme izni.</summary>
    public bool IsAccountEnabled { get; init; }

    /// <summary>
    /// A null limit skips the range check; a given limit must be from 0 to 100,000,000 inclusive.
    /// </summary>
    [Range(0, 100_000_000)]
    public decimal? CreditLimit { get; init; }

    public bool IsActive { get; init; } = true;
}
