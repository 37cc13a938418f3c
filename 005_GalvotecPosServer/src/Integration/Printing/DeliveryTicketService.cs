/*
 * Prints a delivery ticket for delivery and channel orders through a print gateway and keeps one
 * print record per order, storing the total that was printed. ReprintAsync loads the order, builds
 * the ticket from the channel order row or the customer's phone, checks that a printer is
 * assigned, prints, then inserts or updates the record and saves. The record is written only after
 * the gateway call returns without throwing. RecentAsync lists the latest records, and StatusAsync
 * compares the stored printed total with the order's current total.
 */
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Delivery;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Printing.Templates;
using Galvotec.Pos.Server.Security;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Integration.Printing;

/// <summary>
/// Paket siparişleri (telefon / web teslimat) için teslimat fişini yerel yazıcıya
/// gönderir. Her baskı kaydedilir; baskıdaki tutar saklanır ve sonradan durum
/// sorgulanabilir.
/// </summary>
public sealed class DeliveryTicketService
{
    private readonly PosDbContext _db;
    private readonly IPrintGateway _printer;
    private readonly OpContextFactory _contexts;

    public DeliveryTicketService(PosDbContext db, IPrintGateway printer,
        OpContextFactory contexts)
    { _db = db; _printer = printer; _contexts = contexts; }

    public async Task<IReadOnlyList<DeliveryTicketPrintDto>> RecentAsync(int take, CancellationToken ct)
    {
        var rows = await _db.DeliveryTicketPrints.AsNoTracking()
            .OrderByDescending(p => p.LastPrintedAt)
            .Take(Math.Clamp(take, 1, 50))
            .ToListAsync(ct);
        return rows.Select(Dto).ToList();
    }

    public async Task<DeliveryTicketPrintDto> ReprintAsync(Guid orderId, CancellationToken ct)
    {
        var ctx = await _contexts.CreateAsync("delivery.ticket.print", ct: ct);
        // The permission check runs before any order data is read.
        ctx.Require(Permission.ViewReports);

        var order = await _db.Orders.AsNoTracking().Include(o => o.Lines).ThenInclude(l => l.Modifiers)
            .AsSplitQuery()
            .FirstOrDefaultAsync(o => o.Id == orderId, ct);
        // Orders of any other type are reported as not found, exactly like a missing order.
        if (order is null
            || order.Type is not (OrderType.Delivery or OrderType.Channel))
            throw new NotFoundException(nameof(Order), orderId);

        DeliveryTicketModel ticket;
        if (order.Type == OrderType.Channel)
        {
            var co = await _db.ChannelOrders.AsNoTracking()
                .FirstOrDefaultAsync(c => c.OrderId == orderId, ct)
                ?? throw new NotFoundException(nameof(Order), orderId);
            ticket = DeliveryTicketFactory.FromChannel(co, order);
        }
        else
        {
            // The phone is queried only when the order has a customer; otherwise the factory
            // receives null.
            string? phone = order.CustomerId is { } cid
                ? await _db.Customers.AsNoTracking().Where(c => c.Id == cid)
                    .Select(c => c.Phone).FirstOrDefaultAsync(ct)
                : null;
            ticket = DeliveryTicketFactory.FromPhoneOrder(order, phone,
                _printer.PhoneTicketShowsNumber);
        }
        // The printer check comes before any print record is read or written, so an unassigned
        // channel leaves the database untouched.
        if (!_printer.CanPrintDeliveryTicket(ticket.ChannelKey))
            throw new DomainException(ErrorCodes.PrintingConfigInvalid,
                ticket.Channel + " için paket fişi yazıcısı atanmadı.");

        var existing = await _db.DeliveryTicketPrints
            .FirstOrDefaultAsync(p => p.OrderId == orderId, ct);
        // IsReprint is true whenever a record already exists; `with` yields a copy, leaving ticket
        // unchanged.
        var model = ticket with { IsReprint = existing is not null };
        await _printer.PrintDeliveryTicketAsync(model, ct);

        if (existing is null)
        {
            existing = new DeliveryTicketPrint(orderId, order.OrderNo,
                ticket.Channel, ticket.ChannelOrderNo, ctx.Now);
            _db.DeliveryTicketPrints.Add(existing);
            // On the first print, the order's current total is stored as the printed total.
            existing.SetPrintedTotal(order.TotalAmount);
        }
        else
        {
            // Later prints pass the current time and total, so StatusAsync compares against the
            // latest print.
            existing.MarkReprinted(ctx.Now, order.TotalAmount);
        }
        await _db.SaveChangesAsync(ct);
        return Dto(existing);
    }

    /// <summary>
    /// Siparişin fiş durumu: hasTicket (yazdırıldı mı) + stale (tutar baskıdan
    /// sonra değiştiyse). Sipariş yoksa NotFoundException fırlatılır.
    /// </summary>
    public async Task<DeliveryTicketStatusDto> StatusAsync(Guid orderId, CancellationToken ct)
    {
        var order = await _db.Orders.AsNoTracking().Where(o => o.Id == orderId)
            .Select(o => new { o.TotalAmount }).FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException(nameof(Order), orderId);
        var p = await _db.DeliveryTicketPrints.AsNoTracking()
            .Where(x => x.OrderId == orderId)
            .Select(x => new { x.PrintedTotal }).FirstOrDefaultAsync(ct);
        // Stale only when a printed total exists and differs: printed 120 and now 135 gives true;
        // no record gives false.
        bool stale = p?.PrintedTotal is { } t && t != order.TotalAmount;
        return new DeliveryTicketStatusDto(p is not null, stale, p?.PrintedTotal,
            order.TotalAmount);
    }

    /// <summary>
    /// Shared mapping used by both RecentAsync and ReprintAsync.
    /// </summary>
    private static DeliveryTicketPrintDto Dto(DeliveryTicketPrint t) => new(
        t.OrderId, t.OrderNo, t.Channel, t.Code, t.FirstPrintedAt, t.LastPrintedAt,
        t.PrintCount);
}
