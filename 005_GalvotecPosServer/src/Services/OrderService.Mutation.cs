using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Fiscal;

namespace Galvotec.Pos.Server.Services;

public sealed partial class OrderService
{
    // --- Order mutation ---

    /// <summary>
    /// Applies the mutation on the instant-save path (no bound, no wait). Returns the reloaded
    /// order plus any domain error from the action.
    /// </summary>
    internal async Task<(Order Order, DomainException? Error)> MutateAsync(Order order, OpContext ctx,
        bool closeWhenPaid, CancellationToken ct)
    {
        var (saved, error, _) = await MutateAsync(order, ctx, closeWhenPaid, bounded: false, ct);
        return (saved, error);
    }

    /// <summary>
    /// Saves the changed order and, when it is paid and <paramref name="closeWhenPaid"/> asks for it,
    /// starts its closing fiscal job; a bounded call also waits for that job within the request's
    /// wait. A domain refusal comes back as the error instead of being thrown.
    /// </summary>
    internal async Task<(Order Order, DomainException? Error, FiscalJobDto? Job)> MutateAsync(Order order, OpContext ctx,
        bool closeWhenPaid, bool bounded, CancellationToken ct)
    {
        try
        {
            await db.SaveChangesAsync(ct);
            if (!closeWhenPaid || !order.IsEditable || order.Balance != 0m || order.ActiveLines.Count == 0)
                return (order, null, null);
            order.EnsureCanClose(ctx);
            await using var lease = await jobs.AcquireOrderAsync(order.Id, ct);
            var job = await jobs.StartAsync(new FiscalJobRequest(order.Id, FiscalJobKind.Closure, ctx), order, lease);
            if (bounded)
                await WaitForJobAsync(job);
            return (order, null, job.ToDto(clock.Now));
        }
        catch (DomainException e)
        {
            return (order, e, null);
        }
    }

    /// <summary>
    /// The runner-wait for a job, with its cancellation linked to the client connection and to
    /// graceful shutdown. The timeout is taken from <c>SyncWaitSeconds</c> for the current request,
    /// so "Busy — try again" always comes on time, and a dropped connection or a host stop also
    /// releases the wait.
    /// </summary>
    private async Task<bool> WaitForJobAsync(FiscalJobHandle job)
    {
        var httpContext = http.HttpContext;
        var timeout = RequestWait.Resolve(httpContext, jobs.Options.SyncWaitSeconds);
        // Outside a request there is no HttpContext, so only the timeout and shutdown can end the
        // wait.
        var requestAbort = httpContext?.RequestAborted ?? CancellationToken.None;
        // Either token cancels the wait; disposing the source after the wait unlinks it from both
        // parents.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(requestAbort, jobs.Stopping);
        return await jobs.WaitAsync(job, timeout, cts.Token);
    }

    // --- Deposits ---

    /// <summary>
    /// Runs <paramref name="action"/>. If it is refused because the order holds deposit payments,
    /// the deposits are voided under an elevated context, the action is retried, the deposits are
    /// applied again, and a security event records the amounts.
    /// </summary>
    private async Task<IReadOnlyList<KitchenTicketEvent>> RunReleasingDepositsAsync(
        Func<Order, OpContext, Task<IReadOnlyList<KitchenTicketEvent>>> action,
        Order order, OpContext ctx, CancellationToken ct)
    {
        try
        {
            // Only the deposit error code, and only when the order really holds deposits, is
            // caught; every other failure propagates unchanged.
            return await action(order, ctx);
        }
        catch (DomainException ex) when (ex.Code == "<deposit-error-code>"
            && order.ActivePayments.Any(p => p.IsDeposit))
        {
        }

        // Grants every permission so the user's own rights cannot refuse the deposit void, while
        // the user id, name and device stay the caller's for attribution.
        var elevated = new OpContext(ctx.UserId, ctx.UserName, PermissionNames.All, ctx.Now, ctx.DeviceId,
            null, null, null, 0m);
        // Snapshot the deposits first, because voiding them changes ActivePayments while this loop
        // runs.
        var deposits = order.ActivePayments.Where(p => p.IsDeposit).ToList();
        foreach (var deposit in deposits)
        {
            order.VoidPayment(deposit.Id, "<deposit-void-reason>", elevated, false);
            await ReverseDepositApplicationAsync(order, deposit, ctx, ct);
        }

        // The retry runs outside the catch, so a second refusal or any other error propagates and
        // the deposits stay voided.
        var events = await action(order, ctx);
        var reapplied = await ApplyReservationDepositsAsync(order, ctx, ct);
        // Records the total voided next to the amount reapplied, so any gap between them is
        // visible.
        db.AddSecurityEvent("<deposit-event-type>", "<deposit-event-source>", order.Id.ToString(),
            new { VoidedDeposits = deposits.Sum(p => p.Amount), reapplied.AppliedNow });
        return events;
    }
}
