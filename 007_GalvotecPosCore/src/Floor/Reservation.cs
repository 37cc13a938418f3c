using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Customers;
using Galvotec.Pos.Core.Delivery;

namespace Galvotec.Pos.Core.Floor;

/// <summary>
/// Reservation math kept independent from wall-clock services so every caller reads the
/// same definition of a lock.
/// The table is locked from <see cref="ReservationRules.LockStart"/> onwards, and a booking that
/// has not arrived after the grace window is overdue.
/// </summary>
public static class ReservationRules
{
    /// <summary>No lead may be set further ahead than this.</summary>
    public const int MaxLockLeadMinutes = 12 * 60;
    /// <summary>
    /// Grace and duration bounds are enforced by ReservationSettings.Update.
    /// </summary>
    public const int MinGraceMinutes = 5;
    public const int MaxGraceMinutes = 240;
    public const int MinDurationMinutes = 15;
    public const int MaxDurationMinutes = 8 * 60;

    public static DateTimeOffset LockStart(DateTimeOffset reservedFor, int lockLeadMinutes)
        => reservedFor.AddMinutes(-lockLeadMinutes);

    public static DateTimeOffset NoShowAfter(DateTimeOffset reservedFor, int graceMinutes)
        => reservedFor.AddMinutes(graceMinutes);

    public static ReservationPhase PhaseOf(
        ReservationStatus status,
        DateTimeOffset reservedFor,
        int lockLeadMinutes,
        int graceMinutes,
        DateTimeOffset now)
    {
        // Overdue is checked before Locked because once the grace window passes the lock window
        // has also started. With a 60-minute lead and 30-minute grace on a 19:00 booking: Waiting
        // before 18:00, Locked from 18:00, Overdue from 19:30.
        if (status != ReservationStatus.Booked) return ReservationPhase.Closed;
        if (now >= NoShowAfter(reservedFor, graceMinutes)) return ReservationPhase.Overdue;
        if (now >= LockStart(reservedFor, lockLeadMinutes)) return ReservationPhase.Locked;
        return ReservationPhase.Waiting;
    }

    /// <summary>
    /// True when two booking moments are less than a full booking apart, i.e. the tables
    /// involved cannot be used for both.
    /// </summary>
    public static bool Overlaps(DateTimeOffset a, DateTimeOffset b, int durationMinutes)
        => Math.Abs((a - b).TotalMinutes) < durationMinutes;
}

/// <summary>
/// A booking made for a guest, possibly with a table locked ahead of time.
///
/// <para>
/// A reservation never carries money. Pre-order lines live on
/// <see cref="ReservationPreOrder"/> until someone deliberately moves them onto a real
/// order.
/// </para>
/// </summary>
public sealed class Reservation : Entity
{
    public const int NameMaxLength = 100;
    public const int NoteMaxLength = 300;

    /// <summary>Null when no table is assigned.</summary>
    public Guid? TableId { get; private set; }

    public string CustomerName { get; private set; } = null!;
    public string? Phone { get; private set; }
    public int PartySize { get; private set; }
    public DateTimeOffset ReservedFor { get; private set; }

    /// <summary>
    /// Minutes before <see cref="ReservedFor"/> when the table is locked.
    /// </summary>
    public int LockLeadMinutes { get; private set; }

    public string Note { get; private set; } = null!;
    public ReservationStatus Status { get; private set; } = ReservationStatus.Booked;

