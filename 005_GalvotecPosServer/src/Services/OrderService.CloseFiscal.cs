/*
 * Adds order-closing paths to OrderService that involve fiscal receipts. Closing first attaches to
 * any fiscal job already running for the order. Otherwise it loads the order and settles
 * cancelled, fully voided or zero-total orders locally without a job, and starts a closure job
 * only for a positive total. The caller then waits on the job and gets either the reloaded order
 * or an Accepted result with the job state. A separate check builds a return preview, and a helper
 * cancels table orders whose lines are all voided.
 */
using Microsoft.EntityFrameworkCore;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Printing;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Fiscal;
using Galvotec.Pos.Server.Integration.Printing;

namespace Galvotec.Pos.Server.Services;

public sealed partial class OrderService
{
    /// <summary>
    /// Cancels only when nothing fiscal or monetary has touched the order: no receipt number, sale
    /// key, device binding, pending recovery, payment, or reservation pre-order transferred into
    /// it.
    /// </summary>
    public async Task CancelIfFullyVoidedAsync(Order order, OpContext ctx, CancellationToken ct)
    {
        if (order.IsEditable && order.TableId.HasValue && order.IsFullyVoided
            && order.FiscalReceiptNo is null && order.FiscalSaleKey is null && !order.IsBoundToFiscalDevice
            && !order.FiscalRecoveryRequired && order.Payments.Count == 0
            && !await db.ReservationPreOrders.AnyAsync(r => r.TransferredOrderId == order.Id, ct))
        {
            // The cancel runs under the caller's identity but with every permission, so it is not
            // blocked by the caller's own permission set.
            var systemCtx = new OpContext(ctx.UserId, ctx.UserName, PermissionNames.All, ctx.Now, ctx.DeviceId, ctx.Approver, null, null, 0m);
            order.Cancel(CancelReasons.FullyVoided, systemCtx);
            contexts.SetOperation(OperationName.OrderCancel);
            // Records OrderCanceled as this request's change kind in place of the default.
            _changeKindOverride = "OrderCanceled";
        }
    }

    public async Task<FiscalReturnCheckDto> CheckFiscalReturnAsync(Guid id, CancellationToken ct)
    {
        (await contexts.CreateAsync(OperationName.FiscalReversal, false, ct)).Require(Permission.RefundPayment);
        Order order = await LoadOrderAsync(id, ct, false);
        var (returnable, error) = await GetReturnPreviewAsync(order, ct);
        // The check succeeds exactly when the preview yields no error; with no preview, lines are
        // empty and every remaining and previously returned amount is zero.
        return new FiscalReturnCheckDto(order.Id, error is null, error?.Code, error?.Message,
            returnable?.Lines ?? System.Array.Empty<ReturnableLineDto>(), returnable?.RemainingCash ?? 0m, returnable?.RemainingCard ?? 0m, returnable?.RemainingMealCard ?? 0m,
            returnable is null ? 0m : returnable.Previous.Sum(r => r.Amount));
    }

    /// <summary>Zatvaranje porudžbine uz fiskalizaciju — pokreće fiskalni posao i vraća rezultat čim se
    /// završi, a ako posao još traje vraća Accepted sa stanjem posla.</summary>
    public async Task<FiscalCallResult<object>> CloseFiscalAsync(Guid id, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(OperationName.FiscalReversal, false, ct);
        // Returns a lease plus any job already running for this order; the lease is disposed on
        // every return or throw from the block below.
        var (lease, attached) = await jobs.AcquireOrAttachAsync(id, ct);
        await using (lease)
        {
            FiscalJobHandle? job = attached;
            // A null attached job means no job is running, so this request decides how the order
            // closes.
            if (job is null)
            {
                var order = await LoadOrderAsync(id, ct, true);
                if (order.Status == OrderStatus.Cancelled)
                    return FiscalCallResult.Ok<object>(id, Mapping.ToDto(order));
                if (order.Status == OrderStatus.Cancelled && order.CancelReason == CancelReasons.FullyVoided)
                    return FiscalCallResult.Ok<object>(id, Mapping.ToDto(order));
                if (order.IsFullyVoided)
                {
                    contexts.SetOperation(OperationName.FiscalReversal);
                    // A fully voided order closes without a receipt; its table is released if
                    // finished, and the change is saved and published before returning.
                    order.CloseFullyVoided(ctx);
                    Galvotec.Pos.Core.Floor.Table? table;
                    if (order.TableId is { } tableId)
                        table = await db.Tables.FirstOrDefaultAsync(t => t.Id == tableId, ct);
                    else
                        table = null;
                    Galvotec.Pos.Core.Orders.TableOperations.ReleaseIfFinished(order, table);
                    await db.SaveChangesAsync(ct);
                    // CancellationToken.None lets the notification go out even if the request is
                    // aborted after the save.
                    await PublishOrderChangedAsync(order, "OrderCanceled", ctx, table, null, System.Threading.CancellationToken.None);
                    return FiscalCallResult.Ok<object>(id, Mapping.ToDto(order));
                }

                order.EnsureCanClose(ctx);
                // A zero or negative total needs no receipt, so the order closes and frees its
                // table directly.
                if (order.TotalAmount <= 0m)
                {
                    Galvotec.Pos.Core.Floor.Table? table = await CloseAndReleaseTableAsync(order, ctx, ct);
                    await PublishOrderChangedAsync(order, "OrderCanceled", ctx, table, null, System.Threading.CancellationToken.None);
                    return FiscalCallResult.Ok<object>(id, Mapping.ToDto(order));
                }

                await EnsurePreviousDayClosedAsync(order, ctx, ct);
                job = await jobs.StartAsync(new FiscalJobRequest(id, FiscalJobKind.Closure, ctx), order, lease);
                // Stores the new job's id and state through the idempotency filter for the current
                // HTTP request.
                await Galvotec.Pos.Server.Infrastructure.IdempotencyFilter.MarkFiscalPendingAsync(http.HttpContext!, job.Id, job.ToDto(clock.Now));
            }

            // If the wait ends before the job completes, the caller gets Accepted with the job's
            // current state.
            if (!await WaitForJobAsync(job))
                return FiscalCallResult.Accepted<object>(id, job.ToDto(clock.Now));

            DomainException? error = job.Completion.Result!.Error;
            if (error is not null)
                throw new DomainException(error.Code, error.Args.ToArray());
            // Clearing the change tracker drops entities loaded before the job ran, so the reload
            // reads the order as it now stands in the database.
            db.ChangeTracker.Clear();
            return FiscalCallResult.Ok<object>(id, Mapping.ToDto(await LoadOrderAsync(id, System.Threading.CancellationToken.None, false)));
        }
    }
}
