/*
 * Runs one fiscal job in the background and repairs the order when the run fails. RunAsync arms a
 * time limit linked to the job's cancel token and starts a heartbeat loop. It then calls
 * ExecuteAsync, which closes the order in its own scope while hooks on the fiscalizer write the
 * device start and outcome onto the shared job handle. If that throws, FailAsync uses
 * job.DeviceStarted to choose between rolling back the pending part payment and flagging the order
 * for manual fiscal recovery. In both cases the heartbeat stops, the result is saved and
 * published, waiters are released, the in-memory maps are cleared and the order lock is freed, in
 * that order.
 */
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
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using O = Galvotec.Pos.Core.Orders.Order;

namespace Galvotec.Pos.Server.Integration.Fiscal;

// İş koşturma + hata sonrası sipariş onarımı
// (bkz. FiscalJobRunner.cs).
public sealed partial class FiscalJobRunner
{
    private async Task RunAsync(FiscalJobHandle job, FiscalJobRequest request, IDisposable releaser)
    {
        // A positive Options.JobTimeoutSeconds wins; otherwise the limit is the job's estimate
        // plus 30 s, so ExpectedMaxSeconds 45 gives 75 s.
        var timeoutSeconds = Options.JobTimeoutSeconds > 0 ? Options.JobTimeoutSeconds : job.ExpectedMaxSeconds + 30;
        // Because the source is linked, both a shutdown cancel on job.Cancel and the time limit
        // cancel the token given to ExecuteAsync. The catch below tells them apart by checking
        // job.Cancel first.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(job.Cancel.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
        // The heartbeat has its own source so the finally block can stop it whatever happened to
        // the job token. It starts before execution so that long device waits still refresh
        // HeartbeatAt.
        using var heartbeat = new CancellationTokenSource();
        var beat = HeartbeatAsync(job, heartbeat.Token);

        FiscalJobResult result;
        try
        {
            try
            {
                // Any exception that ExecuteAsync does not turn into an error result, including
                // cancellations, falls into the catch below.
                result = await ExecuteAsync(job, request, timeout.Token);
            }
            catch (Exception ex)
            {
                // İptal kapanıştan, süre aşımı iş sınırından gelir; ikisi de değilse neden yok.
                var reason = job.Cancel.IsCancellationRequested ? "Uygulama kapanıyor"
                           : timeout.IsCancellationRequested ? $"İş süre sınırı aşıldı ({timeoutSeconds} sn)"
                           : null;
                result = await FailAsync(job, request, ex, reason);
            }
        }
        finally
        {
            // The heartbeat is cancelled before it is awaited. Its Task.Delay then ends with
            // OperationCanceledException, which is swallowed here; write errors are already
            // handled inside the loop.
            heartbeat.Cancel();
            try { await beat; }
            catch (OperationCanceledException) { }
        }

        // FinishAsync saves and publishes the result before job.Done is completed, so anyone
        // released by Done finds the row already closed.
        await FinishAsync(job, result);
        job.Done.TrySetResult(result);
        // The key/value overload removes the entry only while it still points to this handle.
        live.TryRemove(new KeyValuePair<Guid, FiscalJobHandle>(job.OrderId, job));
        running.TryRemove(job.Id, out _);
        // The lease handed over in StartAsync is released last. Another job for this order can
        // only take the lock after neither map lists this job any more.
        releaser.Dispose();
    }

