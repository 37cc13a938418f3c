/*
 * Assembles one HealthReportDto at a single captured instant, for the server's health report. Run
 * history, error counters, the self-heal journal and the SQL watchdog are read directly. Every
 * further section goes through RunSectionAsync, so a section that throws leaves its fields unset
 * and is only logged at Debug level. Optional services come from GetService, so an unregistered
 * service just leaves its section empty. Sections that open database scopes run only once startup
 * reports ready. All sections run one after another and write into the same report object.
 * FiscalState and LicenseSummary are public static mappers that the sections reuse.
 */
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Health;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Delivery.Relay;
using Galvotec.Pos.Fiscal;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Printing.Queue;
using Galvotec.Pos.Server.Integration;
using Galvotec.Pos.Server.Integration.Delivery;
using Galvotec.Pos.Server.Integration.Fiscal;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Integration.Printing;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Plans;
using Galvotec.Pos.Server.Services;
using Galvotec.Pos.Server.Update;
using Galvotec.Update;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Health;

/// <summary>
/// Sunucunun sağlık tablosunu yoklama anında bir araya getirir: sayaçlar, SQL,
/// disk, lisans, bağlantılar, güncelleme, yedek ve plan bilgisi.
///
/// Her alt sorgu ayrı ayrı denenir: biri düşse bile diğerleri yine dolar.
/// </summary>
public sealed class HealthSnapshotBuilder
{
    /// <summary>
    /// Serves both optional service lookups and the creation of short-lived scopes for scoped
    /// services such as PosDbContext.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly ServerStartupState _startup;
    private readonly RunHistory _runs;
    private readonly HealthCounters _counters;
    private readonly SelfHealJournal _journal;
    private readonly SqlWatchdog _sql;
    private readonly BackupDirectory _backups;
    private readonly HealthPaths _paths;
    private readonly TimeProvider _time;
    private readonly ILogger<HealthSnapshotBuilder> _logger;

    public HealthSnapshotBuilder(
        IServiceProvider services,
        ServerStartupState startup,
        RunHistory runs,
        HealthCounters counters,
        SelfHealJournal journal,
        SqlWatchdog sql,
        BackupDirectory backups,
        HealthPaths paths,
        TimeProvider time,
        ILogger<HealthSnapshotBuilder> logger)
    {
        _services = services;
        _startup = startup;
        _runs = runs;
        _counters = counters;
        _journal = journal;
        _sql = sql;
        _backups = backups;
        _paths = paths;
        _time = time;
        _logger = logger;
    }

