using System.Linq.Expressions;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Realtime;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.Reservations;

/// <summary>
/// Rezervasyon zaman monitörü: yirmi sn'de bir
/// (1) kilit bildirimi vakti gelen rezervasyonlar için bildirim (`LockNotifiedAt`),
/// (2) kaçırma politikası — gelmeyen misafir bildirimi,
/// (3) vadesi gelen rezervasyon ön-siparişlerini tamamlama.
/// </summary>
public sealed partial class ReservationMonitor : BackgroundService
{
    /// <summary>
    /// This is settable internally so the tick length can be changed. It is read only once, when
    /// the timer is created.
    /// </summary>
    internal static TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(20);

    private readonly IServiceScopeFactory _scopes;
    private readonly PosEventPublisher _events;
    private readonly TimeProvider _time;
    private readonly ILogger<ReservationMonitor> _logger;

    public ReservationMonitor(IServiceScopeFactory scopes, PosEventPublisher events, TimeProvider time, ILogger<ReservationMonitor> logger)
    {
        _scopes = scopes;
        _events = events;
        _time = time;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Sunucu açılırken DB hazır olmayabilir (migrate/acknowledge) — 5 sn'lik tampon.
        try { await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken); }
        catch (OperationCanceledException) { return; }

        using var timer = new PeriodicTimer(Interval);
        try
        {
            do
            {
                // The current local time is read once per tick and passed down, so every rule in
                // the tick uses the same moment.
                try { await RunOnceAsync(_time.GetLocalNow(), stoppingToken); }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { _logger.LogWarning(ex, "Rezervasyon monitör turu istisna — sonraki turda yeniden denenecek."); }
            }
            while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException) { /* uygulama kapanıyor */ }
    }

    /// <summary>Tek tur çalıştırır; ardından vadesi gelen ön-siparişleri de tamamlar.</summary>
    public async Task<int> RunOnceAsync(DateTimeOffset now, CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
        var settings = await db.ReservationSettings.AsNoTracking().FirstOrDefaultAsync(ct)
                    ?? ReservationSettings.Defaults();
        // 12 saatlik pencere dışındaki rezervasyonlara hiçbir bildirim gönderilmez.
        var horizon = now.AddMinutes(720);
        // Only booked reservations with a table are loaded, from 12 hours back to 12 hours
        // ahead. Example: at 14:00 this covers times after 02:00 and up to 02:00 the next day.
        var reservations = await db.Reservations
            .Where(r => r.Status == ReservationStatus.Booked && r.TableId != null && r.ReservedFor <= horizon && r.ReservedFor > now.AddHours(-12))
            .ToListAsync(ct);
        int changed = 0;
        foreach (var r in reservations)
        {
            // The phase depends on the grace minutes from settings. When no settings row exists,
            // ReservationSettings.Defaults() supplies the value.
            var phase = r.PhaseAt(now, settings.NoShowGraceMinutes);
            // A null LockNotifiedAt is the guard that keeps each notice to one send, even though
            // the timer re-runs every 20 seconds.
            if (phase == ReservationPhase.Locked && r.LockNotifiedAt is null)
                changed += await FireAsync(db, r, now, settings, noShow: false, ct);
            else if (phase == ReservationPhase.Overdue && r.NoShowNotifiedAt is null)
            {
                // In the no-show branch the lock notice is marked as sent first, so a later tick
                // never sends a separate lock notice for the same reservation.
                r.MarkLockNotified(now); // Kilit bildirimi ve gelmeyen misafir bildirimi aynı turda düşer — invite-expired DUPLIKE EDİLMEZ
                changed += await FireAsync(db, r, now, settings, noShow: true, ct);
            }
        }
        // Pre-orders are finished inside the same scope and DbContext as the notices.
        changed += await FinishDueOrdersAsync(scope.ServiceProvider, db, now, settings, ct);
        return changed;
    }

    /// <summary>Rezervasyonu önümüzdeki 4 saat içinde olan, henüz mutfağa gönderilmemiş ve aktarılmamış
    /// ön-siparişleri tamamlar.</summary>
    private async Task<int> FinishDueOrdersAsync(IServiceProvider services, PosDbContext db, DateTimeOffset now, ReservationSettings s, CancellationToken ct)
    {
        // The pre-order window is narrower than the notice window: 4 hours ahead instead of 12.
        // The backward limit stays at 12 hours.
        var horizon = now.AddMinutes(240);
        // Pencere: 12 saat geriye, 4 saat ileriye bakılır.
        var pending = await db.ReservationPreOrders
            .Include(p => p.Lines)
            .Join(db.Reservations, p => p.ReservationId, r => r.Id, (p, r) => new { p, r })
            .Where(x => x.p.KitchenTicketSentAt == null && x.p.TransferredAt == null && x.r.Status == ReservationStatus.Booked
                        && x.r.ReservedFor <= horizon && x.r.ReservedFor > now.AddHours(-12))
            .Select(x => new { x.p, x.r })
            .ToListAsync(ct);
        int finished = 0;
        // GetService returns null when no print gateway is registered. TrySendKitchenAsync receives
        // it as given.
        var printGateway = services.GetService<Integration.Printing.IPrintGateway>();
        foreach (var x in pending)
            if (await PreOrderService.TrySendKitchenAsync(db, _events, printGateway, _logger, x.r, x.p, s, now, ct))
                finished++;
        return finished;
    }

}
