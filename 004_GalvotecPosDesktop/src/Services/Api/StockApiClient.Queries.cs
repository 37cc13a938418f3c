/*
 * Immutable filter records for stock queries; a null filter leaves that field unset, and paging
 * starts at page 1.
 */
using Galvotec.Pos.Contracts.Inventory;

namespace Galvotec.Pos.Desktop.Services.Api;

/// <summary>
/// Documents can also be filtered by supplier and status, and list 50 per page by default.
/// </summary>
public sealed record StockDocumentQuery(
    StockDocumentType? Type = null,
    StockDocumentStatus? Status = null,
    DateOnly? From = null,
    DateOnly? To = null,
    Guid? SupplierId = null,
    int Page = 1,
    int PageSize = 50);

/// <summary>
/// Movements can instead be narrowed to an item, warehouse, document or order, at 100 per page.
/// </summary>
public sealed record StockMovementQuery(
    Guid? ItemId = null,
    Guid? WarehouseId = null,
    StockMovementType? Type = null,
    DateOnly? From = null,
    DateOnly? To = null,
    Guid? DocumentId = null,
    Guid? OrderId = null,
    int Page = 1,
    int PageSize = 100);
