/*
 * Edits demo orders held in memory: adding, changing, voiding, comping and discounting lines,
 * setting order discounts and service charge, sending and reprinting kitchen tickets, and moving
 * or merging orders. Each public method hands its body to RunAsync, and those taking an
 * IdempotencyToken also pass it to WithIdem with a key built from a prefix and the order id, plus
 * the line id for voids. Most bodies run in one order: find the order, check it is editable, check
 * permission, change it, add a history entry, then return a fresh DTO from BuildOrderDto. Voids,
 * order discounts and service charge changes are trial-computed with ComputeTotals and rolled back
 * when the paid amount would exceed the new total.
 */
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services.Api;
using static baa.gaz;
using System.Net;

namespace Galvotec.Pos.Desktop.Services.Demo;

public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    // ==================================================================== ORDERS \

    public Task<OrderDto> AddLinesAsync(Guid orderId, AddLinesRequest r, IdempotencyToken? idem = null, CancellationToken ct = default) => RunAsync(() => WithIdem(idem, $"{BPR()}{orderId}", () =>
    {
        Require(Permission.OrderCreate);
        var user = RequireUserSession();
        var o = FindOrder(orderId);
        EnsureEditable(o);
        // The fiscal check runs on the DTO built from the order, so lines are refused with 422
        // while that DTO is awaiting a receipt.
        if (OrderFiscalState.AwaitingReceipt(BuildOrderDto(o)))
        {
            throw Problem(BPr(), BPS(), HttpStatusCode.UnprocessableEntity);
        }

        // All requested lines are built with the current user and the order type before any is
        // added, so a failure in BuildLine leaves the order's lines untouched.
        var newLines = r.Lines.Select(l => BuildLine(l, user, o.Type)).ToList();
        o.Lines.AddRange(newLines);

        if (r.SendToKitchen)
        {
            // Every line still in Added status goes on the New ticket, not only the ones just
            // added, so earlier unsent lines are sent with them.
            EmitTicket(o, o.Lines.Where(l => l.Status == LineStatus.Added), KitchenTicketKind.New);
        }

        // Net effect: AwaitingReenterAfterSync always ends false once lines are added.
        if (o.BillRequested || o.AwaitingReenterAfterSync) o.AwaitingReenterAfterSync = false;
        AddHistory(o, BLp());
        return BuildOrderDto(o);
    }));

    public Task<OrderDto> UpdateLineAsync(Guid orderId, Guid lineId, UpdateLineRequest r, CancellationToken ct = default) => RunAsync<OrderDto>(() =>
    {
        Require(Permission.OrderCreate);
        var o = FindOrder(orderId);
        EnsureEditable(o);
        var line = o.Lines.FirstOrDefault(x => x.Id == lineId) ?? throw Problem(BPs(), BPT(), HttpStatusCode.NotFound);
        if (line.Status == LineStatus.Voided) throw Problem(BPt(), BPU(), HttpStatusCode.UnprocessableEntity);
        // Quantity may only change while the line is still Added, and a zero or negative value is
        // refused with 400.
        if (r.Quantity is { } q)
        {
            if (line.Status != LineStatus.Added) throw Problem(BPu(), BPV(), HttpStatusCode.UnprocessableEntity);
            if (q <= 0) throw Problem(aTY(), aTy(), HttpStatusCode.BadRequest);
            line.Quantity = q;
        }
        // A null note leaves the note unchanged, while an empty note clears it to null.
        if (r.Note != null) line.Note = r.Note.Length == 0 ? null : r.Note;
        // Guest number 0 stores null; a null guest number in the request leaves the line as it
        // was.
        if (r.GuestNo is { } gno) line.GuestNo = gno == 0 ? null : gno;
        AddHistory(o, BPv());
        return BuildOrderDto(o);
    });

    public Task<OrderDto> VoidLineAsync(Guid orderId, Guid lineId, VoidLineRequest r, string? approvalPin, IdempotencyToken? idem = null, CancellationToken ct = default) => RunAsync(() => WithIdem(idem, $"{BPW()}{orderId}{aCO()}{lineId}", () =>
    {
        var o = FindOrder(orderId);
        EnsureEditable(o);
        var line = o.Lines.FirstOrDefault(x => x.Id == lineId) ?? throw Problem(BPs(), BPT(), HttpStatusCode.NotFound);
        if (line.Status == LineStatus.Voided) throw Problem(BPt(), BPw(), HttpStatusCode.UnprocessableEntity);
        // Lines flagged IsSyncedToOps are refused before the user session or any permission is
        // checked.
        if (line.IsSyncedToOps) throw Problem(BPX(), BPx(), HttpStatusCode.UnprocessableEntity);
        var user = RequireUserSession();
        // A line past Added status is voided as already sent: it needs a reason and manager
        // approval through approvalPin, while an Added line only needs OrderCreate.
        var managerGate = line.Status != LineStatus.Added;
        DemoUser? manager = null;
        if (managerGate)
        {
            if (string.IsNullOrWhiteSpace(r.Reason)) throw Problem(BLC(), BPY(), HttpStatusCode.BadRequest);
            // The approving user returned here is later written into VoidedByName.
            manager = Require(Permission.OrderVoid, approvalPin, true);
        }
        else Require(Permission.OrderCreate);
        // The pattern matches only a non-null quantity, so omitting Quantity voids the whole line.
        if (r.Quantity is <= 0) throw Problem(aTY(), aTy(), HttpStatusCode.BadRequest);

        // Totals are checked on a trial of the void, undone before anything is kept, so that an
        // order can never owe less than has already been paid and a refusal leaves it as it was.
        var (status, qty) = (line.Status, line.Quantity);
        // Example: quantity 5 and a void of 2 leaves 3 for the trial totals; voiding 5 or more, or
        // giving no quantity, marks the whole line voided instead.
        if (r.Quantity is { } vq && vq < qty) line.Quantity = qty - vq; else line.Status = LineStatus.Voided;
        var after = ComputeTotals(o);
        (line.Status, line.Quantity) = (status, qty);
        if (after.Paid > after.Total) throw Problem(BPy(), BPZ(), HttpStatusCode.UnprocessableEntity);

        // A partial void splits the line: with quantity 5 and 2 voided, this line keeps 2 and is
        // voided below, and a clone with a new id and quantity 3 is inserted right after it, taken
        // before the status change.
        if (r.Quantity is { } q && q < line.Quantity)
        {
            var rest = line.Clone(Guid.NewGuid());
            rest.Quantity = line.Quantity - q;
            line.Quantity = q;
            o.Lines.Insert(o.Lines.IndexOf(line) + 1, rest);
        }

        line.Status = LineStatus.Voided;
        line.VoidReason = r.Reason;
        // When a manager approved, the name records both the acting user and the approver.
        line.VoidedByName = manager is null ? user.DisplayName : user.DisplayName + aen() + manager.DisplayName + RP();
        line.VoidedAt = DateTimeOffset.Now;
        line.VoidedAfterKitchenTicket = managerGate;
        // Only voids of lines past Added emit a Void kitchen ticket, and it lists just this line.
        if (managerGate) EmitTicket(o, [line], KitchenTicketKind.Void);

        AddHistory(o, BPz());
        return BuildOrderDto(o);
    }));

    public Task<OrderDto> CompLineAsync(Guid orderId, Guid lineId, CompRequest r, string? approvalPin, CancellationToken ct = default) => RunAsync<OrderDto>(() =>
    {
        var o = FindOrder(orderId);
        EnsureEditable(o);
        var line = o.Lines.FirstOrDefault(x => x.Id == lineId);
        if (line is null) throw Problem(BPs(), BPT(), HttpStatusCode.NotFound);
        if (line.Status == LineStatus.Voided) throw Problem(BPt(), BPU(), HttpStatusCode.UnprocessableEntity);

        var user = RequireUserSession();
        var role = _roles[user.RoleId];
        var lineAmt = LineAmount(line).Subtotal;
        // Sums the subtotals of every line this user comped today across all orders.
        var usedToday = _orders.Values.SelectMany(x => x.Lines)
            .Where(x => x.IsComp && x.CompBy == user.Id && x.CompAt?.Date == DateTime.Today)
            .Sum(x => LineAmount(x).Subtotal);
        // Example: limit 50, 40 already comped today and a line subtotal of 15 gives 55 > 50, so
        // approval is forced; a role with no limit never forces it.
        var managerGate = role.DailyCompLimit is { } lim && usedToday + lineAmt > lim;

        Require(Permission.Comp, approvalPin, managerGate);

        line.IsComp = true;
        line.CompReason = r.Reason;
        line.CompBy = user.Id;
        line.CompAt = DateTimeOffset.Now;
        // A comp replaces any discount on the line.
        line.Discount = null;
        AddHistory(o, BLb());
        return BuildOrderDto(o);
    });

    public Task<OrderDto> DiscountLineAsync(Guid orderId, Guid lineId, DiscountRequest r, string? approvalPin, CancellationToken ct = default) => RunAsync<OrderDto>(() =>
    {
        var o = FindOrder(orderId);
        EnsureEditable(o);
        var line = o.Lines.FirstOrDefault(x => x.Id == lineId) ?? throw Problem(BPs(), BPT(), HttpStatusCode.NotFound);
        // Comped lines can't be discounted, since the comp already cleared their discount.
        if (line.IsComp) throw Problem(BpA(), Bpa(), HttpStatusCode.UnprocessableEntity);
        // The discount percent limit is measured against this line's subtotal alone.
        var lineSubtotal = LineAmount(line).Subtotal;
        ApplyDiscount(r, lineSubtotal, approvalPin);
        line.Discount = new DiscountDto(r.Kind, r.Value, r.Reason);
        AddHistory(o, BLb());
        return BuildOrderDto(o);
    });

    public Task<OrderDto> DiscountOrderAsync(Guid orderId, DiscountRequest r, string? approvalPin, CancellationToken ct = default) => RunAsync<OrderDto>(() =>
    {
        var o = FindOrder(orderId);
        EnsureEditable(o);
        // The order discount is validated against the subtotal before the new discount is set.
        var subtotal = ComputeTotals(o).Subtotal;
        ApplyDiscount(r, subtotal, approvalPin);
        var prev = o.OrderDiscount;
        o.OrderDiscount = new DiscountDto(r.Kind, r.Value, r.Reason);
        var t = ComputeTotals(o);
        // The previous discount is put back before throwing, so a refused discount does not leave
        // the order below the amount paid.
        if (t.Paid > t.Total) { o.OrderDiscount = prev; throw Problem(BPy(), BpB(), HttpStatusCode.UnprocessableEntity); }
        AddHistory(o, BLb());
        return BuildOrderDto(o);
    });

    public Task<OrderDto> UncompLineAsync(Guid orderId, Guid lineId, string? approvalPin, CancellationToken ct = default) => RunAsync<OrderDto>(() =>
    {
        var o = FindOrder(orderId);
        EnsureEditable(o);
        var line = o.Lines.FirstOrDefault(x => x.Id == lineId);
        if (line is null) throw Problem(BPs(), BPT(), HttpStatusCode.NotFound);
        // Uncomping takes the Comp permission without forcing manager approval, whatever the daily
        // limit.
        Require(Permission.Comp, approvalPin, false);
        line.IsComp = false;
        line.CompReason = null;
        line.CompBy = null;
        AddHistory(o, BLb());
        return BuildOrderDto(o);
    });

    public Task<OrderDto> RemoveLineDiscountAsync(Guid orderId, Guid lineId, string? approvalPin, CancellationToken ct = default) => RunAsync<OrderDto>(() =>
    {
        var o = FindOrder(orderId);
        EnsureEditable(o);
        var line = o.Lines.FirstOrDefault(x => x.Id == lineId);
        if (line is null) throw Problem(BPs(), BPT(), HttpStatusCode.NotFound);
        // Removing a line discount needs ManageSettings, not the permission tied to the discount
        // limits.
        Require(Permission.ManageSettings, approvalPin, false);
        line.Discount = null;
        AddHistory(o, BLb());
        return BuildOrderDto(o);
    });

    public Task<OrderDto> RemoveOrderDiscountAsync(Guid orderId, string? approvalPin, CancellationToken ct = default) => RunAsync<OrderDto>(() =>
    {
        var o = FindOrder(orderId);
        EnsureEditable(o);
        Require(Permission.ManageSettings, approvalPin, false);
        o.OrderDiscount = null;
        AddHistory(o, BLb());
        return BuildOrderDto(o);
    });

    public Task<OrderDto> SetServiceChargeAsync(Guid orderId, ServiceChargeRequest r, string? approvalPin, CancellationToken ct = default) => RunAsync<OrderDto>(() =>
    {
        var o = FindOrder(orderId);
        EnsureEditable(o);
        // Percent must lie in 0 to 100; anything outside is refused with 400 before the permission
        // check.
        if (r.Percent is < 0 or > 100) throw Problem(atG(), BpC(), HttpStatusCode.BadRequest);
        Require(Permission.ManageSettings, approvalPin, false);
        var prev = o.ServicePercent;
        // A percent of 0 or a null percent removes the charge by storing null.
        o.ServicePercent = r.Percent is > 0 ? r.Percent : null;
        var after = ComputeTotals(o);
        if (after.Paid > after.Total) { o.ServicePercent = prev; throw Problem(BPy(), Bpc(), HttpStatusCode.UnprocessableEntity); }
        AddHistory(o, BLb());
        return BuildOrderDto(o);
    });

    public Task<OrderDto> ReprintKitchenTicketsAsync(Guid orderId, CancellationToken ct = default) => RunAsync<OrderDto>(() =>
    {
        var o = FindOrder(orderId);
        Require(Permission.OrderCreate);
        // A job is logged only when at least one non-voided line has a kitchen destination; it is
        // recorded straight away as Printed with the next sequence number.
        if (o.Lines.Any(l => l.KitchenDestinationId != null && l.Status != LineStatus.Voided))
        {
            demoPrintJobs.Add(new PrintJobDto(Guid.NewGuid(), ++demoPrintSequence, apZ(), BpD() + o.Number + Bpd(), PrintJobStatus.Printed, 1, DateTimeOffset.Now, DateTimeOffset.Now, DateTimeOffset.Now, null));
        }

        return BuildOrderDto(o);
    });

    /// <summary>
    /// Validates a discount and checks authority without changing anything; callers store the
    /// discount only after it returns.
    /// </summary>
    private void ApplyDiscount(DiscountRequest r, decimal baseAmount, string? approvalPin)
    {
        if (r.Value <= 0) throw Problem(atF(), atf(), HttpStatusCode.BadRequest);
        if (r.Kind == DiscountKind.Percent && r.Value > 100) throw Problem(atG(), atg(), HttpStatusCode.BadRequest);
        // Fixed amounts become a percent of baseAmount: 10 off a subtotal of 40 is 25 percent, and
        // with a zero base any amount counts as 100 percent.
        var percent = r.Kind == DiscountKind.Percent ? r.Value : baseAmount > 0 ? r.Value / baseAmount * 100m : 100m;
        var user = RequireUserSession();
        var limit = _roles[user.RoleId].DiscountPercentLimit;
        // Manager approval is forced only when the role has a limit and the percent exceeds it; 25
        // percent under a 20 percent limit forces it.
        var managerGate = limit is { } lim && percent > lim;
        var authorizer = Require(Permission.ManageSettings, approvalPin, managerGate);
        // The approver's own limit applies too: a 40 percent discount approved by a role capped at
        // 30 is refused with 403.
        if (managerGate && authorizer is not null)
        {
            var approverLimit = _roles[authorizer.RoleId].DiscountPercentLimit;
            if (approverLimit is { } al && percent > al) throw Problem(atH(), ath(), HttpStatusCode.Forbidden);
        }
    }

    /// <summary>
    /// Returns a faulted task carrying a 422 problem, so nothing is changed.
    /// </summary>
    public Task<TableRentSettingsDto> SetTableRentAsync(bool enabled, CancellationToken ct = default)
        => Task.FromException<TableRentSettingsDto>(Problem(atI(), ati(), HttpStatusCode.UnprocessableEntity));

    /// <summary>
    /// Returns a faulted task carrying a 422 problem, so the order is not touched.
    /// </summary>
    public Task<OrderDto> TimeChargeAsync(Guid orderId, TimeChargeRequest request, string? approvalPin = null, IdempotencyToken? idem = null, CancellationToken ct = default)
        => Task.FromException<OrderDto>(Problem(atI(), atJ(), HttpStatusCode.UnprocessableEntity));

    // ================================================================= ACTIONS \

    public Task<OrderDto> SendToKitchenAsync(Guid orderId, IdempotencyToken? idem = null, CancellationToken ct = default) => RunAsync(() => WithIdem(idem, $"{BpE()}{orderId}", () =>
    {
        Require(Permission.OrderCreate);
        var o = FindOrder(orderId);
        EnsureEditable(o);
        // Only lines still in Added status are sent, so lines already past Added are not sent
        // again.
        EmitTicket(o, o.Lines.Where(l => l.Status == LineStatus.Added), KitchenTicketKind.New);
        AddHistory(o, Bpe());
        return BuildOrderDto(o);
    }));

    public Task<OrderDto> MoveOrderAsync(Guid orderId, MoveOrderRequest r, string? approvalPin, CancellationToken ct = default) => RunAsync<OrderDto>(() =>
    {
        // Permission is checked before the order is looked up, so an unauthorised call fails even
        // for an unknown order.
        Require(Permission.OrderTransfer, approvalPin, false);
        var o = FindOrder(orderId);
        EnsureEditable(o);
        if (o.TableId == r.TargetTableId) throw Problem(BpF(), Bpf(), HttpStatusCode.UnprocessableEntity);
        var target = _tables.GetValueOrDefault(r.TargetTableId) ?? throw Problem(aIm(), BlE(), HttpStatusCode.NotFound);
        // A target table that TableView reports as Occupied is refused with 409.
        if (TableView(target).Status is TableStatus.Occupied or TableStatus.Occupied)
            throw Problem(BNO(), BpG(), HttpStatusCode.Conflict);
        // A reserved target refuses the move with 409, quoting the reservation's local time and
        // contact name, unless OverrideReservation is set, which then needs ManageFloor approval.
        var resv = ActiveReservationOnTable(target.Id);
        if (resv != null)
        {
            if (!r.OverrideReservation)
            {
                throw Problem(aur(), auS() + resv.ReservationTime.ToLocalTime().ToString(Tl()) + aus() + resv.ContactName + auT(), HttpStatusCode.Conflict);
            }
            Require(Permission.ManageFloor, approvalPin, false);
        }

        var from = o.TableId;
        // The target's ActiveOrder is cleared, and the order takes the target's id and name and
        // becomes DineIn whatever type it had.
        target.ActiveOrder = null;
        o.TableId = target.Id;
        o.TableName = target.Name;
        o.Type = OrderType.DineIn;
        AddHistory(o, Bpg());
        // Only the old table gets a change event, and only when the order was on a table.
        if (from != null) RaiseTableChanged(from.Value);
        return BuildOrderDto(o);
    });

    public Task<OrderDto> MergeOrderAsync(Guid orderId, MergeOrderRequest r, string? approvalPin, CancellationToken ct = default) => RunAsync<OrderDto>(() =>
    {
        Require(Permission.OrderTransfer, approvalPin, false);
        var target = FindOrder(orderId);
        var source = FindOrder(r.SourceOrderId);
        if (target.Id == source.Id) throw Problem(BpH(), Bph(), HttpStatusCode.UnprocessableEntity);
        EnsureEditable(target);
        EnsureEditable(source);
        // A source with any unvoided payment is refused, so payments never have to be moved.
        if (source.Payments.Any(p => !p.IsVoided)) throw Problem(BpI(), Bpi(), HttpStatusCode.UnprocessableEntity);

        // Lines move to the target by reference; the source is then emptied, closed as Cancelled
        // and linked to the target through MergedIntoOrderId.
        target.Lines.AddRange(source.Lines);
        source.Lines.Clear();
        source.Status = OrderStatus.Cancelled;
        source.DisplayNumber = BpJ() + target.Number + Bpj();
        source.MergedIntoOrderId = target.Id;
        source.ClosedAt = DateTimeOffset.Now;
        // Both orders get a history entry, so the merge shows on each.
        AddHistory(source, BpK());
        AddHistory(target, BpK());
        return BuildOrderDto(target);
    });
}