    public async Task<HealthReportDto> BuildAsync(CancellationToken ct)
    {
        // Captured once so that every time window, age check and uptime value in the report is
        // measured against the same instant.
        var now = _time.GetUtcNow();

        var r = new HealthReportDto
        {
            At = now,
            ServerVersion = ServerVersion.Product,
            StartupPhase = ServerStartupState.PhaseName(_startup.Phase),
            ProcessStartedAt = _runs.StartedAt,
            UptimeSeconds = (long)Math.Max(0, (now - _runs.StartedAt).TotalSeconds),
            SelfHeal = _journal.Recent(10).ToList(),
        };

        r.Counters = new HealthCountersDto
        {
            Errors1h = _counters.Count(HealthCounters.Kind.Error, TimeSpan.FromHours(1)),
            Errors24h = _counters.Count(HealthCounters.Kind.Error, TimeSpan.FromHours(24)),
            Warnings24h = _counters.Count(HealthCounters.Kind.Warning, TimeSpan.FromHours(24)),
            Crashes24h = _runs.Crashes(TimeSpan.FromHours(24)),
            Crashes7d = _runs.Crashes(TimeSpan.FromDays(7)),
            ServiceRestarts24h = _counters.Count(HealthCounters.Kind.ServiceRestart, TimeSpan.FromHours(24)),
            SqlErrors24h = _counters.Count(HealthCounters.Kind.Sql, TimeSpan.FromHours(24)),
            FiscalErrors24h = _counters.Count(HealthCounters.Kind.Fiscal, TimeSpan.FromHours(24)),
            PrintErrors24h = _counters.Count(HealthCounters.Kind.Print, TimeSpan.FromHours(24)),
            PermissionErrors24h = _counters.Count(HealthCounters.Kind.Permission, TimeSpan.FromHours(24)),
        };
        // These two calls and the counter block above run outside RunSectionAsync, so an exception
        // here escapes BuildAsync instead of being swallowed.
        r.TopErrors = _counters.Signatures.Top(10);
        r.Sql = _sql.Snapshot(now);

        // Her alt sorgu kendi yalıtımında: aşağıdakilerden biri patlarsa diğerleri yine de dolar.
        await RunSectionAsync("version", () =>
        {
            // When UpdatePaths is not registered, both version fields stay unset rather than
            // failing.
            var u = _services.GetService<UpdatePaths>();
            if (u is not null)
            {
                r.DesktopVersion = u.InstalledVersion(Galvotec.Update.UpdateFormat.ComponentDesktop);
                r.SetupToolsVersion = u.InstalledVersion(Galvotec.Update.UpdateFormat.ComponentSetupTools);
            }
            return Task.CompletedTask;
        });
        await RunSectionAsync("disk", () =>
        {
            r.Disk = DiskProbe.Measure(_paths.DataDirectory, _backups.Path);
            return Task.CompletedTask;
        });
        await RunSectionAsync("license", () =>
        {
            var l = _services.GetService<ServerLicense>();
            // LicenseSummary also handles a missing registration by reporting "missing".
            r.License = LicenseSummary(l);
            return Task.CompletedTask;
        });
        await RunSectionAsync("fiscal", async () =>
        {
            var f = _services.GetService<IFiscalGateway>();
            // With no gateway registered, the fiscal connection fields keep their defaults.
            if (f is null) return;
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source cancels on either the caller's token or after 10 seconds. The
            // resulting cancellation exception is caught by RunSectionAsync, which leaves the
            // fiscal fields unset.
            cts.CancelAfter(TimeSpan.FromSeconds(10));
            var st = await f.GetStatusAsync(cts.Token);
            (string state, string? detail) = FiscalState(
                st.IsConfigured, st.IsSimulator, st.Busy, st.ConnectionState,
                st.PaperOut, st.CoverOpen, st.ZReportRequired, st.PaperLow);
            r.Connections.Fiscal = state;
            r.Connections.FiscalDetail = detail;
        });
        await RunSectionAsync("printer", async () =>
        {
            var pr = _services.GetService<PrintingHost>();
            // When the printing host is absent or not started, the printer state stays unset
            // instead of being reported as a fault.
            if (pr is not null && pr.IsStarted)
            {
                // Önizleme modu ve hiç yazıcı tanımlanmamış kurulum fiş basmaz: kuyruktaki iş
                // gerçek hataya değil, henüz yapılandırılmamış olmaya işaret eder. Öyle kurulumlarda
                // yazıcı satırı "Sorun yok" yerine "Yapılandırılmadı" der.
                if (pr.Settings.PreviewOnly || pr.Settings.Printers.Count == 0)
                    r.Connections.Printer = "unconfigured";
                else
                {
                    var pending = await pr.Service.Queue.GetJobsAsync(status: PrintJobStatus.Pending, ct: ct);
                    r.Connections.PendingPrintJobs = pending.Count;
                    // A pending job counts as dead only if it was already attempted and is older
                    // than two minutes. A job created 3 minutes ago with Attempts 1 is dead; the
                    // same job with Attempts 0 is not.
                    var dead = pending.Any(j => j.Attempts > 0
                                                && now - j.CreatedAt > TimeSpan.FromMinutes(2));
                    var failed = await pr.Service.Queue.GetJobsAsync(status: PrintJobStatus.Failed, ct: ct);
                    // Son bir saat içinde vazgeçilen iş de sorun sayılır.
                    var gaveUp = failed.Any(j => now - j.CreatedAt < TimeSpan.FromHours(1));
                    // The conditional operator binds looser than ||, so either condition alone
                    // yields "degraded".
                    r.Connections.Printer = dead || gaveUp ? "degraded" : "connected";
                }
            }
        });
        await RunSectionAsync("delivery", () =>
        {
            // Bağlanma aşaması da bağlı sayılır; kuyrukta 10 dakikadan eski iş varsa bağlantı sorunlu görünür.
            var host = _services.GetService<DeliveryRelayHost>();
            // Delivery is reported only when the host is registered and configured and the options
            // say Enabled. A missing options monitor falls back to false through ??, and the field
            // stays unset.
            if (host is not null && host.IsConfigured
                && (_services.GetService<IOptionsMonitor<Integration.DeliveryOptions>>()?.CurrentValue.Enabled ?? false))
            {
                // The comparison is strict: a job stuck exactly 10 minutes is not stale, one stuck
                // 11 minutes is.
                var stale = host.QueueInfo(now).StuckMinutes > 10;
                var state = host.State;
                var connected = state is RelayConnectionState.Connected or RelayConnectionState.Connecting;
                // A relay that is Connecting with StuckMinutes 12 is still "degraded", because
                // staleness overrides the connection state.
                r.Connections.Delivery = connected && !stale ? "connected" : "degraded";
            }
            return Task.CompletedTask;
        });
        await RunSectionAsync("update", () =>
        {
            var store = _services.GetService<UpdateStateStore>();
            // A missing store yields a null state, so both the rollback-halt fields and the
            // waiting reason stay unset.
            var state = store?.Get();
            var halt = state?.RollbackHalt;
            if (halt is not null)
            {
                r.Update.RollbackHaltedAt = halt.At;
                r.Update.RollbackHaltedFrom = halt.FromVersion;
                r.Update.RollbackHaltedTo = halt.ToVersion;
            }
            // Güncelleme pencere bekliyorsa, onu tutan engeller gerekçe olarak raporlanır.
            if (state is not null
                && state.State == Galvotec.Pos.Contracts.Update.UpdateState.WaitingWindow
                && state.Blockers is { Count: > 0 })
                r.Update.WaitingReason = string.Join(" · ", state.Blockers);
            return Task.CompletedTask;
        });
        await RunSectionAsync("backups", () =>
        {
            var integrity = BackupGuard.Status(_backups.Path);
            r.Backup.Suspicious = integrity.Suspicious;
            r.Backup.LastSoundAt = integrity.LastSoundAt;
            r.Backup.SchemaAcceptedAt = SchemaAcceptance.Load(_backups.Path)?.At;
            var recovery = DatabaseRecoveryStore.Load(_backups.Path);
            r.Backup.AutoRestoredAt = recovery.State == DatabaseRecoveryState.Restored ? recovery.RestoredAt : null;
            // Restored is always reported. Checked is reported only when recovery is blocked. Any
            // other state appears only if it is a failure that has not been acknowledged, so an
            // acknowledged failure maps to null.
            r.Backup.AutoRestoreState = recovery.State switch
            {
                DatabaseRecoveryState.Restored => DatabaseRecoveryState.Restored,
                DatabaseRecoveryState.Checked => recovery.Blocked ? DatabaseRecoveryState.Checked : null,
                _ => recovery.IsFailure && recovery.AcknowledgedAt is null ? recovery.State : null,
            };
            return Task.CompletedTask;
        });
        // Before startup is ready, the backup I/O, plan, operations and terminal sections are
        // skipped, and their report fields keep their defaults.
        if (_startup.IsReady)
        {
            await RunSectionAsync("backups-io", async () =>
            {
                // Each section creates and disposes its own scope, so scoped services such as the
                // DbContext do not outlive the section.
                using var scope = _services.CreateScope();
                var manager = scope.ServiceProvider.GetRequiredService<BackupManager>();
                var state = await manager.LoadStateAsync(ct);
                var settings = await manager.LoadSettingsAsync(ct);

                r.Backup.LastLocalAt = state.LastSuccessAt;
                // A failure counts only when an error is recorded and there is no success yet or
                // the last attempt came after the last success. Success at 02:00 with a failed
                // attempt at 03:00 gives true. If LastAttemptAt is null, the lifted > comparison
                // is false.
                r.Backup.LastLocalFailed = !string.IsNullOrEmpty(state.LastError)
                    && (state.LastSuccessAt is null || state.LastAttemptAt > state.LastSuccessAt);
                var dir = _backups.Path;
                // A missing backup directory gives an empty array, so the count and byte total are
                // both 0.
                var files = Directory.Exists(dir)
                    ? new DirectoryInfo(dir).GetFiles("kod16pos-*.bak")
                    : Array.Empty<FileInfo>();
                r.Backup.LocalBackupCount = files.Length;
                r.Backup.LocalBackupBytes = files.Sum(f => f.Length);
                r.Backup.CloudState = manager.CloudState(settings, now);
                r.Backup.LastCloudAt = CloudBackupUploader.LoadState(_backups.Path).LastSuccessAt;
            });
            await RunSectionAsync("planLimits", async () =>
            {
                var l = _services.GetService<ServerLicense>();
                // Without a license the plan section is skipped and r.Plan stays unset.
                if (l == null) return;
                var ph = new HealthPlanDto { Plan = l.Current.Plan.ToString(), FiscalLinkClosed = l.FiscalLinkClosed };
                // Kurulu mali cihazın markası ve seri numarası.
                var fr = _services.GetService<FiscalRuntime>();
                // The property pattern fills the vendor and serial only when Resolve returns a
                // non-null identity.
                if (fr is not null && FiscalDeviceIdentity.Resolve(fr, _services.GetService<IFiscalDevice>()) is { } idn)
                {
                    ph.FiscalVendor = idn.Vendor;
                    ph.FiscalSerialNo = idn.SerialNo;
                }
                var lim = l.Limits;
                if (lim is not null)
                {
                    var limSvc = _services.GetService<PlanLimitService>();
                    // Usage and limit fields are filled only when both the license limits and
                    // PlanLimitService are available.
                    if (limSvc is not null)
                    {
                        using var scope = _services.CreateScope();
                        var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
                        var u = await limSvc.UsageAsync(db, ct);
                        ph.OrdersThisMonth = u?.OrdersThisMonth;
                        ph.ProductCount = u?.ProductCount;
                        ph.MonthlyOrderSoftLimit = lim.MonthlyOrderSoftLimit;
                        ph.MaxProducts = lim.MaxProducts;
                        // Exceeded is strictly greater than the soft limit, and a soft limit of 0
                        // disables the check. With a soft limit of 1000, 1000 orders give false
                        // and 1001 give true.
                        ph.OrderLimitExceeded = u is not null && lim.MonthlyOrderSoftLimit > 0 && u.OrdersThisMonth > lim.MonthlyOrderSoftLimit;
                        ph.MonthlyOrderLimit = lim.MonthlyOrderLimit;
                        // The warning needs both a positive hard limit and a positive warning
                        // threshold, then triggers at or above the threshold.
                        ph.OrderWarn = u is not null && lim.MonthlyOrderLimit > 0 && lim.OrderWarnAt > 0 && u.OrdersThisMonth >= lim.OrderWarnAt;
                        // Reached additionally requires HardLimitsActive at the captured time, and
                        // triggers when orders reach the monthly limit or exceed it.
                        ph.OrderLimitReached = u is not null && lim.MonthlyOrderLimit > 0 && lim.HardLimitsActive(now.UtcDateTime) && u.OrdersThisMonth >= lim.MonthlyOrderLimit;
                    }
                }
                // Cihaz sayıları canlı kayıtlardan: cihaz silinirse sayı düşer.
                using var scope2 = _services.CreateScope();
                // A single grouped query returns counts for the kinds that have active devices.
                // Kinds with none are absent from the list and become 0 below through ?? 0.
                var active = await scope2.ServiceProvider.GetRequiredService<PosDbContext>().Devices.AsNoTracking()
                    .Where(d => d.IsActive).GroupBy(d => d.Kind).Select(g => new { Kind = g.Key, N = g.Count() })
                    .ToListAsync(ct);
                ph.ActiveDesktops = active.FirstOrDefault(k => k.Kind == DeviceKind.Desktop)?.N ?? 0;
                ph.ActiveWaiters = active.FirstOrDefault(k => k.Kind == DeviceKind.WaiterHandheld)?.N ?? 0;
                ph.ActiveKitchenDisplays = active.FirstOrDefault(k => k.Kind == DeviceKind.KitchenDisplay)?.N ?? 0;
                var pr = _services.GetService<PrintingHost>();
                // The printer count needs only a registered host; unlike the printer connection
                // section, it does not check IsStarted.
                if (pr is not null) ph.Printers = PrinterQuota.PhysicalCount(pr.Settings);
                if (l.IsFreePlan)
                {
                    // Aşama rozeti yalnızca ücretsiz planda gösterilir.
                    ph.Stage = l.Current.IsTrialFullStage ? "fullTrial"
                        : l.Current.Limits?.FullAccessUntil is not null ? "countdown" : null;
                    ph.FiscalSupportRequestedAt = _services.GetService<TrialSupportRequests>()?.FiscalRequestedAt;
                }
                // The plan is published only at the end, so an exception anywhere above leaves
                // r.Plan unset rather than half-filled.
                r.Plan = ph;
            });
            await RunSectionAsync("operations", async () =>
            {
                using var scope = _services.CreateScope();
                var p2 = scope.ServiceProvider;
                var db = p2.GetRequiredService<PosDbContext>();
                var ops = await OperationsProbe.BuildAsync(
                    db,
                    p2.GetRequiredService<BusinessClock>(),
                    p2.GetRequiredService<SettingsCache>(),
                    _time,
                    ct);
                r.Operations = ops;
            });
            await RunSectionAsync("terminals", async () =>
            {
                using var scope = _services.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
                var since = now.AddDays(-7);
                // Devices that were never seen, with a null LastSeenAt, are excluded. Only devices
                // active and seen within the last seven days count.
                r.ActiveTerminals = await db.Devices.AsNoTracking()
                    .CountAsync(d => d.IsActive && d.LastSeenAt != null && d.LastSeenAt >= since, ct);
            });
        }

        return r;
    }

