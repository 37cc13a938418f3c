/*
 * Turns a job's order and error into a FiscalJobResult and publishes job progress. The result
 * holds the status and, for payment-type jobs, the HTTP status code and JSON body stored on the
 * job row. FinishAsync closes the row at the end of a normal run. CompleteOrphanAsync closes a row
 * still marked Running that no live run owns, deciding the outcome from the order's state. Both
 * store ToResult's output through row.Complete and then publish a final progress event.
 */
using System.Text.Json;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Data.Auditing;
using Galvotec.Pos.Data.Fiscal;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using O = Galvotec.Pos.Core.Orders.Order;

namespace Galvotec.Pos.Server.Integration.Fiscal;

// Sonuç kalıbı + ilerleme yayını + iş kapanışı + yetim iş kapatma
// (bkz. FiscalJobRunner.cs).
public sealed partial class FiscalJobRunner
{
    /// <summary>
    /// İşin sonucu: hata koduna göre durum, fiş no ve iş tipine göre HTTP yanıtı.
    /// </summary>
    private FiscalJobResult ToResult(FiscalJobHandle job, O? order, DomainException? error)
    {
        // Codes not listed here, such as FiscalDeviceStumble, fall to Failed; no error means
        // Completed.
        var status = error?.Code switch
        {
            null => FiscalJobStatus.Completed,
            PosErrorCodes.FiscalRejected => FiscalJobStatus.Rejected,
            PosErrorCodes.FiscalUnresolvedPayment => FiscalJobStatus.Unresolved,
            PosErrorCodes.FiscalShuttingDown => FiscalJobStatus.Orphaned,
            PosErrorCodes.FiscalCrashed => FiscalJobStatus.Crashed,
            _ => FiscalJobStatus.Failed,
        };

        // A receipt number is reported only on success. The order's own number is tried first,
        // then that of the job's payment.
        var receipt = error == null
            ? order?.FiscalReceiptNo ?? order?.Payments.FirstOrDefault(p => p.Id == job.PaymentId)?.FiscalReceiptNo
            : null;
        var local = new FiscalJobResult(status, error?.Code, error?.Message, receipt, null, null) { Error = error };
        // Without an order there is no HTTP payload, so HttpStatus and Json stay null.
        if (order == null) return local;

        // The DTO is built from the local result so the response can embed the job's final state.
        var dto = job.ToDto(Now, local);

        switch (job.Kind)
        {
            case FiscalJobKind.Payment:
                var pm = order.Payments.FirstOrDefault(p => p.Id == job.PaymentId);
                // If the job's payment is not on the order, no HTTP payload is stored.
                if (pm == null) return local with { Value = order };
                // The payment response carries any error code and message inside the body, and the
                // HTTP status is 200 even on failure.
                var resp = new PaymentResponse(Mapping.ToDto(order), Mapping.ToDto(pm), error?.Code, error?.Message, dto, 0m, 0m);
                return local with { HttpStatus = 200, Json = JsonSerializer.Serialize(resp, PosJson.Options), Value = resp };

            case FiscalJobKind.PartPayment:
                // A successful part payment returns the order DTO with status 200. A failure is
                // mapped by PosExceptionHandler, whose problem status and body are stored.
                if (error == null)
                {
                    var dtoU = Mapping.ToDto(order);
                    return local with { HttpStatus = 200, Json = JsonSerializer.Serialize(dtoU, PosJson.Options), Value = dtoU };
                }
                var problem = PosExceptionHandler.Map(error, out _);
                return local with { HttpStatus = problem.Status, Json = JsonSerializer.Serialize(problem, PosJson.Options), Value = order };

            default:
                // Other job kinds store no HTTP payload, only the order as Value.
                return local with { Value = order };
        }
    }

    /// <summary>İşin ilerlemesini yayınlar; sonuç verilmişse faz "bitti" olarak gider.</summary>
    private Task PublishProgressAsync(FiscalJobHandle job, FiscalJobResult? result)
    {
        // Elapsed seconds are clamped at 0. Once a result is given, the phase is reported as
        // completed and the status comes from the result.
        return events.FiscalProgress(new FiscalProgressEvent(
            job.Id, job.OrderId, job.OrderNo, job.TableName, job.Kind,
            result?.Status ?? FiscalJobStatus.Running, result == null ? job.Phase : FiscalJob.PhaseCompleted, job.CardPaymentCount,
            (int)Math.Max(0d, (Now - job.StartedAt).TotalSeconds), job.ExpectedMaxSeconds,
            result?.ErrorCode, result?.ErrorMessage, result?.ReceiptNo,
            job.RequestedByDeviceId, Now));
    }

