namespace Galvotec.Pos.Contracts.Floor;

/// <summary>Read model for client/admin reservation UIs.</summary>
public sealed record ReservationDto(
    Guid Id,
    Guid? TableId,
    string TableName,
    string CustomerName,
    string? PhoneMasked,
    int PartySize,
    DateTimeOffset ReservedFor,
    int LockLeadMinutes,
    DateTimeOffset LockStartsAt,
    DateTimeOffset NoShowAfter,
    string? Note,
    ReservationStatus Status,
    ReservationPhase Phase,
    DateTimeOffset? ArrivedAt,
    DateTimeOffset CreatedAt,
    string CreatedBy,
    bool HasPreOrder = false,
    decimal? PreOrderTotal = null,
    decimal? DepositAmount = null,
    Guid? OrderId = null,
    Guid? PendingTransferOrderId = null,
    bool PreOrderTransferPending = false,
    string? PreOrderTransferReason = null,
    bool PreOrderAskTable = false);

/// <summary>Sa telefonom u punom formatu — operativno, sme videti samo tablet/nalog za stolove.</summary>
public sealed record ReservationDetailDto(ReservationDto Reservation, string? Phone);
