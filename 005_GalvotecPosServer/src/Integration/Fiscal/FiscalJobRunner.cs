using System.Collections.Concurrent;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Data.Auditing;
using Galvotec.Pos.Data.Fiscal;
using Galvotec.Pos.Fiscal;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Realtime;
using Galvotec.Pos.Server.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using O = Galvotec.Pos.Core.Orders.Order;

namespace Galvotec.Pos.Server.Integration.Fiscal;

/// <summary>
/// Sipariş başına tek slip işini arka planda koşturan, iş kaydını (FiscalJob) tutan ve koşan
/// işleri bellekte izleyen servis. Sahipsiz kalan (heartbeat'i eskimiş) işleri süpürücü kapatır;
/// uygulama kapanırken koşan işler beklenir, bitmeyenler iptal edilip kapatılır.
/// </summary>
public sealed partial class FiscalJobRunner : IHostedService
{
    private readonly IServiceScopeFactory scopes;
    private readonly PosEventPublisher events;
    private readonly TimeProvider time;
    private readonly IHostApplicationLifetime lifetime;
    private readonly FiscalOptions fiscal;
    private readonly ILogger<FiscalJobRunner> logger;

    // Sipariş başına kilit: bir siparişte aynı anda tek slip işi.
    private readonly OrderLocks<Guid> orders = new();
    // Koşan işler: sipariş kimliğine göre (live) ve iş kimliğine göre (running).
    private readonly ConcurrentDictionary<Guid, FiscalJobHandle> live = new();
    /// <summary>
    /// running is keyed by job id and live by order id. StartAsync adds a job to both maps, and
    /// RunAsync removes it from both when it ends.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, FiscalJobHandle> running = new();
    private readonly CancellationTokenSource shutdown = new();
    /// <summary>
    /// Written to every job row this process starts, as the owning instance.
    /// </summary>
    private readonly Guid instanceId = Guid.NewGuid();
    private Task? sweeper;
    /// <summary>
    /// volatile, so StartAsync on request threads sees the flag that StopAsync sets without taking
    /// a lock.
    /// </summary>
    private volatile bool stopping;

    public FiscalJobRunner(
        IServiceScopeFactory scopes,
        PosEventPublisher events,
        TimeProvider time,
        IHostApplicationLifetime lifetime,
        FiscalOptions fiscal,
        IOptions<FiscalJobOptions> options,
        ILogger<FiscalJobRunner> logger)
    {
        this.scopes = scopes;
        this.events = events;
        this.time = time;
        this.lifetime = lifetime;
        this.fiscal = fiscal;
        Options = options.Value;
        this.logger = logger;
    }

    public FiscalJobOptions Options { get; }

    public Guid InstanceId => instanceId;

    public CancellationToken Stopping => lifetime.ApplicationStopping;

    private DateTimeOffset Now => time.GetUtcNow();

    /// <summary>Siparişte bellekte koşan slip işi; yoksa null.</summary>
    public FiscalJobHandle? Running(Guid orderId)
        => live.GetValueOrDefault(orderId);

    /// <summary>O siparişte koşan bir slip işi var mı?</summary>
    public bool IsRunning(Guid orderId) => live.ContainsKey(orderId);

    /// <summary>
    /// Siparişin kilidini al (gerekirse sınırlı bekle). Süre dolarsa, siparişte koşan iş olup
    /// olmamasına göre meşgul hatası fırlatılır.
    /// </summary>
    public async Task<OrderLease> AcquireOrderAsync(Guid orderId, CancellationToken ct, TimeSpan? wait = null)
    {
        // A negative OrderLockWaitSeconds is clamped to zero, so a bad setting means one immediate
        // try.
        var got = await orders.TryAcquireAsync(orderId,
            wait ?? TimeSpan.FromSeconds(Math.Max(0, Options.OrderLockWaitSeconds)), ct);
        // The error code tells a fiscal job holding the order (FiscalBusy) apart from any other
        // lock holder (FiscalOrderBusy).
        if (got == null) // bekleme sınırı aşıldı
            throw new DomainException(IsRunning(orderId)
                ? PosErrorCodes.FiscalBusy
                : PosErrorCodes.FiscalOrderBusy);
        return new OrderLease(got);
    }

    /// <summary>Sınırsız bekleme yerine hemen almayı dene; alınmazsa null döner.</summary>
    public async Task<OrderLease?> TryAcquireOrderNowAsync(Guid orderId, CancellationToken ct)
    {
        // Zero wait: returns null at once when another holder has the order lock.
        var got = await orders.TryAcquireAsync(orderId, TimeSpan.Zero, ct);
        return got == null ? null : new OrderLease(got);
    }

    /// <summary>
    /// Siparişte koşan iş varsa ona bağlan, yoksa kilidi almayı dene; kilit bekleme süresi
    /// dolarsa meşgul hatası fırlatılır.
    /// </summary>
    public async Task<(OrderLease? lease, FiscalJobHandle? live)> AcquireOrAttachAsync(Guid orderId, CancellationToken ct)
    {
        var until = Now.AddSeconds(Math.Max(0, Options.OrderLockWaitSeconds));
        // The loop body runs at least once, even with a zero wait. Each 200 ms slice re-checks
        // live, so a job that starts meanwhile is attached to instead of waited out.
        do
        {
            var live = Running(orderId);
            if (live != null) return (null, live);
            var got = await orders.TryAcquireAsync(orderId, TimeSpan.FromMilliseconds(200), ct);
            if (got != null) return (new OrderLease(got), null);
        } while (Now < until);
        throw new DomainException(IsRunning(orderId) ? PosErrorCodes.FiscalBusy : PosErrorCodes.FiscalOrderBusy);
    }