    /// <summary>İş kaydını sonuçla kapatır, sonucu günlüğe yazar ve yayınlar.</summary>
    private async Task FinishAsync(FiscalJobHandle job, FiscalJobResult result)
    {
        job.Phase = FiscalJob.PhaseCompleted;
        try
        {
            using var scope = scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
            // If the row is missing nothing is written. Save errors are only logged, so the final
            // event and RunAsync's cleanup still happen.
            var row = await db.FiscalJobs.FirstOrDefaultAsync(j => j.Id == job.Id);
            if (row != null)
            {
                row.Complete((int)result.Status, result.ErrorCode, result.ErrorMessage,
                    result.ReceiptNo, result.HttpStatus, result.Json, Now);
                await db.SaveChangesAsync(CancellationToken.None);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Slip işi #{JobId} sonucu kaydedilemedi", job.Id);
        }

        // Only Completed logs at Information; every other status logs at Warning.
        var level = result.Status == FiscalJobStatus.Completed ? LogLevel.Information : LogLevel.Warning;
        logger.Log(level, "Slip işi {OrderNo} #{JobId} bitti: {Status} {ErrorCode} {Elapsed:0.#} sn",
            job.OrderNo, job.Id, result.Status, result.ErrorCode, (Now - job.StartedAt).TotalSeconds);

        await PublishProgressAsync(job, result);
    }

    /// <summary>
    /// Sahipsiz kalmış (hâlâ koşuyor görünen) iş kaydını kapatır. Sipariş kapanmış ya da parça
    /// ödemenin fişi kesilmişse iş başarılı sayılır; cihaz hiç başlamadıysa bekleyen parça ödeme
    /// geri alınır; aksi halde sipariş fiş onarımına işaretlenir.
    /// </summary>
    internal async Task CompleteOrphanAsync(Guid jobId, string reason)
    {
        using var scope = scopes.CreateScope();
        var services = scope.ServiceProvider;
        var db = services.GetRequiredService<PosDbContext>();
        var row = await db.FiscalJobs.FirstOrDefaultAsync(j => j.Id == jobId);
        // Only rows still Running are handled, so a second call on an already closed row does
        // nothing.
        if (row == null || !row.IsRunning) return;

        var ctx = OpContext.System(time.GetLocalNow());
        SetAudit(services.GetRequiredService<AuditContext>(), ctx, "FiscalJob.Orphan");
        // A missing order throws NotFoundException, which the callers log.
        var order = await LoadOrderAsync(db, row.OrderId, tracking: true);
        var job = FiscalJobHandle.For(row, order.TableName);
        DomainException? error = null;
        var flagged = false;

        // The job counts as done if the order is closed, or if the job's part payment has its own
        // receipt, is not voided and has a receipt number. Error then stays null and the status is
        // Completed.
        var done = order.Status == OrderStatus.Closed
                   || (row.PaymentId is Guid partId && order.Payments.Any(p =>
                       p.Id == partId && p.OwnReceipt && !p.IsVoided && p.FiscalReceiptNo != null));
        if (!done)
        {
            // A row still in the preparing phase never recorded the printing phase, so it is
            // treated as never having reached the device: the pending part payment is released.
            if (row.Phase == FiscalJob.PhasePreparing)
            {
                error = new DomainException(PosErrorCodes.FiscalDeviceStumble, reason + "; fiş kesilmedi");
                if (order.IsEditable && order.PendingPartPayment != null)
                    await services.GetRequiredService<OrderFiscalizer>()
                        .ReleasePendingPartForRollback(order, "Fiş işi tamamlanamadı: " + reason, ctx);
            }
            else
            {
                var message = reason + "; fiş ve ödeme durumu elle doğrulanmalı";
                // The order is flagged only if editable and not already flagged. The flagged value
                // then decides whether recovery events are sent after the save.
                if (order.IsEditable && !order.FiscalRecoveryRequired)
                {
                    order.MarkFiscalRecoveryRequired(message, null, ctx, null);
                    flagged = true;
                }
                error = new DomainException(PosErrorCodes.FiscalUnresolvedPayment, message);
            }
        }

        var result = ToResult(job, order, error);
        // The order changes and the row completion share one SaveChanges, so they are stored
        // together.
        row.Complete((int)result.Status, result.ErrorCode, result.ErrorMessage,
            result.ReceiptNo, result.HttpStatus, result.Json, Now);
        await db.SaveChangesAsync(CancellationToken.None);
        logger.LogWarning("Yetim slip işi {OrderNo} #{JobId} kapatıldı: {Status}", row.OrderNo, row.Id, result.Status);

        if (flagged)
        {
            await events.FiscalRecoveryRequired(new FiscalRecoveryEvent(
                order.Id, order.OrderNo, order.TableName, error!.Message, null, null, Now));
            await events.OrderChanged(new OrderChangedEvent(
                order.Id, order.OrderNo, order.TableId, order.Type, order.Status, order.TotalAmount,
                order.PaidAmount, "FiscalRecovery", Now, null));
        }

        await PublishProgressAsync(job, result);
    }
}
