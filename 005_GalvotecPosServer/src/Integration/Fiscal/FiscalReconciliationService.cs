using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;
using FiscalReconciliationTrigger = Galvotec.Pos.Contracts.Fiscal.FiscalReconciliationTrigger;
using FiscalReconciliationClass = Galvotec.Pos.Contracts.Fiscal.FiscalReconciliationClass;
using Galvotec.Pos.Data;
using Galvotec.Pos.Fiscal.Models;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;
using Microsoft.EntityFrameworkCore;
using CoreClass = Galvotec.Pos.Core.Orders.FiscalReconciliationClass;
using CoreTrigger = Galvotec.Pos.Core.Orders.FiscalReconciliationTrigger;

namespace Galvotec.Pos.Server.Integration.Fiscal;

/// <summary>
/// Compares the business day's fiscal sales since the last Z report with the device's own record
/// of each sale (by sale key) and files a run; only the mismatches are stored, as items an
/// operator resolves later. Needs a device that keeps a sale registry.
/// </summary>
public sealed class FiscalReconciliationService(
    PosDbContext db, IFiscalGateway fiscal, OpContextFactory contexts, BusinessClock clock,
    OrderService orders, TimeProvider time, ILogger<FiscalReconciliationService> logger)
{
    private const string NotSupported = "Yazarkasa satış kaydı tutmuyor; karşılaştırma yapılamaz.";

    /// <summary>A run started by an operator for the current business day.</summary>
    public async Task<FiscalReconciliationRunDto> RunManualAsync(CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync("fiscal.reconcile", false, ct);
        ctx.Require(Permission.TakePayment);
        var day = await clock.GetBusinessDateAsync(db, ct);
        return await RunAsync(FiscalReconciliationTrigger.Manual, ctx.UserId, ctx.UserName, ct, day);
    }

    public async Task<FiscalReconciliationRunDto> RunAsync(FiscalReconciliationTrigger trigger, Guid userId,
        string userName, CancellationToken ct, DateOnly businessDate)
    {
        var since = await db.FiscalReports.AsNoTracking()
            .Where(r => r.IsZReport)
            .MaxAsync(r => (DateTimeOffset?)r.TakenAt, ct);
        var run = new FiscalReconciliationRun((CoreTrigger)trigger, businessDate, since, userId, userName, time.GetUtcNow());
        if (!fiscal.SupportsSaleRegistry)
        {
            run.Complete(0, 0, NotSupported, time.GetUtcNow());
            return ToDto(run, supported: false);
        }

        var sales = await db.Orders
            .Where(o => o.BusinessDate == businessDate && o.FiscalSaleKey != null && o.FiscalReceiptNo != null
                        && (since == null || o.ClosedAt > since))
            .OrderBy(o => o.OrderNo)
            .ToListAsync(ct);
        var ok = 0;
        foreach (var order in sales)
        {
            FiscalSaleInfo sale;
            try { sale = await fiscal.GetSaleAsync(order.FiscalSaleKey!, ct); }
            catch (NotSupportedException ex)
            {
                run.Complete(ok, ok, ex.Message, time.GetUtcNow());
                return ToDto(run, supported: false);
            }
            var issue = Classify(order, sale);
            if (issue is null) { ok++; continue; }
            run.AddIssue(order, issue.Value.Class, sale.Total, sale.State.ToString(), issue.Value.Message);
        }
        run.Complete(sales.Count, ok, run.Items.Count == 0 ? "Yazarkasa kayıtlarıyla uyumlu." : $"{run.Items.Count} uyumsuzluk bulundu.",
            time.GetUtcNow());
        db.FiscalReconciliationRuns.Add(run);
        await db.SaveChangesAsync(ct);
        logger.LogInformation("Fiscal reconciliation {Trigger} for {Day}: {Checked} checked, {Issues} issues",
            trigger, businessDate, sales.Count, run.Items.Count);
        return ToDto(run, supported: true);
    }

    /// <summary>The device's record against the order: null when they agree.</summary>
    private static (CoreClass Class, string Message)? Classify(Order order, FiscalSaleInfo sale) => sale.State switch
    {
        FiscalSaleState.NotFound => (CoreClass.MissingOnDevice, "Satış yazarkasada bulunamadı."),
        FiscalSaleState.Cancelled => (CoreClass.CancelledOnDevice, "Satış yazarkasada iptal edilmiş."),
        FiscalSaleState.Completed when sale.Total is { } total && total != order.TotalAmount
            => (CoreClass.AmountMismatch, $"Tutar farklı: sipariş {order.TotalAmount:0.00}, yazarkasa {total:0.00}."),
        FiscalSaleState.Completed => null,
        _ => (CoreClass.StateMismatch, $"Yazarkasadaki durum: {sale.State}."),
    };

    /// <summary>The latest run of <paramref name="businessDate"/> (or of any day); null before the first run.</summary>
    public async Task<FiscalReconciliationRunDto?> LatestAsync(DateOnly? businessDate, CancellationToken ct)
    {
        var run = await db.FiscalReconciliationRuns.AsNoTracking()
            .Where(r => businessDate == null || r.BusinessDate == businessDate)
            .OrderByDescending(r => r.StartedAt)
            .FirstOrDefaultAsync(ct);
        if (run is null) return null;
        var items = await db.FiscalReconciliationItems.AsNoTracking().Where(i => i.RunId == run.Id).ToListAsync(ct);
        return ToDto(run, supported: true, items);
    }

    /// <summary>
    /// Resolves an item with a note under the refund permission (approval PIN). A sale cancelled on
    /// the device can be cancelled in the POS as well, through the order's fiscal cancel.
    /// </summary>
    public async Task<FiscalReconciliationResolveResultDto> ResolveAsync(Guid id, ResolveFiscalReconciliationItemRequest r,
        CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync("fiscal.reconcile.resolve", false, ct);
        ctx.Require(Permission.RefundPayment);
        var item = await db.FiscalReconciliationItems.FirstOrDefaultAsync(i => i.Id == id, ct)
                   ?? throw new NotFoundException("FiscalReconciliationItem", id);
        Order? order = null;
        FiscalCancellation? cancellation = null;
        if (r.CancelInLokmo)
        {
            if (item.Class != CoreClass.CancelledOnDevice)
                throw new DomainException(ErrorCodes.ValidationFailed, "Yalnız yazarkasada iptal edilmiş satış POS'ta iptal edilebilir.");
            order = await db.Orders.Include(o => o.Lines).Include(o => o.Payments)
                        .FirstOrDefaultAsync(o => o.Id == item.OrderId, ct)
                    ?? throw new NotFoundException("Order", item.OrderId);
            var verified = await fiscal.GetSaleAsync(item.SaleKey, ct);
            await orders.CancelFiscalSaleAsync(order, Galvotec.Pos.Core.Orders.FiscalCancelSource.Reconciliation,
                item.SaleKey, false, false, r.Note, verified.Payments, verified, ctx, null, ct);
            cancellation = await db.FiscalCancellations
                .Where(c => c.OrderId == order.Id)
                .OrderByDescending(c => c.At)
                .FirstOrDefaultAsync(ct);
        }
        item.Resolve(r.Note, cancellation?.Id, ctx.UserId, ctx.UserName, time.GetUtcNow());
        await db.SaveChangesAsync(ct);
        return new FiscalReconciliationResolveResultDto(
            ToDto(item), order is null ? null : Mapping.ToDto(order),
            cancellation is null ? null : OrderService.ToCancellationDto(cancellation),
            cancellation is null ? "Not kaydedildi." : "Satış POS'ta da iptal edildi.");
    }

    private static FiscalReconciliationRunDto ToDto(FiscalReconciliationRun run, bool supported,
        IReadOnlyList<FiscalReconciliationItem>? items = null)
    {
        var list = (items ?? run.Items).Select(ToDto).ToList();
        return new FiscalReconciliationRunDto(run.Id, (FiscalReconciliationTrigger)run.Trigger, run.BusinessDate, run.Since,
            run.StartedAt, run.CompletedAt, run.CheckedCount, run.OkCount, run.IssueCount,
            list.Count(i => !i.Resolved), run.RunByName, supported, run.Message ?? string.Empty, list);
    }

    private static FiscalReconciliationItemDto ToDto(FiscalReconciliationItem i) => new(
        i.Id, i.OrderId, i.OrderNo, i.TableName, i.SaleKey, i.DocumentNo, (FiscalReconciliationClass)i.Class,
        i.OrderTotal, i.DeviceTotal, i.DeviceState, i.Message ?? string.Empty, i.IsResolved, i.ResolvedByName,
        i.ResolvedAt, i.ResolutionNote, i.CancellationId);
}
