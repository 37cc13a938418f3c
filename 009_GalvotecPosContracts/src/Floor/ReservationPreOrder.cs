/*
 * Carries a reservation's pre-order between client and server: the response record reports kitchen
 * timing, lines, total, deposit and transfer state. The request records bound the submitted lines
 * with validation attributes.
 */
using System.ComponentModel.DataAnnotations;

using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Floor;

/// <summary>
/// The last three fields are optional, so a record built from the positional fields alone reports a
/// pre-order that cannot be transferred and has no dismissal.
/// </summary>
public sealed record ReservationPreOrderDto(
    Guid ReservationId,
    Guid? SetMenuId,
    string? SetMenuName,
    decimal? SetMenuPrice,
    int KitchenLeadMinutes,
    DateTimeOffset KitchenSendAt,
    DateTimeOffset? KitchenTicketSentAt,
    DateTimeOffset? PrepTicketPrintedAt,
    DateTimeOffset? TransferredAt,
    Guid? OrderId,
    string? Note,
    IReadOnlyList<PreOrderLineDto> Lines,
    decimal EstimatedTotal,
    PreOrderDepositDto Deposit,
    bool CanTransfer = false,
    DateTimeOffset? TransferDismissedAt = null,
    string? TransferDismissReason = null);

public sealed record PreOrderLineRequest
{
    /// <summary>
    /// Range lets null pass, so an omitted slot is valid; a given slot must be 1 to 99.
    /// </summary>
    [Range(1, 99)] public int? SlotNo { get; init; }
    [NotEmptyGuid] public Guid ProductId { get; init; }
    [NotEmptyGuid] public Guid? PortionId { get; init; }
    /// <summary>
    /// Defaults to 1, and fractional amounts down to 0.001 pass.
    /// </summary>
    [Range(0.001, 999)] public decimal Quantity { get; init; } = 1;
    [CountRange(0, 30)] public List<Guid> ModifierIds { get; init; } = [];
    [StringLength(200)] public string? Note { get; init; }
    public bool FromSetMenu { get; init; }
}

public sealed record ReservationPreOrderRequest
{
    [NotEmptyGuid] public Guid? SetMenuId { get; init; }
    /// <summary>
    /// Defaults to 30 minutes when omitted.
    /// </summary>
    [Range(0, 240)] public int KitchenLeadMinutes { get; init; } = 30;
    [StringLength(300)] public string? Note { get; init; }
    [CountRange(0, 200)] public List<PreOrderLineRequest> Lines { get; init; } = [];
    public bool PrintPrepTicket { get; init; }
}
