/*
 * Keeps the shared MenuBoardHealth snapshot current by checking the cloud screen state on a timer.
 * After a one-minute startup delay it loops: run one check, then wait the configured interval. A
 * check stops early when the monitor option is off, the license is not enabled, or the feed switch
 * stored in the database is closed. Otherwise it fetches the cloud state and replaces the
 * snapshot. Failures are logged at debug level and do not end the loop.
 */
using Galvotec.Pos.Data;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.MenuBoard
{
    /// <summary>
    /// Settings are read fresh every cycle; switches or timing do not need a restart.
    /// </summary>
    public sealed class MenuBoardHealthMonitor : BackgroundService
    {
        private readonly IServiceScopeFactory scopes;
        private readonly IMenuBoardCloudClient cloud;
        private readonly MenuBoardHealth health;
        private readonly MenuBoardLicense license;
        private readonly IOptionsMonitor<MenuBoardServerOptions> options;
        private readonly TimeProvider time;
        private readonly ILogger<MenuBoardHealthMonitor> log;

        public MenuBoardHealthMonitor(
            IServiceScopeFactory scopes,
            IMenuBoardCloudClient cloud,
            MenuBoardHealth health,
            MenuBoardLicense license,
            IOptionsMonitor<MenuBoardServerOptions> options,
            TimeProvider time,
            ILogger<MenuBoardHealthMonitor> log)
        {
            this.scopes = scopes;
            this.cloud = cloud;
            this.health = health;
            this.license = license;
            this.options = options;
            this.time = time;
            this.log = log;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try { await Task.Delay(TimeSpan.FromMinutes(1), time, stoppingToken); }
            catch (OperationCanceledException) { return; }

            while (!stoppingToken.IsCancellationRequested)
            {
                try { await RunOnceAsync(stoppingToken); }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
                catch (Exception ex) { log.LogDebug(ex, "Menü ekranı durum denetleme. Yapılmadı."); }

                // MonitorMinutes is read again on every wait and clamped, so 0 waits 1 minute and
                // 500 waits 240.
                try { await Task.Delay(TimeSpan.FromMinutes(Math.Clamp(options.CurrentValue.MonitorMinutes, 1, 240)), time, stoppingToken); }
                catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>
        /// Runs one check cycle.
        /// </summary>
        public async Task RunOnceAsync(CancellationToken ct)
        {
            // These cheap in-memory checks come first, so a disabled monitor never opens a
            // database scope.
            if (!options.CurrentValue.MonitorEnabled || !license.Enabled) return;

            // The scope is disposed before fetching from the cloud;
            // otherwise the db connection would be held for the whole fetch.
            await using (var scope = scopes.CreateAsyncScope())
            {
                if (!await MenuBoardFeed.GetAsync(scope.ServiceProvider.GetRequiredService<PosDbContext>(), ct))
                    return;
            }

            try
            {
                var state = await cloud.GetStateAsync(ct);
                health.Update(state.Screens, time.GetUtcNow());
            }
            catch (Pos.Server.QrMenu.QrMenuCloudException ex)
            {
                // Only cloud errors are caught here, and the previous snapshot stays as it was;
                // other exceptions go to the loop's general catch.
                log.LogDebug("Menü ekranı durum denetleme. Sistem: {Code}.", ex.Code);
            }
        }
    }
}
