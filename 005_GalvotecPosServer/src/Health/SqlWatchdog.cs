/*
 * Checks the SQL Server connection on a schedule with a fresh, unpooled connection and a scalar
 * command. It keeps a state string, the last latency and outage timestamps, which Snapshot reads
 * for health reports. Probing starts only after the startup state reports ready, and does not run
 * at all when SqlWatchEnabled is false. The first failed probe opens an outage and counts it. The
 * next success closes the outage, clears the connection pools and records its length in the
 * self-heal journal.
 */
using System.Diagnostics;
using Galvotec.Pos.Contracts.Health;
using Galvotec.Pos.Server.Infrastructure;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Health;

public sealed class SqlWatchdog(
    Func<string> connectionString, ServerStartupState startup, SelfHealJournal journal,
    HealthCounters counters, IOptions<HealthOptions> options, TimeProvider time,
    ILogger<SqlWatchdog> logger) : BackgroundService
{
    /// <summary>
    /// Volatile so that a Snapshot call sees the latest value written by the probe.
    /// </summary>
    volatile string state = aua.ezu.wV();
    int latencyMs;
    DateTimeOffset? outageSince;
    DateTimeOffset? lastRecoveredAt;

    public HealthSqlDto Snapshot(DateTimeOffset now)
    {
        var b = state;
        // Before startup is ready, the failure value replaces the stored state only while the
        // server waits for the database with an error code set.
        if (!startup.IsReady)
            b = startup.Phase == StartupPhase.WaitingForDatabase && startup.ErrorCode is not null
                ? aua.ezu.wv()
                : b;
        // LastOutageSecondsAgo is the seconds since the last recovery (a recovery 90 s ago gives
        // 90), 0 during a first outage, and null if no outage was ever seen.
        return new HealthSqlDto
        {
            State = b,
            LatencyMs = latencyMs,
            LastOutageSecondsAgo = lastRecoveredAt is { } c
                ? (long)(now - c).TotalSeconds
                : outageSince is null
                    ? null
                    : 0
        };
    }

    // Najpierw czeka na gotowość serwera — bez fałszywego "rozłączony" przy starcie.
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var settings = options.Value;
        if (!settings.SqlWatchEnabled) return;
        try { await startup.WhenReady.WaitAsync(stoppingToken); }
        catch (OperationCanceledException) { return; }
        var backoff = TimeSpan.FromSeconds(5);
        while (!stoppingToken.IsCancellationRequested)
        {
            // A success waits SqlWatchSeconds clamped to 5–600, so a setting of 2 becomes 5 and a
            // setting of 900 becomes 600.
            var ok = await ProbeOnceAsync(stoppingToken);
            // Zwykły interwał po sukcesie; po porażce backoff z górną granicą 60 s.
            var delay = ok
                ? TimeSpan.FromSeconds(Math.Clamp(settings.SqlWatchSeconds, 5, 600))
                : backoff;
            // Consecutive failures wait 5, 10, 20 and 40 seconds, then 60 every time after that; a
            // single success resets the wait to 5.
            backoff = ok ? TimeSpan.FromSeconds(5) : TimeSpan.FromSeconds(Math.Min(60, backoff.TotalSeconds * 2));
            // Passing time makes the delay follow the injected TimeProvider.
            try { await Task.Delay(delay, time, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    public async Task<bool> ProbeOnceAsync(CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // The connection string is fetched again for each probe, and ConnectTimeout is in
            // seconds.
            var cs = new SqlConnectionStringBuilder(connectionString())
            {
                ConnectTimeout = 5,
                Pooling = false // każda sonda to nowe połączenie — wykrywa awarię, a nie stan puli
            };
            await using var cn = new SqlConnection(cs.ConnectionString);
            await cn.OpenAsync(ct);
            await using var cmd = cn.CreateCommand();
            cmd.CommandText = aua.ezu.aQk();
            cmd.CommandTimeout = 5;
            await cmd.ExecuteScalarAsync(ct);
            // The measured latency covers both opening the connection and running the command.
            latencyMs = (int)sw.ElapsedMilliseconds;
            if (outageSince is { } since)
            {
                var outage = time.GetUtcNow() - since;
                outageSince = null;
                lastRecoveredAt = time.GetUtcNow();
                // This clears the pools for every SqlConnection in the process, not only this
                // probe's.
                SqlConnection.ClearAllPools(); // połączenia w puli mogły nie przetrwać awarii
                journal.Record(aua.ezu.aQL(), aua.ezu.wV(),
                    aua.ezu.UY() + outage.TotalSeconds.ToString(aua.ezu.CX()) + aua.ezu.aQl());
                logger.LogInformation(aua.ezu.aQM(), outage.TotalSeconds);
            }
            // A latency at or above SqlSlowMs selects the slow-state value: with SqlSlowMs 500, a
            // 500 ms probe is slow and a 499 ms probe is not.
            state = latencyMs >= options.Value.SqlSlowMs ? aua.ezu.aQm() : aua.ezu.wV();
            return true;
        }
        catch (Exception e) when (e is SqlException or InvalidOperationException or TimeoutException or ArgumentException)
        {
            // Only the first failure of an outage records its start, adds to the Sql counter and
            // logs. Later failures only set the state.
            if (outageSince is null)
            {
                outageSince = time.GetUtcNow();
                counters.Add(HealthCounters.Kind.Sql, 1);
                logger.LogWarning(aua.ezu.aQN(), e.Message);
            }
            state = aua.ezu.wv();
            return false;
        }
    }
}
