/*
 * Describes stock returned from a warehouse to a supplier, with the supplier, invoice and note
 * fields all optional.
 */
using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Inventory;

/// <summary>Tedarikçiye iade hareketi — sevk ile aynı satırlar.</summary>
public sealed record SupplierReturnRequest
{
    [NotEmptyGuid] public Guid WarehouseId { get; init; }
    /// <summary>
    /// No attribute ties SupplierId to SupplierName, so either, both or neither may be sent.
    /// </summary>
    public Guid? SupplierId { get; init; }
    [StringLength(120)] public string? SupplierName { get; init; }
    [StringLength(40)] public string? InvoiceNo { get; init; }
    [StringLength(500)] public string? Note { get; init; }

    [Required, CountRange(1, 200)]
    public List<StockDocumentLineRequest> Lines { get; init; } = new();
}
