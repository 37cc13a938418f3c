/*
 * Immutable menu product record with init-only properties, so values are set in object
 * initializers and changed copies are made with with-expressions. Portions are embedded as
 * QrMenuPortion records, while modifier groups are referenced only by Guid. Every list defaults to
 * an empty array, so a list that is never set reads as empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace Galvotec.Pos.Contracts.QrMenu;

public sealed record QrMenuProduct
{
    public Guid Id { get; init; }
    public Guid CategoryId { get; init; }
    /// <summary>
    /// Only Name defaults to an empty string; the other strings stay null unless set.
    /// </summary>
    public string Name { get; init; } = "";
    public string NameEn { get; init; }
    public string Description { get; init; }
    public string DescriptionEn { get; init; }
    public string Ingredients { get; init; }
    public string IngredientsEn { get; init; }
    public decimal Price { get; init; }
    public decimal? CampaignPrice { get; init; }
    public string CampaignLabel { get; init; }
    public string CampaignLabelEn { get; init; }
    public bool IsOpenPrice { get; init; }
    public bool SoldOut { get; init; }
    public bool Featured { get; init; }
    public string ImageId { get; init; }
    public string ThumbImageId { get; init; }
    public int? Calories { get; init; }
    public decimal? Protein { get; init; }
    public decimal? Carbs { get; init; }
    public decimal? Fat { get; init; }
    public decimal? ServingGrams { get; init; }
    public int SortOrder { get; init; }
    /// <summary>
    /// Empty-array defaults keep these lists non-null unless an initializer assigns null.
    /// </summary>
    public IReadOnlyList<QrMenuPortion> Portions { get; init; } = Array.Empty<QrMenuPortion>();
    public IReadOnlyList<Guid> ModifierGroupIds { get; init; } = Array.Empty<Guid>();
    public IReadOnlyList<string> Allergens { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> DietTags { get; init; } = Array.Empty<string>();
}
