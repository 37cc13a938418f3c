/*
 * Holds a purchase draft with its lines, totals, supplier and posting details, and derives from
 * its status whether it is editable or active.
 */
using System.Text.Json.Serialization;

namespace Galvotec.Pos.Contracts.Purchasing;

/// <summary>
/// Trailing parameters are optional: SlipNo defaults to empty, the others to null.
/// </summary>
public sealed record PurchaseDraftDto(
    Guid   Id,
    string Code,
    int    No,
    PurchaseDraftStatus Status,
    DateOnly BusinessDate,
    DateTimeOffset CreatedAt,
    string CreatedByName,
    Guid   WarehouseId,
    string WarehouseName,
    Guid?  SupplierId,
    string SupplierName,
    string Note,
    DateOnly? ExpectedDate,
    decimal NetTotal,
    decimal VatTotal,
    decimal GrossTotal,
    Guid?   PostedDocumentId,
    string  PostedDocumentCode,
    DateTimeOffset? PostedAt,
    string CancelReason,
    IReadOnlyList<PurchaseDraftLineDto> Lines,
    string SlipNo       = "",
    DateTimeOffset? SentAt         = null,
    DateTimeOffset? ReceivedAt     = null,
    string? SupplierTaxNumber      = null,
    string? SupplierPhone          = null,
    string? SupplierEmail          = null,
    string? BusinessName           = null)
{
    /// <summary>
    /// Kept out of JSON; a Sent draft is locked for editing, unlike Open or Received.
    /// </summary>
    [JsonIgnore]
    public bool CanEdit   => Status is PurchaseDraftStatus.Open or PurchaseDraftStatus.Received;
    /// <summary>
    /// Also kept out of JSON; any status other than Open, Sent or Received counts as inactive.
    /// </summary>
    [JsonIgnore]
    public bool IsActive  => Status is PurchaseDraftStatus.Open or PurchaseDraftStatus.Sent
                                    or PurchaseDraftStatus.Received;
}