    /// <summary>
    /// İşi kaydet (DB) + arka plan faz dizisini başlat. Çağıran, siparişin kilidine sahip olmalı.
    /// Kilidin sorumluluğu runner'a geçer: iş bitince kilit bırakılır.
    /// </summary>
    public async Task<FiscalJobHandle> StartAsync(FiscalJobRequest request, O order, OrderLease lease)
    {
        // The host's ApplicationStopping token fires before StopAsync sets stopping, so both are
        // checked to refuse jobs as early as possible.
        if (stopping || lifetime.ApplicationStopping.IsCancellationRequested)
            throw new DomainException(PosErrorCodes.FiscalShuttingDown);

        // Only card payments not yet authorized count. Each one adds CardFlowMaxMs to the expected
        // duration.
        var cards = order.ActivePayments.Count(p => p.Type == PaymentType.CreditCard && !p.IsCardAuthorized);
        var expected = ExpectedMaxSeconds(order.ActiveLines.Count(), order.ActivePayments.Count(), cards);
        var row = new FiscalJob(
            order.Id, order.OrderNo, (int)request.Kind, request.PaymentId, cards, expected,
            InstanceId, request.Context.UserId, request.Context.DeviceId, Now);

        using (var scope = scopes.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
            db.FiscalJobs.Add(row);
            // The insert is not tied to any caller token, so caller cancellation cannot abort it.
            await db.SaveChangesAsync(CancellationToken.None);
        }

        var job = new FiscalJobHandle(
            row.Id, order.Id, order.OrderNo, order.TableName, request.Kind, request.PaymentId,
            cards, expected, row.StartedAt, request.Context.DeviceId);
        // From here the lease belongs to the background job, and RunAsync disposes the releaser as
        // its last step.
        var releaser = lease.Releaser(); // kilidi artık arka plan işi bırakır

        // The job is registered before the first progress event, so a client reacting to that
        // event already finds it through Running and IsRunning.
        running[job.Id] = job;
        live[job.OrderId] = job;
        logger.LogInformation("Slip işi {OrderNo} #{JobId} tip {Kind}, kart ödemesi {Cards}, beklenen azami {Max} sn",
            job.OrderNo, job.Id, job.Kind, cards, expected);
        await PublishProgressAsync(job, result: null);

        // AsyncLocal akışını kopar: çağıranın bağlamı arka plan işine taşınmasın.
        using (ExecutionContext.SuppressFlow())
        {
            // Not awaited. RunAsync turns execution errors into a result and always completes
            // job.Done.
            _ = Task.Run(() => RunAsync(job, request, releaser));
        }
        return job;
    }

    /// <summary>
    /// İşi en çok <paramref name="wait"/> kadar bekle; süre dolar ya da <paramref name="ct"/>
    /// iptal edilirse false döner.
    /// </summary>
    public async Task<bool> WaitAsync(FiscalJobHandle job, TimeSpan wait, CancellationToken ct)
    {
        // Fast path for a job that has already finished.
        if (job.Completion.IsCompleted) return true;
        // A timeout here only ends this wait. The job itself keeps running.
        try { await job.Completion.WaitAsync(wait, ct); return true; }
        catch (TimeoutException) { return false; }
        catch (OperationCanceledException) { return false; }
    }

    /// <summary>
    /// İşin sonucunu kimlikle al: koşuyorsa bellekten bekle, değilse kayıttan oku. Kayıt hâlâ
    /// koşuyor görünüp heartbeat'i eskimişse iş yetim sayılıp kapatılır.
    /// </summary>
    public async Task<FiscalJobResult?> WaitForResultAsync(Guid jobId, TimeSpan wait, CancellationToken ct)
    {
        // The in-memory handle wins over the row. Null here means the wait ran out, not that the
        // job failed.
        if (running.TryGetValue(jobId, out var live))
            return await WaitAsync(live, wait, ct) ? live.Completion.Result : null;

        var row = await LoadAsync(jobId, ct);
        if (row == null) return null;

        if (row.IsRunning)
        {
            // Kayıt var ama bellekte yok: heartbeat eskimişse iş hemen kapatılır.
            if (row.HeartbeatAt >= Now.AddSeconds(-Options.OrphanAfterSeconds)) return null;
            await CompleteOrphanAsync(jobId, "Süreç yanıt vermedi; iş kaydı sahipsiz kaldı (yetim onarımı)");
            // CompleteOrphanAsync wrote through its own context, so the row is read again. If it
            // is still running, no result is returned.
            row = await LoadAsync(jobId, ct);
            if (row == null || row.IsRunning) return null;
        }
        return new FiscalJobResult(
            (FiscalJobStatus)row.Status, row.ErrorCode, row.ErrorMessage,
            row.ReceiptNo, row.ResultStatusCode, row.ResultJson);
    }

    /// <summary>
    /// Siparişin son fiş işi: bellekte koşan önce, yoksa DB'deki en son başlamış kayıt.
    /// </summary>
    public async Task<FiscalJobDto?> GetLatestAsync(Guid orderId, CancellationToken ct)
    {
        var live = Running(orderId);
        // A live job has no result yet, so the DTO is built without one.
        if (live != null) return live.ToDto(Now, null);

        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
        // The latest job is the one with the newest StartedAt, whatever its status.
        var row = await db.FiscalJobs.AsNoTracking()
            .Where(j => j.OrderId == orderId)
            .OrderByDescending(j => j.StartedAt)
            .FirstOrDefaultAsync(ct);
        return row == null ? null : ToDto(row);
    }
}
