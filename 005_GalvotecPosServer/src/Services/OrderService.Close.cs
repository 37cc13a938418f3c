/*
 * Closes orders and runs fiscal checks around the close. CloseAsync may first bind a
 * positive-total order to the fiscal device and save that. It then closes the order and frees its
 * table in one save. Only after that does it compare the receipt numbers of the pending part
 * payment and of the closed order with the device binding, logging and throwing on a mismatch. The
 * other helpers read business days, fiscal cancellations and returns, and the report service, all
 * through the shared db context and clock.
 */
using Galvotec.Pos.Contracts.Connections;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Customers;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Integration.Fiscal;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.Services;

public sealed partial class OrderService
{
    public async Task CloseAsync(Order order, OpContext ctx, CancellationToken ct = default)
    {
        if (fiscalRuntime?.EffectiveMode == FiscalMode.Device && order.TotalAmount > 0m
            && order.BindToFiscalDevice())
        {
            // CancellationToken.None persists the binding even when the caller's token is already
            // cancelled.
            await db.SaveChangesAsync(CancellationToken.None);
        }

        // This is read before closing, so the check below sees the part payment held when the
        // close began.
        var pendingPayment = order.PendingPartPayment;
        await CloseAndReleaseTableAsync(order, ctx, ct);

        // These checks run after the close has been saved, so a thrown DomainException leaves the
        // order closed.
        if (pendingPayment?.FiscalReceiptNo is { } paymentReceiptNo)
        {
            if (FiscalMarkMismatch(paymentReceiptNo, order.IsBoundToFiscalDevice) is { } issue)
            {
                logger.LogError(Errors.OrderService.ClosedWithFiscalMismatch,
                    order.OrderNo, paymentReceiptNo);
                throw new DomainException(Errors.OrderService.Risk, issue);
            }
        }
        if (order.Status == OrderStatus.Closed)
        {
            if (FiscalMarkMismatch(order.FiscalReceiptNo, order.IsBoundToFiscalDevice) is { } issue2)
            {
                logger.LogError(Errors.OrderService.PaidWithFiscalMismatch,
                    order.OrderNo, order.FiscalReceiptNo);
                throw new DomainException(Errors.OrderService.Risk, issue2);
            }
        }
    }

    /// <summary>The receipt number when a device-bound order carries one that is not a fiscal receipt
    /// (an information or training number); null when it matches.</summary>
    private static string? FiscalMarkMismatch(string? receiptNo, bool boundToDevice)
        => boundToDevice && receiptNo is not null && !FiscalReceiptNumbering.IsFiscal(receiptNo) ? receiptNo : null;

    private async Task<Table?> CloseAndReleaseTableAsync(Order order, OpContext ctx, CancellationToken ct)
    {
        contexts.SetOperation("order.close");
        order.Close(ctx, null);

        // The lookup is skipped when the order has no TableId, and a missing table row also gives
        // null.
        Table? table = order.TableId is Guid tableId
            ? await db.Tables.FirstOrDefaultAsync(t => t.Id == tableId, ct)
            : null;

        TableOperations.ReleaseIfFinished(order, table);
        // A single save persists both the closed order and any table release.
        await db.SaveChangesAsync(ct);
        return table;
    }

    private async Task<bool> IsRecordedPastDayAsync(DateOnly businessDate, CancellationToken ct)
    {
        var today = await clock.GetBusinessDateAsync(db, ct);
        // For example, with a business date of the 3rd and today the 5th, this is true only if a
        // BusinessDays row for the 3rd exists; the 5th itself always gives false.
        return businessDate < today
            && await db.BusinessDays.AsNoTracking().AnyAsync(d => d.Date == businessDate, ct);
    }

    private async Task<int> CountCashReversalsAsync(DateOnly today, Guid userId, CancellationToken ct)
    {
        var cancellations = await db.FiscalCancellations.AsNoTracking()
            .CountAsync(c => c.BusinessDate == today && c.RequestedByUserId == userId && c.CashAmount > 0m, ct);
        var returns = await db.FiscalReturns.AsNoTracking()
            .CountAsync(r => r.BusinessDate == today && r.RequestedByUserId == userId && r.CashAmount > 0m, ct);
        // This is the sum of both kinds, counting only entries with a positive cash amount.
        return cancellations + returns;
    }

    private async Task EnsurePreviousDayClosedAsync(Order order, OpContext ctx, CancellationToken ct)
    {
        if (order.TotalAmount <= 0m)
            return;

        // When a fiscal device is required the check always runs; otherwise it is skipped if the
        // license's fiscal link is closed or the runtime mode is NoDevice.
        bool skip = !order.FiscalDeviceRequired;
        if (skip)
        {
            bool linkOff = license.FiscalLinkClosed;
            if (!linkOff)
                linkOff = fiscalRuntime?.EffectiveMode is FiscalMode.NoDevice;
            skip = linkOff;
        }
        if (skip)
            return;

        // ReportService is resolved per request, so outside an HTTP request the check is skipped.
        var reports = http.HttpContext?.RequestServices.GetService<ReportService>();
        if (reports == null)
            return;

        var orderDate = order.BusinessDate;
        var today = await clock.GetBusinessDateAsync(db, ct);
        // Orders dated before the current business day need no check.
        if (orderDate < today)
            return;

        await reports.EnsurePreviousDayClosedAsync(ctx, ct);
    }
}
