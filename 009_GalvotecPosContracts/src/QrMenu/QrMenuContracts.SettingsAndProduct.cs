/*
 * Defines two immutable records for a QR menu: a settings request whose data annotations limit
 * each field when a DataAnnotations validator runs, and a product card DTO that carries price,
 * translations, nutrition and display flags. Init-only properties with initializers give defaults
 * to any field left unset.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.QrMenu;

public sealed record QrMenuSettingsRequest
{
    public bool Enabled { get; init; }

    /// <summary>
    /// Required rejects null and empty values by default, so the "" initializer fails validation.
    /// The slug must be supplied, must be 3 to 48 characters long and must match
    /// QrMenuSlug.Pattern.
    /// </summary>
    [Required]
    [StringLength(48, MinimumLength = 3)]
    [RegularExpression(QrMenuSlug.Pattern)]
    public string Slug { get; init; } = "";

    [Required]
    [StringLength(80, MinimumLength = 1)]
    public string DisplayName { get; init; } = "";

    [StringLength(160)]
    public string? Tagline { get; init; }

    [StringLength(160)]
    public string? TaglineEn { get; init; }

    [Required]
    [StringLength(20)]
    public string Theme { get; init; } = "lokmo";

    /// <summary>
    /// The value must be '#' followed by exactly six hex digits, such as "#1A2b3C". A null value
    /// passes the check.
    /// </summary>
    [RegularExpression("^#[0-9A-Fa-f]{6}$")]
    public string? PrimaryColor { get; init; }

    public bool EnglishEnabled { get; init; }

    /// <summary>
    /// The match is case-sensitive, so "EN" fails. Nothing here requires EnglishEnabled to be true
    /// when the value is "en".
    /// </summary>
    [RegularExpression("^(tr|en)$")]
    public string DefaultLanguage { get; init; } = "tr";

    [StringLength(160)]
    public string? Address { get; init; }

    [StringLength(60)]
    public string? City { get; init; }

    /// <summary>
    /// The phone number may contain only digits, '+', parentheses, whitespace and hyphens, and is
    /// at most 24 characters long.
    /// </summary>
    [StringLength(24)]
    [RegularExpression("^[0-9+()\\s-]*$")]
    public string? Phone { get; init; }

    /// <summary>
    /// This flag defaults to true, unlike Enabled and EnglishEnabled.
    /// </summary>
    public bool ShowPrices { get; init; } = true;
}

/// <summary>
/// QR menüde gösterilen ürün kartı; çeviri alanları (NameEn/DescriptionEn) ve
/// besin/alerjen bilgisini de taşır.
/// </summary>
public sealed record QrMenuProductDto
{
    public Guid ProductId { get; init; }
    public string Name { get; init; } = "";
    public string? CategoryName { get; init; }
    public decimal Price { get; init; }
    public string? Description { get; init; }

    public string? NameEn { get; init; }
    public string? DescriptionEn { get; init; }
    public string? Ingredients { get; init; }
    public string? IngredientsEn { get; init; }
    /// <summary>
    /// The empty-array defaults let consumers enumerate these lists without checking for null.
    /// </summary>
    public IReadOnlyList<string> Allergens { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> DietTags { get; init; } = Array.Empty<string>();
    /// <summary>
    /// The nullable nutrition values keep an unset value distinct from zero.
    /// </summary>
    public int? Calories { get; init; }
    public decimal? Protein { get; init; }
    public decimal? Carbs { get; init; }
    public decimal? Fat { get; init; }
    public decimal? ServingGrams { get; init; }

    public bool SoldOut { get; init; }
    public bool Hidden { get; init; }
    public bool Featured { get; init; }

    public QrMenuImageState ImageState { get; init; } = QrMenuImageState.None;
    public string? ImageUrl { get; init; }

    public decimal? CampaignPrice { get; init; }
    public string? CampaignLabel { get; init; }
}
