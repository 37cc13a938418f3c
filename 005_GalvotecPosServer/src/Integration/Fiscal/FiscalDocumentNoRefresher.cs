/*
 * Fills in fiscal document numbers an order is still waiting for by asking the fiscal gateway
 * about each pending receipt and writing completed numbers back to the order. Schedule starts a
 * background retry loop on fixed delays, while RefreshOnOpenAsync runs one short attempt throttled
 * per order; both use TryRefreshOnceAsync. Each attempt reads the order untracked to decide
 * whether to query the gateway, then writes under an order lease in a fresh scope only when a
 * number was resolved.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Data.Auditing;
using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Server.Integration.Fiscal;

public sealed class FiscalDocumentNoRefresher(
    IServiceScopeFactory scopes,
    IFiscalGateway fiscal,
    FiscalJobRunner jobs,
    IHostApplicationLifetime lifetime,
    TimeProvider time,
    ILogger<FiscalDocumentNoRefresher> logger)
{
    private readonly ConcurrentDictionary<Guid, DateTimeOffset> _lastOpenRefreshUtc = new();

    /// <summary>
    /// Each delay comes before its attempt: with the defaults, attempts start about 3 s, 13 s, 43 s
    /// and 163 s after scheduling, plus each attempt's own duration.
    /// </summary>
    public IReadOnlyList<TimeSpan> RetryDelays { get; set; } =
    [
        TimeSpan.FromSeconds(3),
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromMinutes(2)
    ];

    public TimeSpan BackgroundBudget { get; set; } = TimeSpan.FromSeconds(3);

    public TimeSpan OpenBudget { get; set; } = TimeSpan.FromSeconds(1);

    public TimeSpan OpenCooldown { get; set; } = TimeSpan.FromSeconds(30);

    public void Schedule(Order order)
    {
        if (!fiscal.SupportsSaleRegistry || order.FiscalDocumentsAwaitingNumber().Count == 0) return;
        var orderId = order.Id;
        _ = Task.Run(() => RefreshWithRetryAsync(orderId));
    }

    private async Task RefreshWithRetryAsync(Guid orderId)
    {
        try
        {
            foreach (var delay in RetryDelays)
            {
                // Cancelled when the host stops; the exception ends the loop through the catch
                // below.
                await Task.Delay(delay, time, lifetime.ApplicationStopping);
                // Only a Done result stops the loop early; a (false, false) result keeps it going
                // until the delays run out.
                if ((await TryRefreshOnceAsync(orderId, BackgroundBudget)).Done) return;
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            logger.LogDebug(ex, "Reconciliação fiscal em segundo plano falhou para o pedido {OrderId}.", orderId);
        }
    }

    public async Task<bool> RefreshOnOpenAsync(Guid orderId)
    {
        var now = time.GetUtcNow();
        if (_lastOpenRefreshUtc.TryGetValue(orderId, out var last) && now - last < OpenCooldown) return false;
        // The time is recorded before the attempt, so a failed attempt still starts the cooldown:
        // with 30 s, opens at 0 s and 20 s give one attempt, and one at 31 s runs again.
        _lastOpenRefreshUtc[orderId] = now;
        // Pruning happens only once more than 1000 orders are tracked, and removes entries old
        // enough that they no longer block an attempt.
        if (_lastOpenRefreshUtc.Count > 1000)
            foreach (var stale in _lastOpenRefreshUtc.Where(e => now - e.Value >= OpenCooldown).Select(e => e.Key).ToList())
                _lastOpenRefreshUtc.TryRemove(stale, out _);
        try
        {
            return (await TryRefreshOnceAsync(orderId, OpenBudget)).Updated;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            logger.LogDebug(ex, "Reconciliação fiscal ao abrir o pedido {OrderId} falhou.", orderId);
            return false;
        }
    }

    internal async Task<(bool Updated, bool Done)> TryRefreshOnceAsync(Guid orderId, TimeSpan budget)
    {
        IReadOnlyList<string> awaiting;
        using (var probeScope = scopes.CreateScope())
        {
            var probeDb = probeScope.ServiceProvider.GetRequiredService<PosDbContext>();
            var current = await probeDb.Orders.AsNoTracking()
                .Include(o => o.Payments)
                .FirstOrDefaultAsync(o => o.Id == orderId);
            if (current is null) return (false, false);
            awaiting = current.FiscalDocumentsAwaitingNumber().Select(d => d.Key).ToList();
            if (awaiting.Count == 0) return (false, false);
            // A business day row for the order's date ends the attempt before any gateway call.
            var finalizado = await probeDb.BusinessDays.AsNoTracking()
                .AnyAsync(d => d.Date == current.BusinessDate);
            if (finalizado) return (false, false);
        }

        // One budget covers all gateway calls together, not each receipt separately.
        using var budgetScope = new CancellationTokenSource(budget);
        var resolved = new Dictionary<string, string>();
        var done = false;
        foreach (var receipt in awaiting)
        {
            FiscalSaleInfo info;
            try { info = await fiscal.GetSaleAsync(receipt, budgetScope.Token); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { done = true; break; }
            if (info.State == FiscalSaleState.Completed && info.DocumentNo is { Length: > 0 })
                resolved[receipt] = info.DocumentNo;
            else
                done = true;
        }

        if (resolved.Count == 0) return (false, done);

        // Lease acquisition ignores the budget; if no lease is granted, the attempt reports Done
        // and writes nothing.
        await using var lease = await jobs.TryAcquireOrderNowAsync(orderId, CancellationToken.None);
        if (lease is null) return (false, true);

        using var scope = scopes.CreateScope();
        var sp = scope.ServiceProvider;
        var db = sp.GetRequiredService<PosDbContext>();
        var order = await db.Orders.Include(o => o.Payments).FirstOrDefaultAsync(o => o.Id == orderId);
        if (order is null) return (false, false);

        var audit = OpContext.System(time.GetLocalNow());
        // Set on this scope's AuditContext before SaveChangesAsync.
        sp.GetRequiredService<AuditContext>().UserName = audit.UserName;
        sp.GetRequiredService<AuditContext>().Operation = "FiscalNumberRefresh";

        var changed = false;
        foreach (var (receipt, number) in resolved)
            changed |= order.ApplyFiscalDocumentNo(receipt, number);
        if (!changed) return (false, done);
        // A concurrency conflict drops this write and reports Done, which ends the background
        // loop.
        try { await db.SaveChangesAsync(); }
        catch (DbUpdateConcurrencyException) { return (false, true); }

        logger.LogInformation("Pedido {OrderNo}: número do documento fiscal obtido junto ao equipamento ({FiscalNo}).",
            order.OrderNo, order.FiscalReceiptNo);
        return (true, done);
    }
}