    private async Task<FiscalJobResult> FailAsync(FiscalJobHandle job, FiscalJobRequest request, Exception ex, string? reason)
    {
        // Any failure during repair is caught below, so RunAsync always receives a result to
        // record.
        try
        {
            // Cihaz hiç başlamadıysa ödeme yapılmamıştır: bekleyen parça ödeme geri alınır.
            if (!job.DeviceStarted)
            {
                // If the device never started, no receipt or card charge can exist, so the only
                // undo needed is releasing the pending part payment.
                logger.LogWarning(ex, "Slip işi {OrderNo} #{JobId} erime: ödeme yapılmadan son buldu", job.OrderNo, job.Id);
                var stumble = new DomainException(PosErrorCodes.FiscalDeviceStumble,
                    (reason ?? "Cihaz iletişimi kesildi") + "; ödeme yapılmadı, tahsilat alınmadı");
                // ReleasePartPaymentAsync returns null when there was nothing to release. A fresh
                // untracked read then supplies the order, and ToResult also copes with null if the
                // order is gone.
                var released = await ReleasePartPaymentAsync(job.OrderId, stumble.Message, Refresh(request.Context))
                               ?? await LoadOrderAsync(job.OrderId);
                // ToResult has no arm for FiscalDeviceStumble, so this result gets Failed status.
                return ToResult(job, released, stumble);
            }

            // Cihaz başladıktan sonra kesildi: sonuç belirsiz, sipariş elle onarıma işaretlenir.
            string message;
            // Success with a stamp means the device printed the receipt and only the order save
            // failed, so the message quotes the receipt number for manual checking.
            if (job.DeviceOutcome is { Success: true, Stamp: { } stamp })
                message = "Fiş kesildi (No: " + stamp.ReceiptNo + "), ancak sipariş kaydı tamamlanamadı; elle kontrol edilmeli";
            else
                message = (reason ?? "Cihaz işlemi yarıda kaldı") + "; fiş ve ödeme durumu elle doğrulanmalı";

            logger.LogError(ex, "Slip işi {OrderNo} #{JobId} cihaz başladıktan sonra kesildi: {Message}",
                job.OrderNo, job.Id, message);
            // Card details from the device outcome are passed on so the recovery record can carry
            // the auth code and masked PAN.
            var order = await MarkRecoveryRequiredAsync(job.OrderId, message,
                job.DeviceOutcome?.Card, Refresh(request.Context), job.DeviceOutcome?.Cards);
            // FiscalUnresolvedPayment maps to Unresolved status in ToResult.
            return ToResult(job, order, new DomainException(PosErrorCodes.FiscalUnresolvedPayment, message));
        }
        catch (Exception rescue)
        {
            // Onarım da başarısız: iş kaydı bu sonuçla kapanır.
            logger.LogCritical(rescue, "Slip işi {OrderNo} #{JobId} terk edildi: Yetim", job.OrderNo, job.Id);
            // No order is available on this path, so the result has no receipt, HTTP status or
            // JSON. Its status is Unresolved if the device had started and Failed otherwise.
            var item = new DomainException(job.DeviceStarted ? PosErrorCodes.FiscalUnresolvedPayment : PosErrorCodes.FiscalDeviceStumble,
                "Slip işi DB denemeleri vb.am bitti; işi uygular kapanışta");
            return new FiscalJobResult(
                job.DeviceStarted ? FiscalJobStatus.Unresolved : FiscalJobStatus.Failed,
                item.Code, item.Message, null, null, null) { Error = item };
        }
    }

    /// <summary>
    /// Sipariş düzenlenebilir ve bekleyen parça ödemesi varsa onu geri alır; aksi halde null.
    /// </summary>
    private async Task<O?> ReleasePartPaymentAsync(Guid orderId, string reason, OpContext ctx)
    {
        // A new scope means the change tracker from the failed ExecuteAsync is not reused.
        using var scope = scopes.CreateScope();
        var services = scope.ServiceProvider;
        // The audit context is filled before any save, so audit records carry this operation name.
        SetAudit(services.GetRequiredService<AuditContext>(), ctx, "FiscalJob.ReleasePartPayment");
        var db = services.GetRequiredService<PosDbContext>();
        // A missing order throws NotFoundException, which ends up in FailAsync's rescue catch.
        var order = await LoadOrderAsync(db, orderId, tracking: true);
        if (!order.IsEditable || order.PendingPartPayment == null) return null;

        await services.GetRequiredService<OrderFiscalizer>()
            .ReleasePendingPartForRollback(order, "Fiş işi tamamlanamadı: " + reason, ctx);
        // CancellationToken.None keeps a shutdown from aborting the rollback save.
        await db.SaveChangesAsync(CancellationToken.None);
        return order;
    }