    public DateTimeOffset? ArrivedAt { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
    public string? CreatedBy { get; private set; }
    public DateTimeOffset? UpdatedAt { get; private set; }

    /// <summary>
    /// Set once the lock time has been handled, so the same notification is never
    /// sent twice.
    /// </summary>
    public DateTimeOffset? LockNotifiedAt { get; private set; }

    public DateTimeOffset? NoShowNotifiedAt { get; private set; }

    public DateTimeOffset LockStartsAt => ReservationRules.LockStart(ReservedFor, LockLeadMinutes);

    public ReservationPhase PhaseAt(DateTimeOffset now, int graceMinutes)
        => ReservationRules.PhaseOf(Status, ReservedFor, LockLeadMinutes, graceMinutes, now);

    public bool IsLockedAt(DateTimeOffset now, int graceMinutes)
        => PhaseAt(now, graceMinutes) == ReservationPhase.Locked;

    private Reservation() { CustomerName = string.Empty; }

    public Reservation(
        Guid? tableId,
        string customerName,
        string? phone,
        int partySize,
        DateTimeOffset reservedFor,
        int lockLeadMinutes,
        string? note,
        string? createdBy,
        DateTimeOffset now)
    {
        Apply(tableId, customerName, phone, partySize, reservedFor, lockLeadMinutes, note);
        Status = ReservationStatus.Booked;
        CreatedBy = OptionalText(createdBy, 60);
        CreatedAt = now;
    }

    public void Update(
        Guid? tableId,
        string customerName,
        string? phone,
        int partySize,
        DateTimeOffset reservedFor,
        int lockLeadMinutes,
        string? note,
        DateTimeOffset now)
    {
        RequireBooked();
        // Compared before Apply overwrites the fields; afterwards the old timing is gone.
        var timingChanged = reservedFor != ReservedFor || lockLeadMinutes != LockLeadMinutes;
        Apply(tableId, customerName, phone, partySize, reservedFor, lockLeadMinutes, note);
        if (timingChanged)
        {
            // A moved booking is a different booking; its notifications are owed again.
            LockNotifiedAt = null;
            NoShowNotifiedAt = null;
        }
        UpdatedAt = now;
    }

    public void MarkArrived(DateTimeOffset now)
    {
        // A no-show can still be marked arrived, so a late guest can be recovered. Cancelled and
        // Arrived bookings cannot.
        if (Status is not ReservationStatus.Booked and not ReservationStatus.NoShow)
            throw new DomainException(KodMessage.ReservationNotActive);
        Status = ReservationStatus.Arrived;
        ArrivedAt = now;
        UpdatedAt = now;
    }

    public void MarkNoShow(DateTimeOffset now)
    {
        RequireBooked();
        Status = ReservationStatus.NoShow;
        UpdatedAt = now;
    }

    public void Cancel(DateTimeOffset now)
    {
        RequireBooked();
        Status = ReservationStatus.Cancelled;
        UpdatedAt = now;
    }

    /// <summary>Records that the lock time has been handled.</summary>
    public void MarkLockNotified(DateTimeOffset now) => LockNotifiedAt = now;

    public void MarkNoShowNotified(DateTimeOffset now) => NoShowNotifiedAt = now;

    private void RequireBooked()
    {
        if (Status != ReservationStatus.Booked)
            throw new DomainException(KodMessage.ReservationNotActive);
    }

    private void Apply(
        Guid? tableId,
        string customerName,
        string? phone,
        int partySize,
        DateTimeOffset reservedFor,
        int lockLeadMinutes,
        string? note)
    {
        CustomerName = RequireText(customerName, KodMessage.NameRequired, NameMaxLength);
        // Validation runs before any field is assigned, but CustomerName is set by then, so a
        // later rejection leaves the name changed.
        if (partySize is < 1 or > 99) throw new DomainException(KodMessage.GuestCountInvalid);
        if (lockLeadMinutes is < 0 or > ReservationRules.MaxLockLeadMinutes)
            throw new DomainException(KodMessage.ReservationLeadInvalid);
        // Guid.Empty is stored as null, the same as no table assigned.
        TableId = tableId == Guid.Empty ? null : tableId;
        Phone = Customer.NormalizePhone(phone);
        PartySize = partySize;
        ReservedFor = reservedFor;
        LockLeadMinutes = lockLeadMinutes;
        Note = OptionalText(note, NoteMaxLength);
    }

    /// <summary>The same short-display form the courier already uses, kept in one place.</summary>
    public static string? MaskPhone(string? phone) => Courier.Mask(phone);
}

/// <summary>
/// Restaurant-wide reservation defaults. A single row; a booking may still override the
/// lead time.
/// </summary>
public sealed class ReservationSettings : Entity
{
    public const int DefaultLockLead = 60;
    public const int DefaultGrace = 30;
    public const int DefaultDuration = 90;

    /// <summary>
    /// Fixed id that keeps the settings to a single row.
    /// </summary>
    public static readonly Guid SingletonId = new("00000000-0000-0000-0000-0000000000a1");

    public int DefaultLockLeadMinutes { get; private set; } = DefaultLockLead;
    public int NoShowGraceMinutes { get; private set; } = DefaultGrace;
    public int DurationMinutes { get; private set; } = DefaultDuration;

    private ReservationSettings() { }

    public ReservationSettings(int defaultLockLeadMinutes, int noShowGraceMinutes, int durationMinutes)
    {
        Id = SingletonId;
        Update(defaultLockLeadMinutes, noShowGraceMinutes, durationMinutes);
    }

    public static ReservationSettings Defaults()
        => new(DefaultLockLead, DefaultGrace, DefaultDuration);

    public void Update(int defaultLockLeadMinutes, int noShowGraceMinutes, int durationMinutes)
    {
        if (defaultLockLeadMinutes is < 0 or > ReservationRules.MaxLockLeadMinutes)
            throw new DomainException(KodMessage.ReservationLeadInvalid);
        // Grace must stay within 5–240 minutes and duration within 15–480. Lead may be zero, which
        // means the table locks only at the booking time.
        if (noShowGraceMinutes is < ReservationRules.MinGraceMinutes or > ReservationRules.MaxGraceMinutes)
            throw new DomainException(KodMessage.ValidationFailed);
        if (durationMinutes is < ReservationRules.MinDurationMinutes or > ReservationRules.MaxDurationMinutes)
            throw new DomainException(KodMessage.ValidationFailed);
        DefaultLockLeadMinutes = defaultLockLeadMinutes;
        NoShowGraceMinutes = noShowGraceMinutes;
        DurationMinutes = durationMinutes;
    }
}
