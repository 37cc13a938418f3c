/*
 * Defines two immutable payload records, one for an order change and one for a table status
 * change, each stamped with its time in At.
 */
namespace Galvotec.Pos.Contracts.Realtime;

/// <summary>
/// ByDeviceId is nullable, so an order change need not name a device.
/// </summary>
public sealed record OrderChangedEvent(
    Guid OrderId,
    int OrderNo,
    Guid? TableId,
    OrderType Type,
    OrderStatus Status,
    decimal TotalAmount,
    decimal PaidAmount,
    string ChangeKind,
    DateTimeOffset At,
    Guid? ByDeviceId);

/// <summary>
/// Only the first eight values are required; the rest default to null or false, so callers may pass
/// just those eight.
/// </summary>
public sealed record TableStatusChangedEvent(
    Guid TableId,
    Guid AreaId,
    string TableName,
    TableStatus Status,
    Guid? CurrentOrderId,
    int? OrderNo,
    decimal? TotalAmount,
    DateTimeOffset At,
    string? WaiterName = null,
    DateTimeOffset? OccupiedSince = null,
    int? GuestCount = null,
    Galvotec.Pos.Contracts.Floor.TableReservationDto? Reservation = null,
    bool AwaitingFiscalReceipt = false,
    Galvotec.Pos.Contracts.Orders.TableTimeChargeDto? TimeCharge = null);