    /// <summary>
    /// Siparişi fiş onarımı gerekli olarak işaretler ve yayınlar. Eşzamanlılık çakışmasında
    /// en çok üç kez dener.
    /// </summary>
    private async Task<O> MarkRecoveryRequiredAsync(Guid orderId, string message, CardStamp? card, OpContext ctx,
        IReadOnlyList<CardStamp>? cards = null)
    {
        using var scope = scopes.CreateScope();
        var services = scope.ServiceProvider;
        SetAudit(services.GetRequiredService<AuditContext>(), ctx, "FiscalJob.RecoveryRequired");
        var db = services.GetRequiredService<PosDbContext>();

        // Attempts run 1, 2, 3. Concurrency conflicts on the first two attempts reload and retry;
        // a conflict on the third propagates out.
        for (var attempt = 1; ; attempt++)
        {
            var order = await LoadOrderAsync(db, orderId, tracking: true);
            // An order that is not editable or is already flagged returns unchanged, with no
            // events. This makes repeated calls harmless.
            if (!order.IsEditable || order.FiscalRecoveryRequired) return order;

            order.MarkFiscalRecoveryRequired(message, card, ctx, cards);
            try
            {
                await db.SaveChangesAsync(CancellationToken.None);
            }
            catch (DbUpdateConcurrencyException) when (attempt < 3)
            {
                // Clearing the tracker drops the stale order so the next read sees the current row
                // values.
                db.ChangeTracker.Clear();
                continue;
            }

            // Events are published only after the flag has been saved.
            await events.FiscalRecoveryRequired(new FiscalRecoveryEvent(
                order.Id, order.OrderNo, order.TableName, message, card?.AuthCode, card?.MaskedPan, Now));
            await events.OrderChanged(new OrderChangedEvent(
                order.Id, order.OrderNo, order.TableId, order.Type, order.Status, order.TotalAmount,
                order.PaidAmount, "FiscalRecovery", Now, ctx.DeviceId));
            return order;
        }
    }

    /// <summary>Bağlamın saatini şimdiki yerel zamana çeker.</summary>
    private OpContext Refresh(OpContext ctx) => new(
        ctx.UserId, ctx.UserName, ctx.Permissions, time.GetLocalNow(), ctx.DeviceId,
        ctx.Approver, ctx.ApprovalRequiredFor, ctx.Limits, ctx.CompUsedToday);

    private static void SetAudit(AuditContext audit, OpContext ctx, string operation)
    {
        // Guid.Empty is stored as a null user id rather than as a user.
        audit.UserId = ctx.UserId == Guid.Empty ? (Guid?)null : ctx.UserId;
        audit.UserName = ctx.UserName;
        audit.DeviceId = ctx.DeviceId;
        audit.ApprovedByUserId = ctx.Approver?.UserId;
        audit.Operation = operation;
    }
}

