using System.Text.Json.Serialization;

namespace Galvotec.Pos.Contracts.QrMenu;

/// <summary>
/// Table-service request from the customer's QR phone to the staff floor plan.
/// Kind=SessionEnd is "bill me/pay me" (the cloud→relay request-kill only carries
/// ids + kind, so the relay can't push a SessionEnd from a DB row); everything else
/// carries a snapshot (Note / Lines + DisplayTotal) so the floor-plan pop-up shows
/// it.
/// </summary>
public sealed record QrTableRequestDto(
    Guid Id,
    Guid? TableId,
    string TableName,
    QrTableRequestKind Kind,
    QrTableRequestStatus Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset ReceivedAt,
    string? Note,
    IReadOnlyList<QrTableRequestLineDto>? Lines,
    decimal? DisplayTotal,
    string? HandledBy,
    DateTimeOffset? HandledAt,
    /// <summary>Human-readable outcome text the relay has set after handling this
    /// request ("Order #160 placed on Table 1", "Bill opened for Table 3", …) so the
    /// customer's QR site can show what happened to their call-waiter / notes.</summary>
    string? Message,
    /// <summary>So the customer's QR site can render "klaar" events even when localStorage
    /// was cleared (cookies/cache wiped). The relay populates this when the request finishes
    /// (placed → synced OrderId; closed → orders.payment_order_id of the resulting bill;
    /// cancelled → null).</summary>
    Guid? OrderId)
{
    /// <summary>
    /// Only Pending and Delivered count as open; any other status is treated as finished. JsonIgnore keeps
    /// this derived flag out of the payload, so receivers compute it from Status rather than
    /// trusting a serialized copy.
    /// </summary>
    [JsonIgnore] public bool IsOpen { get { return Status == QrTableRequestStatus.Pending
        || Status == QrTableRequestStatus.Delivered; } }
}

/// <summary>
/// UnitPrice is per single unit, so a line's amount is UnitPrice × Quantity, e.g. 3 × 2.50 = 7.50;
/// DisplayTotal is a separate snapshot value and is not recomputed from these lines here.
/// </summary>
public sealed record QrTableRequestLineDto(
    Guid ProductId,
    string ProductName,
    string? PortionName,
    IReadOnlyList<string>? Modifiers,
    int Quantity,
    string? Note,
    decimal UnitPrice);
