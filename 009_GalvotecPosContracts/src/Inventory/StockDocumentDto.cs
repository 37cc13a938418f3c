/*
 * Defines an immutable record that carries one stock document's header data, including warehouses,
 * supplier and invoice details, approval and reversal links and totals, together with its lines.
 */
namespace Galvotec.Pos.Contracts.Inventory;

/// <summary>
/// Record equality compares Lines by list reference, so two copies with equal line contents but
/// separate list instances are not equal.
/// </summary>
public sealed record StockDocumentDto(
    Guid Id,
    string Code,
    StockDocumentType Type,
    int No,
    StockDocumentStatus Status,
    DateOnly BusinessDate,
    DateTimeOffset CreatedAt,
    string CreatedByName,
    Guid WarehouseId,
    string WarehouseName,
    Guid? TargetWarehouseId,
    string? TargetWarehouseName,
    Guid? SupplierId,
    string? SupplierName,
    string? InvoiceNo,
    DateOnly? InvoiceDate,
    string? CounterpartyBranchCode,
    string? ExternalReference,
    WasteReason? WasteReason,
    string? Note,
    string? ApprovedByName,
    DateTimeOffset? ApprovedAt,
    Guid? ReversalOfId,
    Guid? ReversedById,
    string? ReverseReason,
    decimal NetTotal,
    decimal VatTotal,
    decimal GrossTotal,
    decimal CostTotal,
    IReadOnlyList<StockDocumentLineDto> Lines);
