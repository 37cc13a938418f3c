/*
 * Models a dining table with its layout data, its link to the current order and its status.
 * Occupy, RequestBill, MarkOccupied and Release move a table through an order. Reserve and
 * CancelReservation toggle the reserved state only while no order is attached. SetTimeCharge
 * stores how a time-based table charge applies and, in custom mode, which product it uses.
 */
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;

namespace Galvotec.Pos.Core.Floor;

public sealed class Table : Entity
{
    public string Name { get; private set; } = string.Empty;

    private Table()
    {
        Name = string.Empty;
    }

    public Table(Guid areaId, string name, int capacity = 4, int sortOrder = 0)
    {
        AreaId = areaId;
        // A new table starts at position 0,0, active and Empty.
        Update(name, capacity, sortOrder, 0, 0, true);
        Status = TableStatus.Empty;
    }

    public Guid AreaId { get; private set; }
    public int Capacity { get; private set; }
    public int SortOrder { get; private set; }
    public int PosX { get; private set; }
    public int PosY { get; private set; }
    public bool IsActive { get; private set; }
    public TableStatus Status { get; private set; }
    public Guid? CurrentOrderId { get; private set; }
    public DateTimeOffset? OccupiedSince { get; private set; }
    public string? ReservationNote { get; private set; }

    public void Update(string name, int capacity, int sortOrder, int posX, int posY, bool isActive)
    {
        Name = RequireText(name, "name_required", 30);
        // Capacity is clamped, not rejected: 0 becomes 1 and 150 becomes 99.
        Capacity = Math.Clamp(capacity, 1, 99);
        SortOrder = sortOrder;
        PosX = posX;
        PosY = posY;
        IsActive = isActive;
    }

    public void MoveToArea(Guid areaId)
    {
        AreaId = areaId;
    }

    /// <summary>
    /// A table can take an order only when it is Empty or Reserved and has no order attached.
    /// </summary>
    public bool IsAvailableForNewOrder =>
        (Status == TableStatus.Empty || Status == TableStatus.Reserved)
        && CurrentOrderId is null;

    public void Occupy(Guid orderId, DateTimeOffset now)
    {
        if (!IsAvailableForNewOrder) throw new DomainException("table_occupied");
        CurrentOrderId = orderId;
        Status = TableStatus.Occupied;
        OccupiedSince = now;
        // Seating an order on a reserved table drops the reservation note.
        ReservationNote = null;
    }

    public void RequestBill()
    {
        if (CurrentOrderId is null) throw new DomainException("order_has_no_lines");
        Status = TableStatus.BillRequested;
    }

    /// <summary>
    /// Moves the table from BillRequested back to Occupied; without an order nothing changes.
    /// </summary>
    public void MarkOccupied()
    {
        if (CurrentOrderId is not null)
        {
            Status = TableStatus.Occupied;
        }
    }

    /// <summary>
    /// Clears the order link from any status without a check.
    /// </summary>
    public void Release()
    {
        CurrentOrderId = null;
        OccupiedSince = null;
        Status = TableStatus.Empty;
    }

    public void Reserve(string? note)
    {
        // Only an Empty table with no order can be reserved.
        if (Status != TableStatus.Empty || CurrentOrderId is not null)
        {
            throw new DomainException("table_not_empty");
        }

        Status = TableStatus.Reserved;
        ReservationNote = OptionalText(note, 200);
    }

    public void CancelReservation()
    {
        if (Status != TableStatus.Reserved)
        {
            throw new DomainException("table_not_reserved");
        }

        Status = TableStatus.Empty;
        ReservationNote = null;
    }

    /// <summary>Masa-ücreti modu ve özel modda kullanılan ürün.</summary>
    public TableTimeChargeMode TimeChargeMode { get; private set; }
    public Guid? TimeChargeProductId { get; private set; }

    public void SetTimeCharge(TableTimeChargeMode mode, Guid? productId)
    {
        // Rejects values cast to the enum that match no defined member.
        if (!Enum.IsDefined(mode))
        {
            throw new DomainException("validation_failed");
        }

        // Custom mode needs a non-empty product id, and other modes discard the given id.
        if (mode == TableTimeChargeMode.Custom && (productId is null || productId == Guid.Empty))
        {
            throw new DomainException("validation_failed");
        }

        TimeChargeMode = mode;
        TimeChargeProductId = mode == TableTimeChargeMode.Custom ? productId : null;
    }
}

/// <summary>Masaya uygulanacak etkin masa-ücreti.</summary>
public sealed record EffectiveTimeCharge(Guid ProductId, TimeChargeRule Rule, bool AutoStart);
