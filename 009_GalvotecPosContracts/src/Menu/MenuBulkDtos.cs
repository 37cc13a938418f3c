/*
 * Describes the request for adding categories together with their products in one call, and the
 * counts returned. Limits rest on data annotations: CountRange bounds the list sizes, and length,
 * pattern and range attributes bound each field.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Menu;

/// <summary>
/// Bulk menu ekleme — kategoriler + alt ürünler tek istekte. Restoran primed edildiğinde
/// kategori sayfası boyutunda (≤40 kategori, ≤300 ürün) gönderilir.
/// </summary>
public sealed record MenuBulkRequest
{
    [CountRange(minimum: 1, maximum: 40)]
    public List<MenuBulkCategory> Categories { get; init; } = new();
}

public sealed record MenuBulkCategory
{
    [Required, StringLength(60, MinimumLength = 1)]
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Optional; when set it must be "#" plus six or eight hex digits, e.g. "#FF8800" or
    /// "#FF880080".
    /// </summary>
    [RegularExpression(@"^#[0-9A-Fa-f]{6}([0-9A-Fa-f]{2})?$")]
    public string? Color { get; init; }

    [StringLength(40)]
    public string? KitchenStation { get; init; }

    /// <summary>
    /// The product count is bounded per category, and an empty list is accepted.
    /// </summary>
    [CountRange(minimum: 0, maximum: 300)]
    public List<MenuBulkProduct> Products { get; init; } = new();
}

public sealed record MenuBulkProduct
{
    [Required, StringLength(100, MinimumLength = 1)]
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Both bounds are inclusive, so a price of zero passes.
    /// </summary>
    [Range(0, 1_000_000)]
    public decimal Price { get; init; }
}

public sealed record MenuBulkResultDto(
    int CategoriesAdded,
    int ProductsAdded,
    int ProductsSkipped);
