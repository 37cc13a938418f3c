/*
 * One row describing a stock document, with display names, its line count and totals instead of
 * the lines themselves.
 */
namespace Galvotec.Pos.Contracts.Inventory;

public sealed record StockDocumentSummaryDto(
	Guid Id,
	string Code,
	StockDocumentType Type,
	int No,
	StockDocumentStatus Status,
	DateOnly BusinessDate,
	DateTimeOffset CreatedAt,
	string CreatedByName,
	string WarehouseName,
	string? SupplierName,
	string? InvoiceNo,
	int LineCount,
	decimal GrossTotal,
	decimal CostTotal);
