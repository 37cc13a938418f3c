using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Services;

public sealed partial class OrderService
{
    // ── Fiscal cancellations ────────────────────────────────────────────

    /// <summary>The fiscal cancellations of a business day (the current one when none is given),
    /// oldest first.</summary>
    public async Task<IReadOnlyList<FiscalCancellationDto>> GetFiscalCancellationsAsync(DateOnly? businessDate, CancellationToken ct)
    {
        var day = businessDate ?? await clock.GetBusinessDateAsync(db, ct);
        // Ordering by At gives oldest first.
        var cancellations = await db.FiscalCancellations.AsNoTracking()
            .Where(c => c.BusinessDate == day)
            .OrderBy(c => c.At)
            .ToListAsync(ct);
        return cancellations.Select(ToCancellationDto).ToList();
    }

    // ── Orders: open / load ─────────────────────────────────────────────

    /// <summary>Loads an order with its lines, their modifiers and its payments. A tracked load
    /// is refused while a sale is running on the order.</summary>
    private async Task<Order> LoadOrderAsync(Guid id, CancellationToken ct, bool tracking = true)
    {
        // A no-tracking load skips the busy check. So does a tracked load while this service owns
        // the active sale, since the running sale is its own.
        if (tracking && !dependsOnPayments && jobs.IsRunning(id))
            throw new DomainException("The order is busy with a running sale.");

        // Split queries load lines, modifiers and payments in separate round trips, so rows are
        // not multiplied across the two collections.
        var query = db.Orders
            .Include(o => o.Lines).ThenInclude(l => l.Modifiers)
            .Include(o => o.Payments)
            .AsSplitQuery();
        if (!tracking)
            query = query.AsNoTracking();

        // Throws NotFoundException rather than returning null, so callers never see a missing
        // order.
        return await query.FirstOrDefaultAsync(o => o.Id == id, ct)
            ?? throw new NotFoundException("Order", id);
    }
}
