/*
 * Manages reservation pre-orders and set menus: lists set menus with their products, reads, saves
 * and deletes a reservation's pre-order, takes and refunds its deposit, and dismisses a request to
 * transfer it. The mutating methods build an operation context, check a permission and then run
 * their database work inside DbConcurrency.WithAsync. Ticket printing and ReservationChanged
 * events come only after that work has returned. ToDto and Ticket turn a stored pre-order into the
 * API shape and the kitchen ticket, and both order lines by slot and then by sort order.
 */
using System.Text.Json;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Products;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Concurrency;
using Galvotec.Pos.Server.Integration.Printing;
using Galvotec.Pos.Server.Realtime;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ReservationStatus = Galvotec.Pos.Core.Floor.ReservationStatus;

namespace Galvotec.Pos.Server.Reservations;

public sealed partial class PreOrderService
{
    private readonly PosDbContext _db;
    private readonly OpContextFactory _contexts;
    private readonly PosEventPublisher _events;
    private readonly IPrintGateway _printer;
    private readonly CashService _cash;
    private readonly ILogger<PreOrderService> _logger;

    public PreOrderService(
        PosDbContext db,
        OpContextFactory contexts,
        PosEventPublisher events,
        IPrintGateway printer,
        CashService cash,
        ILogger<PreOrderService> logger)
    {
        _db = db;
        _contexts = contexts;
        _events = events;
        _printer = printer;
        _cash = cash;
        _logger = logger;
    }
    public async Task<IReadOnlyList<SetMenuDto>> ListSetMenusAsync(bool includeInactive, CancellationToken ct)
    {
        // The query is read-only, so tracking is off; the items are included because ToDto sorts
        // them and maps each one against a product.
        IQueryable<SetMenu> query = _db.SetMenus.AsNoTracking().Include(s => s.Items);
        if (!includeInactive)
        {
            query = query.Where(s => s.IsActive);
        }

        List<SetMenu> set = await query.OrderBy(s => s.Name).ToListAsync(ct);
        // With no set menus there are no product ids, so the product query is skipped.
        if (set.Count == 0)
        {
            return [];
        }

        // A single lookup covers the products of every item across all set menus, and ToDto
        // resolves each item from it.
        Dictionary<Guid, Product> products = await LoadProductsAsync(set.SelectMany(s => s.Items).Select(i => i.ProductId), ct);
        return set.Select(s => ToDto(s, products)).ToList();
    }

    // SaveSetMenuAsync (new and edited set menus) is built once, in PreOrderService.SetMenus.cs.

    public async Task<ReservationPreOrderDto> GetAsync(Guid reservationId, CancellationToken ct)
    {
        // A missing reservation throws NotFoundException, while a missing pre-order is not an
        // error.
        Reservation r = await _db.Reservations.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == reservationId, ct)
            ?? throw new NotFoundException("Rezervasyon", reservationId);
        ReservationPreOrder? po = await _db.ReservationPreOrders.AsNoTracking()
            .Include(p => p.Lines)
            .SingleOrDefaultAsync(p => p.ReservationId == reservationId, ct);
        if (po is null)
        {
            // An empty plan is returned: the default kitchen lead, the send time set to the
            // reservation time, no lines, a zero total and CanTransfer false.
            return new ReservationPreOrderDto(
                reservationId, null, null, null, ReservationPreOrder.DefaultKitchenLeadMinutes, r.ReservedFor,
                null, null, null, null, null, [], 0, null, CanTransfer: false, TransferDismissedAt: null, TransferDismissReason: null);
        }

