/*
 * Recipe contracts: RecipeRequest, holding its RecipeLineRequest lines, is the validated input for
 * a product or portion recipe, and RecipeDto, holding its RecipeLineDto lines and a Cost, is the
 * returned shape.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Inventory;

public sealed record RecipeDto(Guid Id, Guid ProductId, string ProductName,
    Guid? PortionId, string? PortionName, decimal? ScaleOfBase,
    string Note, bool IsActive,
    IReadOnlyList<RecipeLineDto> Lines,
    decimal Cost
);

public sealed record RecipeLineRequest
{
    [NotEmptyGuid] public Guid StockItemId { get; init; }
    /// <summary>
    /// Range bounds are inclusive, so zero is rejected and 0.0001 is the smallest accepted
    /// quantity.
    /// </summary>
    [Range(0.0001, 1_000_000)] public decimal Quantity { get; init; }   // birim başına tüketim
    /// <summary>"birim başına": hangi birimle girdi (Gram/Kilogram/litre vb.).</summary>
    public StockUnit? Unit { get; init; }
    public Guid? ConversionId { get; init; }
    /// <summary>Fire %.</summary>
    [Range(0, 95)] public decimal WastePercent { get; init; }
}

public sealed record RecipeRequest
{
    [NotEmptyGuid] public Guid ProductId { get; init; }
    /// <summary>null = bölünmez ürün; doluysa o porsiyon için reçete.</summary>
    public Guid? PortionId { get; init; }
    /// <summary>Porsiyon için ölçek (0.01–100).</summary>
    [Range(0.01, 100)]
    public decimal? ScaleOfBase { get; init; }
    [StringLength(300)] public string? Note { get; init; }
    /// <summary>
    /// Defaults to true, so a request that omits IsActive yields an active recipe.
    /// </summary>
    public bool IsActive { get; init; } = true;
    /// <summary>
    /// Initialized to an empty list, so Lines is non-null when the request omits it.
    /// </summary>
    [CountRange(0, 100)]
    public List<RecipeLineRequest> Lines { get; init; } = new();
}
