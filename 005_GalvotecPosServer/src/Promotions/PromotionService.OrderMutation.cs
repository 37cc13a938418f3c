/*
 * Lists a promotion's coupons and applies promotion changes to an order. MutateAsync holds an
 * order lease from jobs for the whole call, loads the order with lines, modifiers and payments,
 * runs the caller's action, saves, broadcasts, and returns the rebuilt promotion view.
 */
using System.Text.Json;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Promotions;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Fiscal;
using Galvotec.Pos.Server.Concurrency;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Fiscal;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Promotions;

public sealed partial class PromotionService
{
    public async Task<IReadOnlyList<CouponDto>> ListCouponsAsync(
        Guid promotionId, CancellationToken ct)
    {
        // Ties on CreatedAt are broken by Code, so the list comes back in a stable order between
        // calls.
        var coupons = await Coupons.AsNoTracking()
            .Where(c => c.PromotionId == promotionId)
            .OrderBy(c => c.CreatedAt).ThenBy(c => c.Code)
            .ToListAsync(ct);

        return coupons.Select(ToCouponDto).ToList();
    }

    private async Task<Order> LoadOrderAsync(Guid id, bool tracking, CancellationToken ct)
    {
        // Only tracked loads refuse an order whose job is running; untracked loads skip this
        // check.
        if (tracking && jobs.IsRunning(id))
            throw new DomainException("OrderLocked");

        var q = db.Orders
            .Include(o => o.Lines).ThenInclude(l => l.Modifiers)
            .Include(o => o.Payments)
            .AsSplitQuery();

        // Only the untracked path goes through ReadRetry; the tracked query runs once.
        var order = tracking
            ? await q.FirstOrDefaultAsync(o => o.Id == id, ct)
            : await ReadRetry.RunAsync(db, token => q.FirstOrDefaultAsync(o => o.Id == id, token), ct);

        return order ?? throw new NotFoundException("Order", id);
    }

    private async Task<OrderPromotionsDto> MutateAsync(
        Guid orderId, string operation, Func<Order, OpContext, Task> action, CancellationToken ct)
    {
        var op = await contexts.CreateAsync(operation, false, ct);
        // The lease is disposed when the method exits, including when action or saving throws.
        await using var lease = await jobs.AcquireOrderAsync(orderId, ct);

        var order = await LoadOrderAsync(orderId, true, ct);
        await action(order, op);
        // If saving throws, the change is not broadcast.
        await db.SaveChangesAsync(ct);
        await BroadcastAsync(order, op);

        return await BuildOrderPromotionsAsync(order, true, ct);
    }
}
