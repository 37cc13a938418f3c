/*
 * Builds two order views: the fiscal status of one order, which joins the order's recovery and
 * receipt fields with its most recent fiscal job, and the active order of a table, which is found
 * as an id first and then handed to GetAsync for the full DTO.
 */
using Galvotec.Pos.Core.Customers;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Data;
using Galvotec.Pos.Data.Fiscal;
using Galvotec.Pos.Delivery;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Services;

/// <summary>Sipariş / masa işlemleri: yeni sipariş açma, kalem yönetimi, mutfağa gönderme, ödeme ve iptal.</summary>
public sealed partial class OrderService
{
    public async Task<OrderFiscalStatusDto?> GetFiscalStatusAsync(Guid id, CancellationToken ct = default)
    {
        var order = await LoadOrderAsync(id, ct, false);
        var latest = await jobs.GetLatestAsync(id, ct);

        // The in-progress flag is true only when a latest job exists and is Queued or Running. An
        // order with no jobs reports false and a null job.
        return new OrderFiscalStatusDto(
            order.Id,
            order.OrderNo,
            order.Status,
            order.Balance,
            order.FiscalRecoveryRequired,
            order.FiscalRecoveryNote,
            order.FiscalReceiptNo,
            latest is not null && latest.Status is FiscalJobStatus.Queued or FiscalJobStatus.Running,
            latest);
    }

    public async Task<OrderDto?> FindActiveOrderByTableAsync(Guid tableId, CancellationToken ct = default)
    {
        // Open or PartiallyPaid counts as active. Projecting to Guid? makes FirstOrDefaultAsync
        // return null rather than Guid.Empty when the table has no such order.
        var activeOrderId = await db.Orders
            .AsNoTracking()
            .Where(o => o.TableId == tableId && (o.Status == OrderStatus.Open || o.Status == OrderStatus.PartiallyPaid))
            .Select(o => (Guid?)o.Id)
            .FirstOrDefaultAsync(ct);

        return activeOrderId == null ? null : await GetAsync(activeOrderId.Value, ct);
    }
}
