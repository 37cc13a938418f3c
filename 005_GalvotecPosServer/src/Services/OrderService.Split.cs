/*
 * Moves selected lines from one order into another order, which is either an existing order or a
 * new one opened for the source order's customer. An order lease on the source is acquired before
 * any loading and is disposed in the finally block, whether the split succeeds or fails. A new
 * target is checked against the licence day gate, numbered within the current business date, and
 * seated if a table is given; otherwise it is a take-away. The move itself goes through
 * RunReleasingDepositsAsync. Both orders are then saved and published, and the target DTO is
 * returned with the source's active deposit total.
 */
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Integration.Delivery;
using Galvotec.Pos.Server.Integration.Fiscal;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Realtime;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Galvotec.Pos.Server.Integration;
using Galvotec.Pos.Printing;

namespace Galvotec.Pos.Server.Services;

/// <summary>Sipariş iş mantığı. Her metot: OpContext → yetki → aggregate metodu → SaveChanges → DTO.</summary>
public sealed partial class OrderService
{
    public async Task<(OrderDto Order, decimal DepositAmount)> SplitToOrderAsync(SplitToOrderRequest request, Guid id, CancellationToken ct)
    {
        OpContext ctx = await this.contexts.CreateAsync("UNREADABLE_OPERATION", false, ct);
        OrderLease lease = await this.jobs.AcquireOrderAsync(id, ct);
        try
        {
            Order sourceOrder = await this.LoadOrderAsync(id, ct, true);
            Order target;
            Table table = null;
            // A missing TargetOrderId is what selects opening a new order instead of loading one.
            bool createNew = !request.TargetOrderId.HasValue;
            // Keeps the source's business date for an existing target and is replaced only when a
            // new order is opened.
            DateOnly bd = sourceOrder.BusinessDate;
            if (!createNew)
            {
                target = await this.LoadOrderAsync(request.TargetOrderId.Value, ct, true);
            }
            else
            {
                await LicenseDayGate.EnsureCanStartBusinessDayAsync(this.license, this.db, this.clock, ct);
                bd = await this.clock.GetBusinessDateAsync(this.db, ct);
                if (request.TargetTableId.HasValue)
                {
                    Guid tableId = request.TargetTableId.GetValueOrDefault();
                    // An inactive table matches no row, so it gives the same NotFoundException as
                    // an unknown id.
                    Table found = await this.db.Tables.FirstOrDefaultAsync(t => (t.Id == tableId) && t.IsActive, ct);
                    if (found == null)
                    {
                        throw new NotFoundException("Masa", tableId);
                    }
                    table = found;
                    if (!table.IsAvailableForNewOrder)
                    {
                        throw new DomainException("Masa şu anda yeni sipariş almaya uygun değil.", Array.Empty<object>());
                    }
                }
                // The number is drawn for bd after bd has been refreshed, so numbering follows the
                // current business date and not the source's date.
                int nextOrderNumber = await this.NextOrderNoForDateAsync(bd, ct);
                // Customer, address and currency are copied from the source. The service charge is
                // copied only when a table makes the order dine-in.
                target = Order.Open(new OrderOpenSpec(
                    nextOrderNumber,
                    bd,
                    table == null ? OrderType.TakeAway : OrderType.DineIn,
                    table?.Id,
                    table?.Name,
                    1,
                    sourceOrder.CustomerId,
                    sourceOrder.CustomerName,
                    sourceOrder.DeliveryAddress,
                    null,
                    null,
                    null,
                    table != null ? sourceOrder.ServiceChargePercent : null,
                    sourceOrder.Currency), ctx);
                this.db.Orders.Add(target);
                if (table != null)
                {
                    TableOperations.Seat(target, table, ctx.Now);
                }
            }
            List<LineSelection> selections = request.Lines.Select(l => Mapping.ToCore(l)).ToList();
            // The source order is passed in as o, and the line selections are applied to it and to
            // target.
            await this.RunReleasingDepositsAsync((o, x) =>
            {
                return ApplyMoveLines(o, target, selections, x);
            }, sourceOrder, ctx, ct);
            if (createNew)
            {
                await this.db.SaveChangesAsync(ct);
            }
            else
            {
                await this.db.SaveChangesAsync(ct);
            }
            await this.PublishOrderChangedAsync(sourceOrder, "UNREADABLE_EVENT_UPDATED", ctx, null, null, ct);
            // Only the target's event carries the seated table.
            await this.PublishOrderChangedAsync(target, createNew ? "UNREADABLE_EVENT_SPLIT" : "UNREADABLE_EVENT_UPDATED", ctx, table, null, ct);
            OrderDto dto = Mapping.ToDto(target);
            // Summed after the move, so it reflects the deposits still active on the source; for
            // example, deposits of 20 and 30 give 50, and none gives 0.
            decimal depositAmount = sourceOrder.ActivePayments
                .Where(p => p.IsDeposit)
                .Sum(p => p.Amount);
            return (dto, depositAmount);
        }
        finally
        {
            if (lease != null)
            {
                await lease.DisposeAsync();
            }
        }
    }
}
