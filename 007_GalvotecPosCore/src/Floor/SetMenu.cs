using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Floor;

/// <summary>
/// A priced course list a restaurant sells per reservation, e.g. a named menu at a fixed
/// per-person price.
/// </summary>
public sealed class SetMenu : Entity
{
    public const int NameMaxLength = 80;

    private readonly List<SetMenuItem> _items = [];

    public string Name { get; private set; } = null!;
    public decimal PerPersonPrice { get; private set; }
    public bool IsActive { get; private set; } = true;
    public DateTimeOffset CreatedAt { get; private set; }

    public IReadOnlyList<SetMenuItem> Items => _items;

    private SetMenu() { Name = string.Empty; }

    public SetMenu(string name, decimal perPersonPrice, IEnumerable<SetMenuItem> items, DateTimeOffset now)
    {
        Update(name, perPersonPrice, isActive: true, items);
        CreatedAt = now;
    }

    public void Update(string name, decimal perPersonPrice, bool isActive, IEnumerable<SetMenuItem> items)
    {
        Name = RequireText(name, KodMessage.NameRequired, NameMaxLength);
        // The range is checked on the unrounded input, and the price is rounded afterwards.
        if (perPersonPrice <= 0 || perPersonPrice > 1_000_000m)
            throw new DomainException(KodMessage.PreOrderInvalid, "Kişi başı fiyat sıfırdan büyük olmalı.");
        // Materialised once so the count check and the copy read the same sequence.
        var list = items.ToList();
        if (list.Count is 0 or > 30)
            throw new DomainException(KodMessage.PreOrderInvalid, "Set menüde 1–30 ürün olmalı.");
        PerPersonPrice = MoneyMath.Round(perPersonPrice);
        IsActive = isActive;
        // Items are replaced wholesale; their sort order always follows input order, starting at
        // 0.
        _items.Clear();
        for (var i = 0; i < list.Count; i++)
            _items.Add(list[i].WithOrder(i));
    }
}

/// <summary>
/// One product inside a <see cref="SetMenu"/>.
/// </summary>
public sealed class SetMenuItem : Entity
{
    public Guid SetMenuId { get; private set; }
    public Guid ProductId { get; private set; }

    /// <summary>Null when the product has no portion choice.</summary>
    public Guid? PortionId { get; private set; }

    public decimal Quantity { get; private set; }
    public int SortOrder { get; private set; }

    private SetMenuItem() { }

    public SetMenuItem(Guid productId, Guid? portionId, decimal quantity)
    {
        if (productId == Guid.Empty)
            throw new DomainException(KodMessage.PreOrderInvalid, "Ürün seçilmeli.");
        if (quantity <= 0 || quantity > 99m) throw new DomainException(KodMessage.QuantityInvalid);
        ProductId = productId;
        PortionId = portionId == Guid.Empty ? null : portionId;
        Quantity = MoneyMath.RoundQuantity(quantity);
    }

    /// <summary>
    /// Mutates and returns the same instance; it does not copy.
    /// </summary>
    internal SetMenuItem WithOrder(int order)
    {
        SortOrder = order;
        return this;
    }
}

/// <summary>
/// The dishes planned for one reservation, optionally assigned to a guest slot.
///
/// <para>
/// This record stays editable after it is saved. Sending it to the kitchen, taking a
/// deposit and moving it onto an order happen later, in explicit steps.
/// </para>
/// </summary>
public sealed partial class ReservationPreOrder : Entity
{
    public const int DefaultKitchenLeadMinutes = 30;
    public const int MaxKitchenLeadMinutes = 240;
    public const int MaxLines = 200;

    private readonly List<ReservationPreOrderLine> _lines = [];

    private ReservationPreOrder() { }

    public ReservationPreOrder(Guid reservationId, DateTimeOffset now)
    {
        ReservationId = reservationId;
        KitchenLeadMinutes = DefaultKitchenLeadMinutes;
        CreatedAt = now;
    }

    public Guid ReservationId { get; private set; }

    /// <summary>Null when the pre-order was typed line by line, not picked from a set menu.</summary>
    public Guid? SetMenuId { get; private set; }

    /// <summary>Copied at save time so a renamed set menu never rewrites history.</summary>
    public string? SetMenuName { get; private set; }

