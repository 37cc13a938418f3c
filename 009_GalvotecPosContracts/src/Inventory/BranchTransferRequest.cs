/*
 * Describes a warehouse-to-branch stock transfer as an init-only request record checked by
 * data-annotation attributes. The branch code must be 2 to 20 characters, so "A-1" passes while
 * "A" and "-AB" fail.
 */
using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Inventory;

/// <summary>Şubeye devir — sevk ile aynı satırlar.</summary>
public sealed record BranchTransferRequest
{
    [NotEmptyGuid] public Guid WarehouseId { get; init; }
    /// <summary>Şube kodu — gövdeden gelir, ASCII kuralına uyar.</summary>
    [Required, RegularExpression("^[A-Za-z0-9][A-Za-z0-9-]{1,19}$")] public string BranchCode { get; init; } = string.Empty;
    [StringLength(60)] public string? ExternalReference { get; init; }
    [StringLength(500)] public string? Note { get; init; }

    /// <summary>
    /// Required only rejects null, and Lines defaults to an empty list.
    /// </summary>
    [Required, CountRange(1, 200)]
    public List<StockDocumentLineRequest> Lines { get; init; } = new();
}
