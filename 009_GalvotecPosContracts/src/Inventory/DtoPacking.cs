/*
 * Request and response records for purchase reports, linking stock items to menu products, and
 * setting up resale stock, with input limits declared through data annotations.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Inventory;

public sealed record SupplierPurchaseReportDto(
    DateOnly From,
    DateOnly To,
    decimal NetTotal,
    decimal VatTotal,
    decimal GrossTotal,
    IReadOnlyList<SupplierPurchaseDto> Suppliers,
    IReadOnlyList<StockDocumentSummaryDto> Documents);

public sealed record NewMenuProductRequest
{
    [StringLength(100)]
    public required string Name { get; init; }
    [NotEmptyGuid]
    public required Guid CategoryId { get; init; }
    /// <summary>
    /// Range bounds are inclusive, so both 0 and 1,000,000 are accepted prices.
    /// </summary>
    [Range(0, 1_000_000)]
    public required decimal Price { get; init; }
    public Guid? TaxRateId { get; init; }
}

public sealed record StockItemMenuLinkRequest
{
    public Guid? ProductId { get; init; }
    public NewMenuProductRequest? NewProduct { get; init; }
    public required bool ReplaceExistingRecipe { get; init; }
}

public sealed record StockItemMenuLinkDto(
    StockItemDto Item,
    Guid ProductId,
    string ProductName,
    bool ProductCreated,
    RecipeDto Recipe);

public sealed record SetupResaleEntry
{
    [NotEmptyGuid]
    public required Guid ProductId { get; init; }
    /// <summary>
    /// A null PackSize passes this check, because Range treats null as valid; a value that is set
    /// must lie between 2 and 10,000.
    /// </summary>
    [Range(2, 10_000)]
    public int? PackSize { get; init; }
}

public sealed record SetupResaleRequest
{
    [Required]
    [CountRange(1, 500)]
    public required List<SetupResaleEntry> Items { get; init; } = [];
}

public sealed record SetupResaleResultItem(
    Guid ProductId,
    string ProductName,
    SetupOutcome Outcome,
    Guid? StockItemId,
    string? Reason);