    public decimal? SetMenuPrice { get; private set; }

    /// <summary>
    /// How many minutes before the booking the kitchen ticket must go out.
    /// </summary>
    public int KitchenLeadMinutes { get; private set; }

    public string? Note { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
    public DateTimeOffset? UpdatedAt { get; private set; }

    /// <summary>Records that the prep-cook receipt has been printed, so reopening the
    /// reservation can tell someone the physical ticket already exists.</summary>
    public DateTimeOffset? PrepTicketPrintedAt { get; private set; }

    /// <summary>When the kitchen got this pre-order.</summary>
    public DateTimeOffset? KitchenTicketSentAt { get; private set; }

    /// <summary>Set once this pre-order has been turned into real order lines, so the
    /// same dishes are never charged twice.</summary>
    public DateTimeOffset? TransferredAt { get; private set; }
    public Guid? TransferredOrderId { get; private set; }

    // ----- Deposit -----
    // Kept on the reservation rather than the order because a deposit can be taken before
    // anyone opens a check, and a missed booking must still be refundable from it.
    // Applying it to an order is a deliberate step rather than automatic.

    public decimal DepositAmount { get; private set; }
    public DepositMethod DepositMethod { get; private set; }
    public DateTimeOffset? DepositTakenAt { get; private set; }
    public string? DepositTakenBy { get; private set; }

    /// <summary>The cash session the deposit was taken in, if any.</summary>
    public Guid? DepositCashSessionId { get; private set; }

    public DateTimeOffset? DepositAppliedAt { get; private set; }
    public decimal DepositAppliedAmount { get; private set; }
    public DateTimeOffset? DepositRefundedAt { get; private set; }
    public decimal? DepositRefundedAmount { get; private set; }

    /// <summary>Set once the pre-order has been edited after the kitchen got it, so the screen
    /// can say plainly that a new ticket is owed.</summary>
    public bool KitchenTicketRevised { get; private set; }

    /// <summary>When a pre-order was closed as not to be added to any order. This records
    /// that decision and keeps the pre-order out of the pending lists afterwards.
    /// </summary>
    public DateTimeOffset? TransferDismissedAt { get; private set; }
    public string? TransferDismissedBy { get; private set; }
    public string? TransferDismissReason { get; private set; }

    public bool IsTransferred => TransferredAt is not null;

    public bool IsTransferDismissed => TransferDismissedAt is not null;

    public IReadOnlyList<ReservationPreOrderLine> Lines => _lines;

    /// <summary>
    /// Something a guest has already been told about: planned dishes, or money that
    /// already changed hands. Either one keeps the pre-order pending until it is
    /// transferred or dismissed.
    /// </summary>
    public bool NeedsTransfer
        => !IsTransferred && !IsTransferDismissed && (_lines.Count > 0 || HasDeposit);

    public bool HasDeposit => DepositRemaining > 0m;
    /// <summary>
    /// Refunds and applications both reduce the remainder, clamped at zero. For example, 500 taken,
    /// 200 applied and 300 refunded leaves 0.
    /// </summary>
    public decimal DepositRemaining => DepositAmount <= 0
        ? 0m
        : Math.Max(0m, DepositAmount - DepositAppliedAmount - (DepositRefundedAmount ?? 0m));

    /// <summary>
    /// A deposit spent entirely on orders is not counted as refunded; at least some refund must
    /// exist.
    /// </summary>
    public bool DepositFullyRefunded =>
        DepositAmount > 0 && (DepositRefundedAmount ?? 0m) > 0 && DepositRemaining == 0m;

    /// <summary>An estimate only; charging stays on the order so pricing, tax and any
    /// cashier discount are resolved by the same rules as every other order line.</summary>
    public decimal EstimatedTotal => _lines.Sum(l => l.Total);

    public DateTimeOffset KitchenSendAt(DateTimeOffset reservedFor) =>
        PreOrderRules.KitchenSendAt(reservedFor, KitchenLeadMinutes);

    /// <summary>
    /// Every product, quantity, portion, modifier, note and slot this pre-order holds, in
    /// one comparable string. Never shown to anyone: it is only what tells the sent
    /// pre-order apart from an edit made after it already went. The pre-order's own note
    /// is included because it changes the same physical ticket just as much as a new dish does.
    /// </summary>
    public string KitchenSignature() =>
        string.Join(KitchenSeparator,
            new[] { SetMenuId?.ToString() ?? "-", Note ?? string.Empty }.Concat(
            _lines
                .OrderBy(l => l.SlotNo ?? int.MaxValue)
                .ThenBy(l => l.SortOrder)
                .Select(l => $"{l.SlotNo}:{l.ProductId}:{l.PortionId}:{l.Quantity:0.###}:{l.ModifierIds}:{l.Note}")));

    private const char KitchenSeparator = '|';

    /// <summary>
    /// Replaces everything planned so far. Lines are rewritten wholesale rather than merged
    /// line by line.
    /// </summary>
    public void Replace(
        SetMenu? setMenu,
        int kitchenLeadMinutes,
        string? note,
        IReadOnlyList<ReservationPreOrderLine> lines,
        int partySize,
        DateTimeOffset now)
    {
        // A dismissed pre-order is not blocked here; only a transferred one is.
        if (IsTransferred)
            throw new DomainException(KodMessage.PreOrderClosed);
        if (kitchenLeadMinutes is < 0 or > MaxKitchenLeadMinutes)
            throw new DomainException(KodMessage.PreOrderInvalid, $"Mutfak süresi 0–{MaxKitchenLeadMinutes} dakika olmalı.");
        if (lines.Count > MaxLines)
            throw new DomainException(KodMessage.PreOrderInvalid, $"En çok {MaxLines} satır.");
        // A line naming a slot outside the party cannot belong to any guest.
        if (lines.Any(l => l.SlotNo is { } slot && (slot < 1 || slot > partySize)))
            throw new DomainException(KodMessage.PreOrderInvalid, "Kişi slotu kişi sayısından büyük olamaz.");

        // Passing null clears the set-menu link, name and price together.
        SetMenuId = setMenu?.Id;
        SetMenuName = setMenu?.Name;
        SetMenuPrice = setMenu?.PerPersonPrice;
        KitchenLeadMinutes = kitchenLeadMinutes;
        Note = OptionalText(note, 300);
        var incoming = lines.ToList();
        _lines.Clear();
        for (var i = 0; i < incoming.Count; i++)
            _lines.Add(incoming[i].Attach(Id, i));
        UpdatedAt = now;
    }

    /// <summary>Drops lines for slots that no longer exist after the party shrank.</summary>
    public int TrimSlots(int partySize)
    {
        if (IsTransferred) return 0;
        // Null slots compare false in a lifted comparison, so slot-less lines are never removed.
        return _lines.RemoveAll(l => l.SlotNo > partySize);
    }

    public void MarkPrepTicketPrinted(DateTimeOffset now) => PrepTicketPrintedAt = now;

    /// <summary>Records that the kitchen ticket was sent; the first stamp is kept.</summary>
    public void MarkKitchenSent(DateTimeOffset now)
    {
        // ??= keeps the first send time when the same ticket is re-sent. The revised flag is
        // always cleared.
        KitchenTicketSentAt ??= now;
        KitchenTicketRevised = false;
    }

    /// <summary>Clears the sent stamp when a save changed the kitchen signature - a new
    /// ticket is owed, so the revised marker carries it onto the screen.</summary>
    /// <returns>True when the stamp was actually cleared.</returns>
    public bool ResetKitchenSent()
    {
        // Only a sent, untransferred pre-order can be revised; otherwise nothing changes and false
        // is returned.
        if (KitchenTicketSentAt is null || IsTransferred) return false;
        KitchenTicketSentAt = null;
        KitchenTicketRevised = true;
        return true;
    }

    /// <summary>
    /// Closes a pre-order as settled without ever being charged. The reason is what the
    /// screen shows afterwards; nothing else on the record is removed, so the lines are
    /// still traceable, they just no longer demand an answer.
    /// </summary>
    public void DismissTransfer(string reason, string? by, DateTimeOffset now)
    {
        if (IsTransferred)
            throw new DomainException(KodMessage.PreOrderClosed);
        if (IsTransferDismissed)
            throw new DomainException(KodMessage.PreOrderInvalid, "Bu ön sipariş zaten hesaba eklenmeyecek olarak kaydedildi.");
        // Money still held must be refunded or applied first, so dismissal never leaves a deposit
        // stranded.
        if (HasDeposit)
            throw new DomainException(KodMessage.PreOrderInvalid,
                $"Bu ön siparişte {DepositRemaining.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"))} TL kapora var. Önce kaporayı iade edin ya da ön siparişi müşterinin adisyonuna ekleyin.");
        // Dismissal needs lines; a deposit-only pre-order is settled by refund instead.
        if (_lines.Count == 0)
            throw new DomainException(KodMessage.PreOrderInvalid, "Hesaba eklenecek ön sipariş yok.");
        TransferDismissReason = RequireText(reason, KodMessage.ReasonRequired, 200);
        TransferDismissedBy = OptionalText(by, 60);
        TransferDismissedAt = now;
    }

    /// <summary>
    /// Records that these dishes have become real order lines. The order itself is what
    /// settles them from here on.
    /// </summary>
    public void MarkTransferred(Guid orderId, DateTimeOffset now)
    {
        if (IsTransferred)
            throw new DomainException(KodMessage.PreOrderClosed);
        TransferredAt = now;
        TransferredOrderId = orderId;
    }

    /// <summary>
    /// Re-points an already-transferred pre-order at a different order, without changing
    /// whether it is transferred at all.
    /// </summary>
    public void MoveToOrder(Guid orderId)
    {
        if (!IsTransferred)
            throw new DomainException(KodMessage.PreOrderInvalid, "Ön sipariş bir adisyona aktarılmamış.");
        TransferredOrderId = orderId;
    }

    /// <summary>Records a deposit before anyone opens a check. Refused while a deposit is
    /// still held.</summary>
    public void TakeDeposit(decimal amount, DepositMethod method, string? by, Guid? cashSessionId, DateTimeOffset now)
    {
        if (IsTransferred) throw new DomainException(KodMessage.PreOrderClosed);
        // A deposit that was fully refunded or applied no longer blocks this, and the reset below
        // starts a fresh deposit record.
        if (HasDeposit) throw new DomainException(KodMessage.DepositExists);
        if (amount <= 0 || amount > 1_000_000m) throw new DomainException(KodMessage.AmountInvalid);
        DepositAmount = MoneyMath.Round(amount);
        DepositMethod = method;
        DepositTakenAt = now;
        DepositTakenBy = OptionalText(by, 60);
        DepositCashSessionId = cashSessionId;
        DepositRefundedAt = null;
        DepositRefundedAmount = null;
        DepositAppliedAt = null;
        DepositAppliedAmount = 0m;
    }

    public decimal RefundDeposit(DateTimeOffset now)
    {
        var remaining = DepositRemaining;
        if (remaining <= 0) throw new DomainException(KodMessage.PreOrderInvalid, "İade edilecek kapora yok.");
        DepositRefundedAt = now;
        // Added to any earlier refund total, so refunds after partial applications still sum
        // correctly.
        DepositRefundedAmount = MoneyMath.Round((DepositRefundedAmount ?? 0m) + remaining);
        // Returns the amount refunded now, not the running total.
        return remaining;
    }

    public void ApplyDeposit(decimal amount, DateTimeOffset now)
    {
        // Rounded before the range check, so an amount that rounds to zero or above the remainder
        // is rejected.
        amount = MoneyMath.Round(amount);
        if (amount <= 0 || amount > DepositRemaining)
            throw new DomainException(KodMessage.AmountInvalid);
        DepositAppliedAmount = MoneyMath.Round(DepositAppliedAmount + amount);
        DepositAppliedAt = now;
    }

    /// <summary>
    /// Reverses an application recorded by <see cref="ApplyDeposit"/>, for the case where the
    /// order it was applied to could not actually be saved.
    /// </summary>
    public void ReverseDepositApplication(decimal amount)
    {
        amount = MoneyMath.Round(amount);
        if (amount <= 0 || amount > DepositAppliedAmount)
            throw new DomainException(KodMessage.PreOrderInvalid, "Kapora ödemesi ön siparişte uygulanan tutarla eşleşmiyor.");
        DepositAppliedAmount = MoneyMath.Round(DepositAppliedAmount - amount);
        // The applied time is cleared only when nothing remains applied; a partial reversal keeps
        // the original time.
        if (DepositAppliedAmount == 0m) DepositAppliedAt = null;
    }
}
