/*
 * Read-side helpers. They map job rows to client DTOs and load job rows and orders, with lines,
 * modifiers and payments fetched through split queries. They also estimate a job's worst-case
 * duration, which StartAsync stores on the row and RunAsync uses as the fallback time limit.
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

// İş kaydı ve sipariş sorguları
// (bkz. FiscalJobRunner.cs).
public sealed partial class FiscalJobRunner
{
    /// <summary>İş kaydının istemci görünümü.</summary>
    private FiscalJobDto ToDto(FiscalJob r) => new(
        r.Id, r.OrderId, r.OrderNo, (FiscalJobKind)r.Kind, (FiscalJobStatus)r.Status, r.Phase,
        r.CardPaymentCount, r.ExpectedMaxSeconds,
        (int)Math.Max(0d, ((r.CompletedAt ?? Now) - r.StartedAt).TotalSeconds),
        r.StartedAt, r.CompletedAt, r.ErrorCode, r.ErrorMessage, r.ReceiptNo, r.PaymentId);

    /// <summary>
    /// Untracked read in a short-lived scope; returns null if the row does not exist.
    /// </summary>
    private async Task<FiscalJob?> LoadAsync(Guid jobId, CancellationToken ct)
    {
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
        return await db.FiscalJobs.AsNoTracking().FirstOrDefaultAsync(j => j.Id == jobId, ct);
    }

    /// <summary>Siparişi satırları, satır ekleri ve ödemeleriyle izlemeden oku; yoksa null.</summary>
    private async Task<O?> LoadOrderAsync(Guid orderId)
    {
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
        // This untracked overload returns null for a missing order. FailAsync uses it when there
        // was no part payment to release.
        return await db.Orders.AsNoTracking()
            .Include(o => o.Lines).ThenInclude(l => l.Modifiers)
            .Include(o => o.Payments)
            .AsSplitQuery()
            .FirstOrDefaultAsync(o => o.Id == orderId);
    }

    /// <summary>Siparişi satırları, satır ekleri ve ödemeleriyle oku; yoksa NotFoundException.</summary>
    private static async Task<O> LoadOrderAsync(PosDbContext db, Guid orderId, bool tracking)
    {
        // This overload runs on the caller's context and throws NotFoundException instead of
        // returning null.
        var query = db.Orders
            .Include(o => o.Lines).ThenInclude(l => l.Modifiers)
            .Include(o => o.Payments)
            .AsSplitQuery();
        // Tracking is the default; callers that will save pass true.
        if (!tracking)
            query = query.AsNoTracking();
        return await query.FirstOrDefaultAsync(o => o.Id == orderId)
               ?? throw new NotFoundException("Order", orderId);
    }

    /// <summary>
    /// İşin en kötü durumda süreceği saniye: kilit bekleme + satır/ödeme başına komut süresi
    /// + kart akışı başına azami süre.
    /// </summary>
    private int ExpectedMaxSeconds(int lines, int payments, int cards)
    {
        // Example: LockWaitMs 2000, CommandTimeoutMs 3000, CardFlowMaxMs 60000, 5 lines, 2
        // payments and 1 card give 2000 + 11×3000 + 60000 = 95000 ms, and (95000 + 999) / 1000 =
        // 95 s. Adding 999 rounds partial seconds up, so 95001 ms becomes 96 s. Long arithmetic
        // avoids overflow, and the result is capped at int.MaxValue.
        var t = fiscal.Timeouts;
        var workMs = t.LockWaitMs + (long)(lines + payments + 4) * t.CommandTimeoutMs
                     + (long)cards * t.CardFlowMaxMs;
        return (int)Math.Min(int.MaxValue, (workMs + 999) / 1000);
    }
}
