/*
 * Runs a background loop that expires due support sessions, writes a security event for each one,
 * and then posts a report for each unsent session to a cloud endpoint over HTTP. Change events
 * from RemoteSupportSessions feed a bounded channel that wakes the loop early; otherwise each pass
 * waits up to 20 seconds. Every send yields an outcome string, which SyncApply stores back on the
 * session together with its base delay. Send failures and database errors are logged and
 * swallowed, so the loop keeps running.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Channels;
using Galvotec.Pos.Contracts.Health;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Branch;
using Galvotec.Pos.Server.Integration;
using Galvotec.Pos.Server.Security;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Health;

// Wysyła zgłoszenia wsparcia do chmury — wyłącznie wychodzące żądania HTTPS,
// podpisane nagłówkiem oddziału.
public sealed class RemoteSupportForwarder(
    RemoteSupportSessions sessions, IBranchCloudSigner signer, IHttpClientFactory http,
    CloudTlsHandlerFactory tls, IOptions<HealthOptions> options, IOptions<LicensingOptions> licensing,
    IServiceScopeFactory scopes, TimeProvider time, ILogger<RemoteSupportForwarder> logger) : BackgroundService
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading for the posted
    /// report JSON.
    /// </summary>
    static readonly JsonSerializerOptions jsonOptions = new(JsonSerializerDefaults.Web);
    static readonly TimeSpan idleWait = TimeSpan.FromSeconds(20);

    // Każda zmiana sesji budzi pętlę wysyłki przed upływem idleWait.
    readonly Channel<Guid> wakeups =
        Channel.CreateBounded<Guid>(new BoundedChannelOptions(64) { FullMode = BoundedChannelFullMode.DropOldest });
    /// <summary>
    /// Lets Subscribe attach the handler to sessions.Changed at most once.
    /// </summary>
    bool subscribed;

    /// <summary>
    /// TryWrite never blocks: with DropOldest a full channel discards its oldest id, so a burst of
    /// changes still leaves a wakeup queued.
    /// </summary>
    void OnChanged(Guid b) => wakeups.Writer.TryWrite(b);

    /// <summary>
    /// Public so the handler can be attached before the service starts; the call from ExecuteAsync
    /// then does nothing.
    /// </summary>
    public void Subscribe()
    {
        if (subscribed) return;
        subscribed = true;
        sessions.Changed += OnChanged;
    }

    // Czeka na zmianę sesji albo 20 s, po czym wygasza przeterminowane sesje i wysyła oczekujące zgłoszenia.
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        Subscribe();
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Expiry runs first on each pass. An exception from either call is logged at debug
                // level by type name only, and the loop goes on to the wait.
                await AuditExpiredAsync(stoppingToken);
                await SendPendingOnceAsync(stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception x) { logger.LogDebug(aua.ezu.aQI(), x.GetType().Name); }
            // A linked source ends the wait after idleWait without cancelling stoppingToken; the
            // first catch below tells that timeout apart from shutdown.
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            wait.CancelAfter(idleWait);
            try { await wakeups.Reader.WaitToReadAsync(wait.Token); }
            catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested) { }
            catch (OperationCanceledException) { break; }
            // Empties the queue so a burst of changes causes one pass rather than one per id; the
            // ids themselves are not used.
            while (wakeups.Reader.TryRead(out _))
            {
            }
        }
    }

    public async Task AuditExpiredAsync(CancellationToken ct)
    {
        // When no session was due, no scope or DbContext is created.
        IReadOnlyList<RemoteSupportSessions.Session> expired = sessions.ExpireDue();
        if (expired.Count == 0) return;
        try
        {
            // A fresh scope gives a DbContext whose lifetime ends with this call rather than with
            // the long-lived service.
            await using var scope = scopes.CreateAsyncScope();
            PosDbContext db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
            foreach (RemoteSupportSessions.Session s in expired)
                db.AddSecurityEvent(aua.ezu.aQa(), aua.ezu.aQB(), s.Id.ToString(),
                    new
                    {
                        orders = aua.ezu.XM()
                    });
            // A single save covers all events, so on failure none of them are stored and only a
            // warning is logged; the expiry already done by ExpireDue is not undone.
            await db.SaveChangesAsync(ct);
        }
        catch (Exception x) when (x is not OperationCanceledException)
        {
            logger.LogWarning(aua.ezu.aQh(), x.GetType().Name);
        }
    }

    public async Task<int> SendPendingOnceAsync(CancellationToken ct)
    {
        int sent = 0;
        foreach (Guid id in sessions.UnsentLinkAgent())
        {
            (SupportRequestReportDto Report, int BaseDelaySeconds)? pending = sessions.BuildLinkAgent(id);
            // Skips ids for which BuildLinkAgent returns null; otherwise the tuple is
            // deconstructed into report and delay.
            if (pending is not var (report, delay)) continue;
            string outcome = await SendOnceAsync(report, ct);
            // The outcome of every attempt, failed or not, goes back to the session store with the
            // base delay.
            sessions.SyncApply(id, delay, outcome);
            // Counts only outcomes equal to the aua.ezu.gP() value, which is what a success status
            // code returns.
            if (outcome == aua.ezu.gP()) sent++;
        }

        return sent;
    }

    async Task<string> SendOnceAsync(SupportRequestReportDto b, CancellationToken c)
    {
        // A null header means no request is sent, and a separate outcome is returned.
        string? d = signer.CreateHeader(aua.ezu.aQi());
        if (d == null)
            return aua.ezu.aQJ();
        // The health option's URL wins; the licensing URL is used only when it is null. A URL that
        // tls.IsAllowedUrl rejects returns the same outcome as a failed send.
        string f = options.Value.CloudBaseUrl ?? licensing.Value.CloudBaseUrl;
        if (!tls.IsAllowedUrl(f))
            return aua.ezu.dI();
        try
        {
            using HttpClient g = http.CreateClient(aua.ezu.wB());
            // The request path below has its leading slash trimmed, so it resolves relative to
            // this base address and not from the host root.
            g.BaseAddress = new Uri(f.TrimEnd('/') + aua.ezu.du());
            // A timeout surfaces as TaskCanceledException while c is not cancelled, and the filter
            // below catches it.
            g.Timeout = TimeSpan.FromSeconds(20);
            using HttpRequestMessage m = new(HttpMethod.Post, aua.ezu.aQi().TrimStart('/'))
            {
                Content = JsonContent.Create(b, null, jsonOptions)
            };
            m.Headers.TryAddWithoutValidation(aua.ezu.Gs(), d);
            using HttpResponseMessage n = await g.SendAsync(m, c);
            if (n.IsSuccessStatusCode)
                return aua.ezu.gP();
            logger.LogInformation(aua.ezu.aQj(), (int)n.StatusCode);
        }
        catch (Exception o) when (o is HttpRequestException or TaskCanceledException && !c.IsCancellationRequested)
        {
            // Network errors and timeouts are caught only while c is not cancelled; cancellation
            // through c propagates to the caller.
            logger.LogDebug(aua.ezu.aQK(), o.GetType().Name);
        }
        return aua.ezu.dI();
    }
}