    /// <summary>Bir alt sorgunun patlaması tüm sağlığı öldürmesin: düşen parça sadece o bölüm olsun, kayıt düşülsün.</summary>
    private async Task RunSectionAsync(string section, Func<Task> action)
    {
        // Every exception is caught, including cancellation of ct, so BuildAsync keeps going. A
        // section that wrote some fields before throwing leaves those fields in the report.
        try { await action(); }
        catch (Exception ex)
        {
            // Beklenen bir durum: bölüm boş kalır, kayıt Debug düzeyinde tutulur.
            _logger.LogDebug(ex, "Sağlık salığı: {Section} alt sorgusu düştü.", section);
        }
    }

    /// <summary>
    /// Yazar kasa durumunu tek bir durum ve isteğe bağlı bir ayrıntıya indirger.
    /// Simülatör, yapılandırılmamış ve meşgul durumları önce gelir.
    /// </summary>
    public static (string State, string? Detail) FiscalState(
        bool configured, bool simulator, bool busy, string? connection,
        bool paperOut, bool coverOpen, bool zRequired, bool paperLow)
    {
        // Simulator wins over everything: a simulator that is also not configured still reports
        // Simulator.
        if (simulator) return (ConnectionStates.Simulator, null);
        if (!configured) return (ConnectionStates.NotConfigured, null);
        if (busy) return (ConnectionStates.Busy, null);

        // Ok maps to Connected and CommFail to Degraded. Any other value, including null, maps to
        // Disconnected.
        string state = connection == FiscalConnectionStates.Ok ? ConnectionStates.Connected
            : connection == FiscalConnectionStates.CommFail ? ConnectionStates.Degraded
            : ConnectionStates.Disconnected;

        // Ayrıntı önceliği: kâğıt bitti, kapak açık, Z raporu gerekli, kâğıt az.
        string? detail = paperOut ? "paperOut"
            : coverOpen ? "coverOpen"
            : zRequired ? "zRequired"
            : paperLow ? "paperLow"
            : null;

        // The detail is picked independently of the state, so a disconnected device can still
        // report coverOpen. Only the first matching condition is kept: paperOut together with
        // paperLow gives "paperOut".
        return (state, detail);
    }

    public static HealthLicenseDto LicenseSummary(ServerLicense? license)
    {
        // With no license, only State is set; DaysLeft and IsTrial keep their defaults.
        if (license is null) return new HealthLicenseDto { State = "missing" };
        var s = license.Current;
        string state;
        if (!s.IsAccessible)
        {
            // Any inaccessible state not listed, including new enum values, maps to "invalid".
            state = s.State switch
            {
                LicenseState.Expired => "expired",
                LicenseState.Revoked => "revoked",
                LicenseState.TrialExpired => "trialExpired",
                LicenseState.ClockTampered => "tampered",
                _ => "invalid",
            };
        }
        else
        {
            // Restricted is checked first, so a restricted trial reports "gracePeriod", not
            // "trial". The "grace" mode is matched by an exact string comparison.
            state = s.IsRestricted ? "gracePeriod"
                : s.IsTrial ? "trial"
                : license.Mode == "grace" ? "grace"
                : "valid";
        }
        // DaysUntil receives null when the state carries no license, in which case ExpiresAt
        // cannot be read.
        return new HealthLicenseDto
        {
            State = state,
            DaysLeft = s.DaysUntil(s.License?.ExpiresAt),
            IsTrial = s.IsTrial,
        };
    }
}
