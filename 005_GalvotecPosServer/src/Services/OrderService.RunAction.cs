using Microsoft.AspNetCore.Mvc;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Fiscal;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Data;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Core.Customers;
using Galvotec.Pos.Core.Reporting;
using Galvotec.Pos.Delivery;
using Galvotec.Pos.Printing;
using Galvotec.Pos.Server.Endpoints;
using Galvotec.Pos.Server.Realtime;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Server.Integration.Fiscal;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;

namespace Galvotec.Pos.Server.Services;

public sealed partial class OrderService
{
    /// <summary>Kind the running action broadcasts instead of the caller's, when it sets one.</summary>
    private string? _changeKindOverride;

    /// <summary>The callers' form of <see cref="RunOrderActionAsync"/>: operation, change kind, action,
    /// then whether comp usage is counted and whether a closed order may stay on its table.</summary>
    private Task<OrderDto> MutateAsync(Guid id, string operation, string changeKind,
        Func<Order, OpContext, Task<IReadOnlyList<KitchenTicketEvent>>> action,
        bool includeCompUsage = false, bool allowClosed = false, CancellationToken ct = default)
        => RunOrderActionAsync(id, operation, includeCompUsage, action, changeKind, allowClosed, ct);

    /// <summary>Runs a state-changing action on one order while holding its lease: loads the order
    /// and its table, applies the action, releases or re-occupies the table, saves, then broadcasts
    /// the order change plus every other order and table the action touched.</summary>
    private async Task<OrderDto> RunOrderActionAsync(
        Guid id,
        string operation,
        bool includeCompUsage,
        Func<Order, OpContext, Task<IReadOnlyList<KitchenTicketEvent>>> action,
        string changeKind,
        bool allowClosed,
        CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(operation, includeCompUsage, ct);
        // Cleared before the action runs so that an override left from an earlier call is never
        // applied to this one.
        _changeKindOverride = null;
        // The lease is held until the method returns, so the load, the action, the save and the
        // broadcasts all happen while no other action can change this order.
        await using var lease = await jobs.AcquireOrderAsync(id, ct);

        var order = await LoadOrderAsync(id, ct, true);
        var table = order.TableId is { } tid
            ? await db.Tables.FirstOrDefaultAsync(t => t.Id == tid, ct)
            : null;

        var events = await action(order, ctx);

        // The action may have moved the order to another table; reload only in that case.
        var currentTable = order.TableId == table?.Id
            ? table
            : order.TableId is { } nt
                ? await db.Tables.FirstOrDefaultAsync(t => t.Id == nt, ct)
                : null;

        if (!allowClosed)
            TableOperations.ReleaseIfFinished(order, currentTable);
        if (changeKind == aua.ezu.gM() && currentTable?.Status == TableStatus.Empty)
            currentTable.MarkOccupied();

        await db.SaveChangesAsync(ct);

        // The action can set _changeKindOverride to change the kind that is broadcast; it is read
        // only after the save, so the save is not affected by it.
        if (_changeKindOverride is { } overridden)
            changeKind = overridden;
        _changeKindOverride = null;

        await PublishOrderChangedAsync(order, changeKind, ctx, currentTable, events, ct);
        foreach (var other in touchedOrders)
            await PublishOrderChangedAsync(other, changeKind, ctx, null, null, ct);
        // The current table is skipped here because the order broadcast already carries it, and
        // each table is sent only once.
        foreach (var touched in touchedTables.Where(t => t.Id != currentTable?.Id).DistinctBy(t => t.Id))
            await PublishTableChangedAsync(touched, ct, null);

        // These lists live on the service and collect items from the action, so they are cleared
        // so that the next call starts empty.
        touchedOrders.Clear();
        touchedTables.Clear();
        return Mapping.ToDto(order);
    }

    /// <summary>Next order number for the business date: the highest number used that day plus one.</summary>
    private async Task<int> NextOrderNoForDateAsync(DateOnly date, CancellationToken ct)
    {
        // Casting to int? makes MaxAsync return null when no order exists for that day, so the
        // first order of a day gets number 1. For example, if the highest number that day is 41,
        // the next order gets 42.
        var max = await db.Orders
            .Where(o => o.BusinessDate == date)
            .MaxAsync(o => (int?)o.OrderNo, ct);
        return (max ?? 0) + 1;
    }
}
