using System.Text.Json;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Products;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Data;
using Galvotec.Pos.Server.Integration.Printing;
using Galvotec.Pos.Server.Realtime;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;
using Galvotec.Update.Core.Protocol;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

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
        IQueryable<SetMenu> query = _db.SetMenus.AsNoTracking().Include(s => s.Items);
        if (!includeInactive)
        {
            query = query.Where(s => s.IsActive);
        }

        List<SetMenu> set = await query.OrderBy(s => s.Name).ToListAsync(ct);
        if (set.Count == 0)
        {
            return [];
        }

        List<Guid> productIds = set.SelectMany(s => s.Items).Select(i => i.ProductId).Distinct().ToList();
        Dictionary<Guid, Product> products = await _db.Products
            .AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);
        return set.Select(s => ToDto(s, products)).ToList();
    }

    public Task<SetMenuDto> SaveSetMenuAsync(Guid? id, SetMenuRequest r, CancellationToken ct) => _db.WithWriteAsync(async () =>
    {
        List<SetMenuItemRequest> lines = r.Items ?? [];
        if (lines.Count == 0)
        {
            throw new BusinessRuleException("SetMenu.Empty", "Positive listesinde en az bir ürün olmalı.");
        }

        List<Guid> productIds = lines.Select(l => l.ProductId).Distinct().ToList();
        if (productIds.Count != lines.Count)
        {
            throw new BusinessRuleException("SetMenu.Duplicate", "Aynı ürün positive listesinde iki kez geçemez.");
        }

        Dictionary<Guid, Product> products = await _db.Products
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);
        if (products.Count != productIds.Count)
        {
            throw new BusinessRuleException("SetMenu.ProductNotFound", "Positive listesinde mevcut olmayan ürün var.");
        }

        SetMenu set;
        if (id is { } existingId)
        {
            set = await _db.SetMenus.Include(s => s.Items).SingleOrDefaultAsync(s => s.Id == existingId, ct)
                ?? throw new BusinessRuleException("SetMenu.NotFound", "Positive listesi bulunamadı.");
        }
        else
        {
            set = new SetMenu();
            _ = _db.SetMenus.Add(set);
        }

        set.Name = r.Name.Trim();
        set.PerPersonPrice = r.PerPersonPrice;
        set.IsActive = r.IsActive;
        _ = _db.SetMenuItems.RemoveRange(set.Items);
        set.Items.Clear();
        for (int i = 0; i < lines.Count; i++)
        {
            SetMenuItemRequest l = lines[i];
            Product p = products[l.ProductId];
            set.Items.Add(new SetMenuItem
            {
                ProductId = l.ProductId,
                ProductName = p.Name,
                Quantity = l.Quantity,
                SortOrder = l.SortOrder ?? i,
            });
        }

        _ = await _db.SaveChangesAsync(ct);
        return ToDto(set, products);
    });

    public async Task<ReservationPreOrderDto> GetAsync(Guid reservationId, CancellationToken ct)
    {
        Reservation r = await _db.Reservations.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == reservationId, ct)
            ?? throw new BusinessRuleException("Reservation.NotFound", "Rezervasyon bulunamadı.");
        ReservationPreOrder? po = await _db.ReservationPreOrders.AsNoTracking()
            .Include(p => p.Lines)
            .SingleOrDefaultAsync(p => p.ReservationId == reservationId, ct);
        if (po is null)
        {
            return new ReservationPreOrderDto(
                reservationId, null, null, null, ReservationPreOrder.DefaultKitchenLeadMinutes, r.ReservedFor,
                null, null, null, null, null, [], 0, null, CanTransfer: false, TransferDismissedAt: null, TransferDismissReason: null);
        }

        bool linkedOrderOpen = po.LinkedOrderId is { } lo
            && await _db.Orders.AsNoTracking().AnyAsync(o => o.Id == lo && o.Status != OrderStatus.Kapandı, ct);
        return ToDto(po, r, linkedOrderOpen);
    }

    public async Task<ReservationPreOrderDto> SaveAsync(Guid reservationId, ReservationPreOrderRequest req, CancellationToken ct)
    {
        OpContext ctx = await _contexts.CreateAsync(WriteScope.Reservations, ct: ct);
        ctx.Require(Permission.ManageReservations);
        (Reservation r, ReservationPreOrder po, Table table, PreOrderTicket? oldTicket, bool printCancel) =
            await _db.WithWriteAsync(WriteScope.Reservations, _logger, async () =>
            {
                Reservation? reservation = await _db.Reservations
                    .SingleOrDefaultAsync(x => x.Id == reservationId, ct)
                    ?? throw new BusinessRuleException("Reservation.NotFound", "Rezervasyon bulunamadı.");
                if (reservation.Status != ReservationStatus.Active)
                {
                    throw new BusinessRuleException("Reservation.Closed", "Rezervasyon kapalı; ön-sipariş değiştirilemez.");
                }

                Table? table = await _db.Tables.AsNoTracking()
                    .SingleOrDefaultAsync(t => t.Id == reservation.TableId, ct);
                if (table is not null && !(ctx.Role is SessionRole.Admin || ctx.AssignedTableIds.Contains(table.Id)))
                {
                    throw new BusinessRuleException("PreOrder.TableNotAssigned", "Bu rezervasyonun masası size atanmadı.");
                }

                ReservationPreOrder? existing = await _db.ReservationPreOrders
                    .Include(p => p.Lines)
                    .SingleOrDefaultAsync(p => p.ReservationId == reservationId, ct);
                ReservationPreOrder fromReq = await BuildFromRequestAsync(reservationId, req, reservation.PartySize, ct);
                bool hadMenu = existing?.HasSetMenu ?? false;
                bool preserveDeposit = existing is not null
                    && fromReq.SetMenuId == existing.SetMenuId
                    && (fromReq.SetMenuId is not null || fromReq.Note == existing.Note);
                if (preserveDeposit && existing!.DepositAmount > 0m)
                {
                    fromReq.DepositAmount = existing.DepositAmount;
                    fromReq.DepositTakenAt = existing.DepositTakenAt;
                    fromReq.DepositTakenBy = existing.DepositTakenBy;
                    fromReq.DepositAppliedAmount = existing.DepositAppliedAmount;
                    fromReq.DepositFullyRefunded = existing.DepositFullyRefunded;
                    fromReq.DepositRefundedAmount = existing.DepositRefundedAmount;
                }

                await UpsertPreOrderAsync(ctx, reservation, existing, fromReq, resetTransfer: true, ct);
                PreOrderTicket? oldPrint = PreOrderTicket.Build((existing?.HasSetMenu ?? false) ? existing : null, reservation);
                ReservationPreOrder saved = (await _db.ReservationPreOrders
                    .Include(p => p.Lines)
                    .SingleOrDefaultAsync(p => p.ReservationId == reservationId, ct))!;
                bool shouldPrintCancel = hadMenu && !saved.HasSetMenu;
                return (reservation, saved, table!, oldPrint, shouldPrintCancel);
            }, ct);

        if (printCancel)
        {
            await PrintAsync(_printer, oldTicket!, PreOrderTicketKind.Cancelled, "Rezervasyon menüsü iptal — mutfağı uyar", _logger, ct);
            await FireTrigger(_db, _printer, _events, po, r, await GetSettingsAsync(ct), ctx.Now, _logger, ct);
        }

        if (req.PrintPrepTicket && po.Lines.Count > 0)
        {
            await PrintAsync(() => FirePrepIfDueAsync(po, ct));
        }

        await _events.ReservationChanged(new ReservationChangedEvent(r.Id, r.TableId, CrudAction.Updated, r.ReservedFor, ctx.Now));
        return ToDto(po, r);
    }

    private Task<ReservationSettings> GetSettingsAsync(CancellationToken ct) => _db.WithReadAsync(async () =>
        await _db.ReservationSettings.SingleOrDefaultAsync(ct)
        ?? new ReservationSettings());

    public async Task DeleteAsync(Guid reservationId, CancellationToken ct)
    {
        OpContext ctx = await _contexts.CreateAsync(WriteScope.Reservations, ct: ct);
        ctx.Require(Permission.ManageReservations);
        PreOrderTicket? removed = await _db.WithWriteAsync(WriteScope.Reservations, _logger, async () =>
        {
            ReservationPreOrder? po = await _db.ReservationPreOrders.Include(p => p.Lines)
                .SingleOrDefaultAsync(p => p.ReservationId == reservationId, ct);
            if (po is null)
            {
                return null;
            }

            if (po.HasDeposit)
            {
                throw new BusinessRuleException("Deposit.HasDepositOnPreOrder.Delete",
                    "Ön-siparişte kayıtlı bir kaparo var. " +
                    "Önce kaparoyu iade edin, sonra ön-siparişi silin.");
            }

            if (po.LinkedOrderId is { } linked)
            {
                bool orderOpen = await _db.Orders.AsNoTracking().AnyAsync(o => o.Id == linked && o.Status != OrderStatus.Kapandı, ct);
                if (orderOpen)
                {
                    throw new BusinessRuleException("PreOrder.Transferred", "Sipariş konumuna aktarılmış; burada silinemez — sipariş ekranından iptal edin.");
                }
            }

            PreOrderTicket? t = PreOrderTicket.Build(po.HasSetMenu ? po : null, await _db.Reservations.AsNoTracking().SingleOrDefaultAsync(r => r.Id == reservationId, ct));
            _ = _db.ReservationPreOrders.Remove(po);
            _ = await _db.SaveChangesAsync(ct);
            return t;
        }, ct);

        if (removed is not null)
        {
            await PrintAsync(_printer, removed, PreOrderTicketKind.Cancelled, "Rezervasyon ön-sipariş silindi — mutfağı uyar", _logger, ct);
        }
    }
    public async Task<ReservationPreOrderDto> TakeDepositAsync(Guid reservationId, DepositRequest req, CancellationToken ct)
    {
        OpContext ctx = await _contexts.CreateAsync(WriteScope.Reservations, ct: ct);
        ctx.Require(Permission.TakeDeposit);
        (Reservation r, ReservationPreOrder po) = await _db.WithWriteAsync(WriteScope.Reservations, _logger, async () =>
        {
            Reservation? reservation = await _db.Reservations
                .SingleOrDefaultAsync(x => x.Id == reservationId, ct)
                ?? throw new BusinessRuleException("Reservation.NotFound", "Rezervasyon bulunamadı.");
            Table? table = await _db.Tables.AsNoTracking()
                .SingleOrDefaultAsync(t => t.Id == reservation.TableId, ct);
            if (table is not null && !(ctx.Role is SessionRole.Admin || ctx.AssignedTableIds.Contains(table.Id)))
            {
                throw new BusinessRuleException("PreOrder.TableNotAssigned", "Bu rezervasyonun masası size atanmadı.");
            }

            ReservationPreOrder? po = await _db.ReservationPreOrders
                .SingleOrDefaultAsync(p => p.ReservationId == reservationId, ct);
            if (po is null)
            {
                throw new BusinessRuleException("PreOrder.NotFound",
                    "Önce tutar/kapora için ön-sipariş kaydı gerekli.");
            }

            if (po.DepositTakenAt is not null)
            {
                throw new BusinessRuleException("Deposit.AlreadyTaken",
                    "Bu ön-siparişe zaten kaparo alındı. Yeni bir kapora yöneticinin iadesinden sonra alınabilir.");
            }

            po.DepositAmount = req.Amount;
            po.DepositTakenAt = ctx.Now;
            po.DepositTakenBy = ctx.Shift.WaiterName;
            _ = await _db.SaveChangesAsync(ct);
            return (reservation, po);
        }, ct);
        await _events.ReservationChanged(new ReservationChangedEvent(
            r.Id, r.TableId, CrudAction.Updated, r.ReservedFor, ctx.Now));
        return ToDto(po, r);
    }
    public async Task<ReservationPreOrderDto> RefundDepositAsync(Guid reservationId, CancellationToken ct)
    {
        OpContext ctx = await _contexts.CreateAsync(WriteScope.Reservations, ct: ct);
        ctx.Require(Permission.TakeDeposit);
        (Reservation r, ReservationPreOrder po) = await _db.WithWriteAsync(WriteScope.Reservations, _logger, async () =>
        {
            Reservation? reservation = await _db.Reservations
                .SingleOrDefaultAsync(x => x.Id == reservationId, ct)
                ?? throw new BusinessRuleException("Reservation.NotFound", "Rezervasyon bulunamadı.");
            Table? table = await _db.Tables.AsNoTracking()
                .SingleOrDefaultAsync(t => t.Id == reservation.TableId, ct);
            if (table is not null && !(ctx.Role is SessionRole.Admin || ctx.AssignedTableIds.Contains(table.Id)))
            {
                throw new BusinessRuleException("PreOrder.TableNotAssigned", "Bu rezervasyonun masası size atanmadı.");
            }

            ReservationPreOrder? po = await _db.ReservationPreOrders
                .SingleOrDefaultAsync(p => p.ReservationId == reservationId, ct);
            if (po is null)
            {
                throw new BusinessRuleException("PreOrder.NotFound",
                    "Kaparo kaydı yok; iade edilecek bir şey bulunamadı.");
            }

            if (po.DepositAmount <= 0m || po.DepositTakenAt is null)
            {
                throw new BusinessRuleException("Deposit.NotTaken",
                    "Bu ön-siparişte iade edilecek kaparo yok.");
            }

            bool orderOpen = po.LinkedOrderId is { } lo
                && await _db.Orders.AsNoTracking().AnyAsync(o => o.Id == lo && o.Status != OrderStatus.Kapandı, ct);
            decimal remaining = po.DepositRemaining;
            if (remaining <= 0m)
            {
                throw new BusinessRuleException("Deposit.AlreadyRefunded",
                    orderOpen
                        ? "Kaparonun tamamı açık siparişe uygulanmış; iade edilecek kalan yok. "
                        + "Açık adisyonu kapatmadan ön-siparişi silmek isterseniz önce siparişteki "
                        + "kaparo ödemesini iptal edin."
                        : "Kaparo zaten tamamen iade edilmiş.");
            }

            po.DepositRefundedAmount = (po.DepositRefundedAmount ?? 0m) + remaining;
            _ = await _db.SaveChangesAsync(ct);
            return (reservation, po);
        }, ct);
        await _events.ReservationChanged(new ReservationChangedEvent(
            r.Id, r.TableId, CrudAction.Updated, r.ReservedFor, ctx.Now));
        return ToDto(po, r);
    }

    public async Task<ReservationPreOrderDto> DismissTransferAsync(
        Guid reservationId, PreOrderDismissRequest req, CancellationToken ct)
    {
        OpContext ctx = await _contexts.CreateAsync(WriteScope.Reservations, ct: ct);
        ctx.Require(Permission.ManageOrders);
        (Reservation r, ReservationPreOrder po) = await _db.WithWriteAsync(WriteScope.Reservations, _logger, async () =>
        {
            Reservation? reservation = await _db.Reservations
                .SingleOrDefaultAsync(x => x.Id == reservationId, ct)
                ?? throw new BusinessRuleException("Reservation.NotFound", "Rezervasyon bulunamadı.");
            Table? table = await _db.Tables.AsNoTracking()
                .SingleOrDefaultAsync(t => t.Id == reservation.TableId, ct);
            if (table is not null && !(ctx.Role is SessionRole.Admin || ctx.AssignedTableIds.Contains(table.Id)))
            {
                throw new BusinessRuleException("PreOrder.TableNotAssigned", "Bu rezervasyonun masası size atanmadı.");
            }

            ReservationPreOrder po = await _db.ReservationPreOrders
                .SingleOrDefaultAsync(p => p.ReservationId == reservationId, ct)
                ?? throw new BusinessRuleException("PreOrder.NotFound", "Bu rezervasyonda ön-sipariş kaydı yok.");
            if (po.IsTransferred)
            {
                throw new BusinessRuleException("PreOrder.Transferred",
                    "Ön-sipariş zaten masaya aktarılmış; aktarma reddi uygulanamaz.");
            }

            if (po.HasUnpanedAppliedDeposit)
            {
                throw new BusinessRuleException("Deposit.AppliedBlocksDismiss",
                    "Bu rezervasyondaki kaparonun bir kısmı zaten masaya uygulandı. " +
                    "Önce o kaparo ödemesindeki 'İade Et' butonu ile iade edin.");
            }

            po.TransferDismissedAt = ctx.Now;
            po.TransferDismissReason = string.IsNullOrWhiteSpace(req.Reason)
                ? null
                : req.Reason.Trim();
            _ = await _db.SaveChangesAsync(ct);
            return (reservation, po);
        }, ct);
        _logger.LogInformation("Rezervasyon ön-siparişi masa aktarım talebini reddetti — reservation {Id}", r.Id);
        await _events.ReservationChanged(new ReservationChangedEvent(
            r.Id, r.TableId, CrudAction.Updated, r.ReservedFor, ctx.Now));
        return ToDto(po, r);
    }

    private async Task<Dictionary<Guid, Product>> LoadProductsByIdAsync(
        IEnumerable<Guid> ids, CancellationToken ct)
    {
        List<Guid> unique = [.. ids.Distinct()];
        return await _db.Products.AsNoTracking()
            .Where(p => unique.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);
    }

    public static PreOrderTicket Ticket(ReservationPreOrder po, Reservation r, string? tableName, bool prep) =>
        new(prep, tableName, r.CustomerName, r.PartySize, r.ReservedFor, po.SetMenuName, po.Note,
            [.. po.Lines.OrderBy(l => l.SlotNo ?? int.MaxValue).ThenBy(l => l.SortOrder)
                .Select(l => new PreOrderTicketLine(l.SlotNo,
                    l.PortionName is { Length: > 0 } pn ? $"{l.ProductName} — {pn}" : l.ProductName,
                    l.Quantity, string.IsNullOrEmpty(l.ModifierNames) ? [] : l.ModifierNames.Split(", "), l.Note, l.KitchenStation))],
            PreOrderTicketKind.Order, null);

    private static SetMenuDto ToDto(SetMenu set, IReadOnlyDictionary<Guid, Product> products)
    {
        return new SetMenuDto(set.Id, set.Name, set.PerPersonPrice, set.IsActive, [.. set.Items.OrderBy(i => i.SortOrder).Select(i =>
        {
            Product? m = products.GetValueOrDefault(i.ProductId);
            return new SetMenuItemDto(i.ProductId, i.ProductName, i.Quantity, i.SortOrder,
                m?.MenuStatus ??MenuStatus.Normal);
        })]);
    }

    public static ReservationPreOrderDto ToDto(ReservationPreOrder po, Reservation r, bool linkedOrderOpen = false)
    {
        Guid id = po.ReservationId;
        Guid? id1 = po.SetMenuId;
        string? name = po.SetMenuName;
        decimal? price = po.SetMenuPrice;
        int leadMinutes = po.KitchenLeadMinutes;
        DateTimeOffset kitchenTicketSendAt = po.KitchenSendAt(r.ReservedFor);
        DateTimeOffset? kitchenTicketSentAt = po.KitchenTicketSentAt;
        DateTimeOffset? printedAt = po.PrepTicketPrintedAt;
        DateTimeOffset? issuedAt = po.TransferredAt;
        Guid? issuedId = po.TransferredOrderId;
        string? note = po.Note;
        List<PreOrderLineDto> lines =
            [.. po.Lines.OrderBy(l => l.SlotNo ?? int.MaxValue).ThenBy(l => l.SortOrder)
                .Select(l => new PreOrderLineDto(l.Id, l.SlotNo, l.ProductId, l.ProductName, l.PortionId, l.PortionName, l.Quantity, l.ModifierIdList, l.ModifierNames, l.Note, l.UnitPrice, l.Total, l.FromSetMenu))];
        decimal total = po.EstimatedTotal;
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
                Refundable: po.DepositRemaining > 0m && !linkedOrderOpen,
                RefundedAmount: po.DepositRefundedAmount ?? 0m)
            : null;
        return new ReservationPreOrderDto(
            id, id1, name, price, leadMinutes, kitchenTicketSendAt, kitchenTicketSentAt, printedAt, issuedAt, issuedId, note, lines, total, dep,
            CanTransfer: r.Status == ReservationStatus.Active && !po.IsTransferred && (po.Lines.Count > 0 || po.HasDeposit),
            TransferDismissedAt: po.TransferDismissedAt,
            TransferDismissReason: po.TransferDismissReason);
    }
}