// Slip işinin kendisi + heartbeat (bkz. FiscalJobRunner.cs).
public sealed partial class FiscalJobRunner
{
    /// <summary>
    /// Siparişi kendi kapsamında yükler ve sipariş kapanışını (fiş dahil) koşturur. Cihaza
    /// gitmeden hemen önce faz "printing" olarak kaydedilir; cihaz sonucu işe yazılır.
    /// </summary>
    private async Task<FiscalJobResult> ExecuteAsync(FiscalJobHandle job, FiscalJobRequest request, CancellationToken ct)
    {
        using var scope = scopes.CreateScope();
        var services = scope.ServiceProvider;
        var ctx = Refresh(request.Context);
        SetAudit(services.GetRequiredService<AuditContext>(), ctx, "FiscalJob." + job.Kind);
        var db = services.GetRequiredService<PosDbContext>();
        // The order is tracked so that CloseAsync's changes and the table release are saved
        // together below.
        var order = await LoadOrderAsync(db, job.OrderId, tracking: true);

        // The fiscalizer is scoped, so the order service below closes through this same instance.
        var fiscalizer = services.GetRequiredService<OrderFiscalizer>();
        // This hook runs just before the device call. Its immediate BeatAsync writes the printing
        // phase to the row. CompleteOrphanAsync reads that phase to choose rollback (still
        // preparing) or recovery (anything later), and FailAsync reads DeviceStarted the same way.
        fiscalizer.BeforeDevice = async () =>
        {
            job.Phase = FiscalJob.PhasePrinting;
            job.DeviceStarted = true;
            await BeatAsync(job);
            await PublishProgressAsync(job, result: null);
        };
        // The device outcome is kept on the handle so FailAsync can tell a printed receipt from an
        // interrupted one.
        fiscalizer.AfterDevice = outcome => job.DeviceOutcome = outcome;

        DomainException? error = null;
        try
        {
            // Only CloseAsync receives the job token. The table lookup and the save use None, so
            // once the close has finished its persistence is not cancelled.
            await services.GetRequiredService<Galvotec.Pos.Server.Services.OrderService>().CloseAsync(order, ctx, ct);
            // A closed order frees its table; the close and the table are saved together.
            var table = order.TableId is Guid tableId
                ? await db.Tables.FirstOrDefaultAsync(t => t.Id == tableId, CancellationToken.None)
                : null;
            TableOperations.ReleaseIfFinished(order, table);
            await db.SaveChangesAsync(CancellationToken.None);
        }
        catch (DomainException ex)
        {
            // A domain failure becomes an error result here. The OrderChanged event below still
            // goes out, with the FiscalJobFailed reason; other exception types escape to RunAsync.
            error = ex;
        }

        await events.OrderChanged(new OrderChangedEvent(
            order.Id, order.OrderNo, order.TableId, order.Type, order.Status, order.TotalAmount,
            order.PaidAmount, error is null ? "FiscalJob" : "FiscalJobFailed", Now, ctx.DeviceId));
        // The tracked order is passed on, so the result reflects in-memory state even when the
        // close failed.
        return ToResult(job, order, error);
    }

    /// <summary>İş koşarken kaydın heartbeat'ini (ve fazını) belli aralıklarla yeniler.</summary>
    private async Task HeartbeatAsync(FiscalJobHandle job, CancellationToken ct)
    {
        // The interval is never below 1 s, so a HeartbeatSeconds of 0 or less still beats once a
        // second.
        var interval = TimeSpan.FromSeconds(Math.Max(1, Options.HeartbeatSeconds));
        while (true)
        {
            // Cancellation makes this Delay throw, and that is the loop's only exit.
            await Task.Delay(interval, time, ct);
            // A failed write is only logged; the next tick tries again.
            try { await BeatAsync(job); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogWarning(ex, "Slip işi #{JobId} heartbeat yazılamadı", job.Id);
            }
        }
    }

    /// <summary>Koşan kaydın heartbeat zamanını ve fazını yazar.</summary>
    private async Task BeatAsync(FiscalJobHandle job)
    {
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
        var now = Now;
        var phase = job.Phase;
        // The update touches only rows still Running, so it never overwrites a row that
        // FinishAsync or the orphan path has already closed. The phase is read into a local before
        // the query is built.
        await db.FiscalJobs
            .Where(j => j.Id == job.Id && j.Status == (int)FiscalJobStatus.Running)
            .ExecuteUpdateAsync(s => s.SetProperty(j => j.HeartbeatAt, now).SetProperty(j => j.Phase, phase),
                CancellationToken.None);
    }
}