        // Whether the transferred order is still open feeds CanRefund in ToDto.
        bool linkedOrderOpen = await CheckTransferredOrderAsync(po, ct);
        return ToDto(po, r, linkedOrderOpen);
    }

    public async Task<ReservationPreOrderDto> SaveAsync(Guid reservationId, ReservationPreOrderRequest req, CancellationToken ct)
    {
        OpContext ctx = await _contexts.CreateAsync("reservation.preorder.save", ct: ct);
        // The permission is checked before any database work, so an unauthorised call changes
        // nothing.
        ctx.Require(Permission.ManageFloor);
        (Reservation r, ReservationPreOrder po, Table? table, PreOrderTicket? oldTicket, bool printCancel) =
            await DbConcurrency.WithAsync(_db, "reservation.preorder.save", _logger,
                () => SetPreOrderAsync(reservationId, req, ctx, ct), ct);

        // The kitchen already had the old plan: it gets that ticket back as cancelled, and the
        // revised pre-order goes out at once when its send time has come.
        if (printCancel)
        {
            // printCancel is taken to imply an old ticket, hence the null-forgiving operator; the
            // cancel copy is printed before the revised plan is sent.
            await ReprintTicketAsync(_printer, oldTicket!, PreOrderTicketKind.Cancelled, "Rezervasyon ön-siparişi değişti — mutfağı uyar", ct, _logger);
            // Settings are loaded only on this path, because only a resend needs them.
            await TrySendKitchenAsync(_db, _events, _printer, _logger, r, po, await LoadSettingsAsync(ct), ctx.Now, ct);
        }

        // The prep copy is printed only on request and only when there are lines, so an empty plan
        // prints nothing.
        if (req.PrintPrepTicket && po.Lines.Count > 0)
        {
            await SafePrintAsync(() => _printer.PrintPreOrderTicketAsync(Ticket(po, r, table?.Name, true), ct));
        }

        // The event is published after the write has finished, so listeners read committed data.
        await _events.ReservationChanged(new ReservationChangedEvent(r.Id, r.TableId, "Updated", r.ReservedFor, ctx.Now));
        return ToDto(po, r);
    }

    public async Task DeleteAsync(Guid reservationId, CancellationToken ct)
    {
        OpContext ctx = await _contexts.CreateAsync("reservation.preorder.delete", ct: ct);
        ctx.Require(Permission.ManageFloor);
        // A non-null result is a ticket that the kitchen already holds and must get back as
        // cancelled.
        PreOrderTicket? removed = await DbConcurrency.WithAsync(_db, "reservation.preorder.delete", _logger,
            () => Activate(ctx, reservationId, ct), ct);

        if (removed is not null)
        {
            await ReprintTicketAsync(_printer, removed, PreOrderTicketKind.Cancelled, "Rezervasyon ön-sipariş silindi — mutfağı uyar", ct, _logger);
        }
    }
    public async Task<ReservationPreOrderDto> TakeDepositAsync(Guid reservationId, DepositRequest req, CancellationToken ct)
    {
        OpContext ctx = await _contexts.CreateAsync("reservation.deposit.take", ct: ct);
        // Taking and refunding a deposit both need TakePayment, while dismissing a transfer needs
        // RefundPayment.
        ctx.Require(Permission.TakePayment);
        (Reservation r, ReservationPreOrder po) = await DbConcurrency.WithAsync(_db, "reservation.deposit.take", _logger,
            () => TakeDeposit(ctx, reservationId, req, ct), ct);
        await _events.ReservationChanged(new ReservationChangedEvent(
            r.Id, r.TableId, "Updated", r.ReservedFor, ctx.Now));
        return ToDto(po, r);
    }
    public async Task<ReservationPreOrderDto> RefundDepositAsync(Guid reservationId, CancellationToken ct)
    {
        OpContext ctx = await _contexts.CreateAsync("reservation.deposit.refund", ct: ct);
        ctx.Require(Permission.TakePayment);
        (Reservation r, ReservationPreOrder po) = await DbConcurrency.WithAsync(_db, "reservation.deposit.refund", _logger,
            () => RefundDepositCoreAsync(reservationId, ctx, ct), ct);
        await _events.ReservationChanged(new ReservationChangedEvent(
            r.Id, r.TableId, "Updated", r.ReservedFor, ctx.Now));
        return ToDto(po, r);
    }

    public async Task<ReservationPreOrderDto> DismissTransferAsync(
        Guid reservationId, PreOrderDismissRequest req, CancellationToken ct)
    {
        OpContext ctx = await _contexts.CreateAsync("reservation.preorder.dismiss", ct: ct);
        ctx.Require(Permission.RefundPayment);
        (Reservation r, ReservationPreOrder po) = await DbConcurrency.WithAsync(_db, "reservation.preorder.dismiss", _logger, async () =>
        {
            Reservation? reservation = await _db.Reservations
                .SingleOrDefaultAsync(x => x.Id == reservationId, ct)
                ?? throw new NotFoundException("Rezervasyon", reservationId);
            // Lines are loaded because a pre-order without lines cannot be dismissed.
            ReservationPreOrder po = await _db.ReservationPreOrders
                .Include(p => p.Lines)
                .SingleOrDefaultAsync(p => p.ReservationId == reservationId, ct)
                ?? throw new NotFoundException("Ön sipariş", reservationId);
            // The pre-order refuses a transferred or already dismissed plan and one still holding
            // a deposit.
            po.DismissTransfer(req.Reason.Trim(), ctx.UserName, ctx.Now);
            // The returned count of changed rows is not needed; a failing save goes back to
            // DbConcurrency.WithAsync.
            _ = await _db.SaveChangesAsync(ct);
            return (reservation, po);
        }, ct);
        // Logging happens only after the retried block has completed, so it is not repeated when a
        // conflict causes a retry.
        _logger.LogInformation("Rezervasyon ön-siparişi masa aktarım talebini reddetti — reservation {Id}", r.Id);
        await _events.ReservationChanged(new ReservationChangedEvent(
            r.Id, r.TableId, "Updated", r.ReservedFor, ctx.Now));
        return ToDto(po, r);
    }

    private async Task<Dictionary<Guid, Product>> LoadProductsByIdAsync(
        IEnumerable<Guid> ids, CancellationToken ct)
    {
        // Duplicates are removed and the ids are collected into a list, so that EF can translate
        // Contains into a single IN filter.
        List<Guid> unique = [.. ids.Distinct()];
        return await _db.Products.AsNoTracking()
            .Where(p => unique.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);
    }

    /// <summary>
    /// Lines without a slot sort last through int.MaxValue. For example, slots 2, null and 1 print
    /// as 1, 2 and then the unslotted line. A non-empty portion is appended after a dash, and the
    /// stored modifier names are split back on ", ".
    /// </summary>
    public static PreOrderTicket Ticket(ReservationPreOrder po, Reservation r, string? tableName, bool prep) =>
        new(prep, tableName, r.CustomerName, r.PartySize, r.ReservedFor, po.SetMenuName, po.Note,
            [.. po.Lines.OrderBy(l => l.SlotNo ?? int.MaxValue).ThenBy(l => l.SortOrder)
                .Select(l => new PreOrderTicketLine(l.SlotNo,
                    l.PortionName is { Length: > 0 } pn ? $"{l.ProductName} — {pn}" : l.ProductName,
                    l.Quantity, string.IsNullOrEmpty(l.ModifierNames) ? [] : l.ModifierNames.Split(", "), l.Note, l.KitchenStation))],
            PreOrderTicketKind.Order, null);

    private static SetMenuDto ToDto(SetMenu set, IReadOnlyDictionary<Guid, Product> products)
    {
        return new SetMenuDto(set.Id, set.Name, set.PerPersonPrice, set.IsActive,
            [.. set.Items.OrderBy(i => i.SortOrder).Select(i => MapSetMenuItem(i, products))]);
    }

    public static ReservationPreOrderDto ToDto(ReservationPreOrder po, Reservation r, bool linkedOrderOpen = false)
    {
        // The send time is worked out from the reservation time using the pre-order's kitchen
        // lead.
        DateTimeOffset kitchenTicketSendAt = po.KitchenSendAt(r.ReservedFor);
        List<PreOrderLineDto> lines =
            [.. po.Lines.OrderBy(l => l.SlotNo ?? int.MaxValue).ThenBy(l => l.SortOrder)
                .Select(l => new PreOrderLineDto(l.Id, l.SlotNo, l.ProductId, l.ProductName, l.PortionId, l.PortionName, l.Quantity, l.ModifierIdList, l.ModifierNames, l.Note, l.UnitPrice, l.Total, l.FromSetMenu))];
        // A deposit appears only when its amount is above zero and a taken time is set; the
        // currency is fixed to TRY.
        PreOrderDepositDto? dep = po.DepositAmount > decimal.Zero && po.DepositTakenAt is { } depAt
            ? new PreOrderDepositDto(
                po.DepositAmount,
                "TRY",
                depAt,
                po.DepositTakenBy,
                Applied: po.DepositAppliedAmount > 0m,
                po.DepositFullyRefunded,
                po.DepositAppliedAmount,
                Remaining: po.DepositRemaining,
                CanRefund: po.DepositRemaining > 0m && !linkedOrderOpen,
                RefundedAmount: po.DepositRefundedAmount ?? 0m)
            : null;
        // Transfer is offered only for an arrived reservation that has not yet been transferred
        // and that has lines or holds a deposit.
        return new ReservationPreOrderDto(
            po.ReservationId, po.SetMenuId, po.SetMenuName, po.SetMenuPrice, po.KitchenLeadMinutes, kitchenTicketSendAt, po.KitchenTicketSentAt, po.PrepTicketPrintedAt, po.TransferredAt, po.TransferredOrderId, po.Note, lines, po.EstimatedTotal, dep,
            CanTransfer: r.Status == ReservationStatus.Arrived && !po.IsTransferred && (po.Lines.Count > 0 || po.HasDeposit),
            TransferDismissedAt: po.TransferDismissedAt,
            TransferDismissReason: po.TransferDismissReason);
    }
}
