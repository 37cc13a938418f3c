/*
 * Handles a guest's bill request for a table, and moves reservation pre-orders between orders. The
 * bill request is recorded and saved only when the table is occupied and its current order is
 * still editable. Clients are then notified, and the bill may be auto-printed, subject to a
 * per-order throttle.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Integration.Fiscal;
using Galvotec.Pos.Server.Security;

namespace Galvotec.Pos.Server.Services;

public sealed partial class OrderService
{
    public async Task<bool> RequestBillAsync(Guid tableId, CancellationToken ct)
    {
        var table = await db.Tables.FirstOrDefaultAsync(t => t.Id == tableId, ct);
        // No current order or a non-occupied table returns false before anything is changed.
        if (table?.CurrentOrderId is not { } orderId || table.Status != TableStatus.Occupied)
            return false;

        var activeOrder = await db.Orders.AsNoTracking()
            .FirstOrDefaultAsync(o => o.Id == orderId, ct);
        if (activeOrder is null || !activeOrder.IsEditable)
            return false;

        table.RequestBill();
        // Saving and publishing come before any printing, so a skipped or failed print still
        // leaves the request recorded and returns true.
        await db.SaveChangesAsync(ct);
        await PublishTableChangedAsync(table, ct, activeOrder);

        if (!printer.AutoPrintBillOnRequest)
            return true;

        var full = await LoadOrderAsync(orderId, ct, false);
        var dto = Mapping.ToDto(full);
        var fingerprint = BillPrintThrottle.Fingerprint(dto);
        // The throttle is keyed by order and bill fingerprint; a refused acquire skips printing
        // but still reports success.
        if (!billThrottle.TryAcquireAuto(orderId, fingerprint, clock.Now))
            return true;

        var deposit = await DepositPendingAsync(orderId, dto.Balance, ct);
        await TryPrintAsync(() => printer.PrintBillAsync(dto, deposit, ct));
        return true;
    }

    public async Task MergeReservationPreOrdersOnCloseAsync(
        Guid sourceOrderId,
        Guid targetOrderId,
        CancellationToken ct)
    {
        var rows = await db.ReservationPreOrders
            .Where(r => r.TransferredOrderId == sourceOrderId)
            .ToListAsync(ct);

        // Only tracked rows change here; nothing is saved, so persisting the move is left to a
        // later SaveChangesAsync.
        foreach (var row in rows)
            row.MoveToOrder(targetOrderId);
    }
}
