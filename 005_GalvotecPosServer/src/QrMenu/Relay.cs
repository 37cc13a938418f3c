/*
 * Relays QR table requests between the cloud and the local database in a background loop. A cycle
 * that passes the license and settings checks pulls menu statistics when they are due, flushes
 * pending status changes to the cloud, then long-polls for new requests and ingests them.
 * QrRequestOutbox sends the oldest 100 rows with CloudPending set and marks them synced only after
 * the cloud acknowledges them. QrMenuStatsSync replaces local stats rows from a cutoff day onward
 * with regrouped cloud rows. QrRequestRelay chooses the pause between cycles and records progress
 * in the shared QrRequestRelayState.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Core.QrMenu;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.QrMenu
{
    /// <summary>
    /// Drain outbox-a (promene statusa zahteva) na oblacni server.
    /// </summary>
    public sealed partial class QrRequestOutbox
    {
        private readonly IServiceScopeFactory _scopes;
        private readonly IQrRequestCloudClient _cloud;
        private readonly ILogger<QrRequestOutbox> _log;

        /// <summary>
        /// One slot, so only one flush runs at a time. FlushSoon tasks and RunOnceAsync can call
        /// FlushAsync at the same moment, and two parallel flushes could send the same pending rows
        /// twice.
        /// </summary>
        private readonly SemaphoreSlim _flushGate = new(1, 1);

        public QrRequestOutbox(
            IServiceScopeFactory scopes,
            IQrRequestCloudClient cloud,
            ILogger<QrRequestOutbox> log)
        {
            _scopes = scopes;
            _cloud = cloud;
            _log = log;
        }

        /// <summary>Fire-and-forget okidac flusha — nikad ne baca.</summary>
        public void FlushSoon()
        {
            // The task is discarded and its exceptions are caught and logged inside it, so a
            // failed flush never reaches the caller.
            _ = Task.Run(async () =>
            {
                try
                {
                    await FlushAsync(CancellationToken.None);
                }
                catch (Exception ex)
                {
                    _log.LogInformation("QR outbox flush u pozadini nije uspio: {E}", ex.Message);
                }
            });
        }

        /// <summary>
        /// Buluta henüz iletilmemiş durum değişikliklerini gönderir; onaylananlar senkron işaretlenir.
        /// Aynı anda tek boşaltma çalışır.
        /// </summary>
        public async Task FlushAsync(CancellationToken ct)
        {
            // Returns before taking the gate when the cloud is not ready; pending rows stay in the
            // table for a later flush.
            if (!_cloud.IsReady) return;
            await _flushGate.WaitAsync(ct);
            try
            {
                await using var scope = _scopes.CreateAsyncScope();
                var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
                // Oldest rows go first and a batch holds at most 100. With 250 pending rows, 150
                // wait for the next flush.
                var pending = await db.QrTableRequests.Where(r => r.CloudPending != null)
                    .OrderBy(r => r.ReceivedAt).Take(100).ToListAsync(ct);
                if (pending.Count == 0) return;
                // The core statuses share their numbers with the contract statuses sent to the cloud.
                var sent = pending.Select(r => (Request: r, Status: r.CloudPending!.Value)).ToList();
                // If the acknowledgement throws, no row is marked and SaveChangesAsync never runs,
                // so the whole batch stays pending and is sent again later.
                await _cloud.AckRequestsAsync(sent.Select(x => new QrCloudRequestUpdate(x.Request.Id,
                    QrRequestCodes.Status((QrTableRequestStatus)(int)x.Status), x.Request.Message)).ToList(), ct);
                // Each request gets back the status value captured before sending, not whatever it
                // holds after the await.
                foreach (var (request, status) in sent) request.MarkCloudSynced(status);
                await db.SaveChangesAsync(ct);
            }
            finally
            {
                // Released in finally so a failed flush does not block later ones. A cancelled
                // WaitAsync throws before the try, so no release happens without a matching
                // acquire.
                _flushGate.Release();
            }
        }
    }

    /// <summary>
    /// Statistike QR menija se povlace sa oblaka (jednom na sat) — lokalna QrMenuStats tabela je backup.
    /// </summary>
    public sealed class QrMenuStatsSync
    {
        private readonly IServiceScopeFactory _scopes;
        private readonly IQrRequestCloudClient _cloud;
        private readonly TimeProvider _time;
        private readonly ILogger<QrMenuStatsSync> _log;

        /// <summary>
        /// MinValue makes the first SyncIfDueAsync call due at once.
        /// </summary>
        private DateTimeOffset _nextSyncAt = DateTimeOffset.MinValue;

        /// <summary>Vreme uspesnog povlacenja sa oblaka (za status endpoint).</summary>
        public DateTimeOffset? LastSyncAt { get; private set; }

        public QrMenuStatsSync(
            IServiceScopeFactory scopes,
            IQrRequestCloudClient cloud,
            TimeProvider time,
            ILogger<QrMenuStatsSync> log)
        {
            _scopes = scopes;
            _cloud = cloud;
            _time = time;
            _log = log;
        }

        /// <summary>Jednom na sat kad je oblak dostupan — fail-soft, lokalna tabela ostaje backup.</summary>
        public async Task SyncIfDueAsync(CancellationToken ct)
        {
            var now = _time.GetUtcNow();
            // `now` is taken before the sync runs, so the next due time is measured from the start
            // of this attempt.
            if (now < _nextSyncAt || !_cloud.IsReady)
            {
                return;
            }

            try
            {
                await SyncAsync(ct);
                // Success moves the next attempt one hour ahead. For example, a sync started at
                // 10:00 is next due at 11:00.
                _nextSyncAt = now.AddHours(1);
            }
            catch (QrMenuCloudException ex)
            {
                // A cloud failure retries after 10 minutes instead of an hour. Other exception
                // types propagate and leave _nextSyncAt unchanged, so the next call tries again.
                _nextSyncAt = now.AddMinutes(10);
                _log.LogInformation("QR statistike nisu povucene sa oblaka ({Message}) — lokalna tabela ostaje backup", ex.Message);
            }
        }

        /// <summary>Povlaci poslednja dva dana sa oblaka (120 dana ako je tabela prazna) i upisuje lokalni backup.</summary>
        public async Task<int> SyncAsync(CancellationToken ct)
        {
            await using var scope = _scopes.CreateAsyncScope();
            var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();

            // Days come from local time, not UTC. If today is the 10th, an existing table syncs
            // from the 8th and an empty table syncs from 120 days back.
            var today = DateOnly.FromDateTime(_time.GetLocalNow().DateTime);
            var hasStats = await db.QrMenuStats.AnyAsync(ct);
            var from = hasStats ? today.AddDays(-2) : today.AddDays(-120);

            var stats = await _cloud.GetStatsAsync(from, ct);
            var applied = await ApplyAsync(db, stats, ct);
            // Set only after the rows are applied, so a failed fetch or apply leaves the previous
            // value.
            LastSyncAt = _time.GetUtcNow();
            return applied;
        }

        /// <summary>Zamena lokalnog backup-a cloud redovima od stats.From nadalje.</summary>
        public static async Task<int> ApplyAsync(PosDbContext db, QrCloudStats stats, CancellationToken ct)
        {
            // ExecuteDeleteAsync runs directly in the database without waiting for
            // SaveChangesAsync. It removes every local row from stats.From onward before the
            // regrouped rows are added.
            await db.QrMenuStats.Where(x => x.Day >= stats.From).ExecuteDeleteAsync(ct);

            // Drops rows before From, hours outside 0–23 and item types other than 0 or 1.
            // Duplicate keys are merged by summing, so views of 3 and 4 for the same day, hour and
            // item become one row with 7.
            foreach (var group in stats.Rows
                .Where(r => r.Day >= stats.From && r.Hour is >= 0 and < 24 && r.ItemType is 0 or 1)
                .GroupBy(r => new { r.Day, r.Hour, r.ItemType, r.ItemId }))
            {
                db.QrMenuStats.Add(new Galvotec.Pos.Core.QrMenu.QrMenuStat(
                    group.Key.Day,
                    (byte)group.Key.Hour,
                    (byte)group.Key.ItemType,
                    group.Key.ItemId,
                    group.Sum(x => x.Views),
                    group.Sum(x => x.Clicks)));
            }

            await db.SaveChangesAsync(ct);
            // Returns the number of rows received, including rows that were filtered out or
            // merged, not the number of rows inserted.
            return stats.Rows.Count;
        }
    }

    /// <summary>
    /// Background loop za QR relay:
    /// oblak → lokalni red (long-poll) + statistike + drain outbox-a.
    /// </summary>
    public sealed class QrRequestRelay : BackgroundService
    {
        private readonly IQrMenuRepository _repo;
        private readonly IQrRequestCloudClient _cloud;
        private readonly QrMenuLicense _license;
        private readonly QrRequestIngestor _ingestor;
        private readonly QrRequestOutbox _outbox;
        private readonly QrMenuStatsSync _stats;
        private readonly QrRequestRelayState _state;
        private readonly IOptionsMonitor<QrMenuOptions> _options;
        private readonly TimeProvider _time;
        private readonly ILogger<QrRequestRelay> _log;

        /// <summary>
        /// Consecutive cloud failures, used for backoff. Reset to zero after a successful
        /// long-poll.
        /// </summary>
        private int _failures;

        public QrRequestRelay(
            IQrMenuRepository repo,
            IQrRequestCloudClient cloud,
            QrMenuLicense license,
            QrRequestIngestor ingestor,
            QrRequestOutbox outbox,
            QrMenuStatsSync stats,
            QrRequestRelayState state,
            IOptionsMonitor<QrMenuOptions> options,
            TimeProvider time,
            ILogger<QrRequestRelay> log)
        {
            _repo = repo;
            _cloud = cloud;
            _license = license;
            _ingestor = ingestor;
            _outbox = outbox;
            _stats = stats;
            _state = state;
            _options = options;
            _time = time;
            _log = log;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Read once at startup. If it is off, the loop never starts, even if the option is
            // switched on later.
            if (!_options.CurrentValue.BackgroundEnabled)
            {
                return;
            }

            try
            {
                // Waits 15 seconds before the first cycle; a stop during this wait ends the
                // service.
                await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            while (!stoppingToken.IsCancellationRequested)
            {
                TimeSpan pause;
                try
                {
                    pause = await RunOnceAsync(stoppingToken);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    // Only cancellation caused by shutdown ends the loop. Any other
                    // OperationCanceledException falls into the general catch and gets the
                    // 30-second pause.
                    break;
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "QR oblacni relay ciklus nije uspeo");
                    _state.LastError = ex.Message;
                    pause = TimeSpan.FromSeconds(30);
                }

                // A zero pause starts the next long-poll immediately.
                if (pause > TimeSpan.Zero)
                {
                    try
                    {
                        await Task.Delay(pause, stoppingToken);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>Jedan relay ciklus; vraca koliko da saceka pre sledeceg (nula = odmah ponovi long-poll).</summary>
        public async Task<TimeSpan> RunOnceAsync(CancellationToken ct)
        {
            // With no license, the relay goes inactive and checks again in a minute.
            if (!_license.Enabled)
            {
                _state.Active = false;
                return TimeSpan.FromMinutes(1);
            }

            var settings = await _repo.GetSettingsAsync(ct);
            // Requires both the QR settings and a ready cloud client; otherwise it checks again in
            // a minute.
            if (!settings.Enabled || !_cloud.IsReady)
            {
                _state.Active = false;
                return TimeSpan.FromMinutes(1);
            }

            // --- Statistike (jednom na sat) ---
            await _stats.SyncIfDueAsync(ct);

            // --- Red: outbox se prazni uvek, long-poll samo kad su zahtevi dozvoljeni ---
            var requests = await _repo.GetRequestSettingsAsync(ct);
            try
            {
                // Runs even when requests are disabled. Non-cloud exceptions from here propagate
                // to ExecuteAsync, which pauses for 30 seconds.
                await _outbox.FlushAsync(ct);

                if (!requests.Any)
                {
                    _state.Active = false;
                    return TimeSpan.FromMinutes(1);
                }

                _state.Active = true;
                // The long-poll returns when the cloud answers. Its result resets the error state
                // and the failure count below.
                var batch = await _cloud.WaitRequestsAsync(ct);
                _state.LastPollAt = _time.GetUtcNow();
                _state.LastError = null;
                _failures = 0;

                if (batch.Requests.Count > 0)
                {
                    await _ingestor.IngestAsync(batch.Requests, ct);
                    // Flushes again after ingesting, so pending changes go out in this cycle
                    // instead of after the next long-poll.
                    await _outbox.FlushAsync(ct);
                }

                return TimeSpan.Zero;
            }
            catch (QrMenuCloudException ex)
            {
                // The count carries across cycles until a poll succeeds, and a cloud error from
                // FlushAsync also increases it.
                _failures++;
                _state.LastError = ex.Message;
                // Prolazne greske: eksponencijalni backoff (najvise 5 min); ostale = 60 s
                var secs = ex.Transient ? Math.Min(300, 5 * Math.Pow(2, Math.Min(_failures, 6))) : 60;
                _log.LogInformation("QR red na oblaku nedostupan ({Code}); pauza {Pause:0}s — narudžbe se ne traže o trošak kartice", ex.Code, secs, ex.Message);
                // For transient errors the pause is 5·2^n seconds with n capped at 6: failures 1
                // through 5 give 10, 20, 40, 80 and 160 seconds, and the sixth failure onward
                // gives 320, capped to 300. Other errors always wait 60 seconds.
                return TimeSpan.FromSeconds(secs);
            }
        }
    }
}
