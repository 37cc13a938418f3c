/*
 * Immutable records for a floor plan: a floor holds areas, each area holds its tables, and each
 * table carries its layout position plus optional live order, reservation and time-charge details.
 */
namespace Galvotec.Pos.Contracts.Floor;

/// <summary>
/// Trailing parameters have defaults, so callers may omit them; TimeChargeMode then falls back to
/// Inherit.
/// </summary>
public sealed record TableDto(
    Guid Id,
    Guid AreaId,
    string Name,
    int Capacity,
    int SortOrder,
    int PosX,
    int PosY,
    bool IsActive,
    TableStatus Status,
    Guid? CurrentOrderId,
    int? CurrentOrderNo,
    decimal? CurrentTotal,
    string? WaiterName,
    DateTimeOffset? OccupiedSince,
    string? ReservationNote,
    int? GuestCount = null,
    TableReservationDto? Reservation = null,
    bool AwaitingFiscalReceipt = false,
    Galvotec.Pos.Contracts.Orders.TableTimeChargeDto? TimeCharge = null,
    Galvotec.Pos.Contracts.Orders.TableTimeChargeMode TimeChargeMode = Galvotec.Pos.Contracts.Orders.TableTimeChargeMode.Inherit,
    Guid? TimeChargeProductId = null);

public sealed record AreaDto(
    Guid Id,
    string Name,
    int SortOrder,
    decimal? ServiceChargePercent,
    bool IsActive,
    IReadOnlyList<TableDto> Tables,
    Galvotec.Pos.Contracts.Orders.AreaTimeChargeDto? TimeCharge = null);

/// <summary>
/// TableRentEnabled is false when omitted.
/// </summary>
public sealed record FloorDto(
    IReadOnlyList<AreaDto> Areas,
    bool TableRentEnabled = false);
