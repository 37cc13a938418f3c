/*
 * Runs a background loop that pushes a live analytics snapshot and pending day-close reports from
 * this server to the cloud. Each tick holds one semaphore and first drains closed business days in
 * date order. It then sends a snapshot when a database fingerprint changed or a heartbeat elapsed,
 * unless the content hash repeats a recent send or refusal. Day-close progress is persisted as
 * JSON in the integration settings store, while send times, hashes and backoff live in memory.
 * Permanent cloud refusals are remembered instead of retried, other failures start exponential
 * backoff, and the owner-link calls reuse the same signed HTTP path.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Insights;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration;
using Galvotec.Pos.Server.Integration.Fiscal;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Insights;

public sealed partial class InsightsPublisher : BackgroundService
{
    /// <summary>
    /// Name passed to IHttpClientFactory.CreateClient for every cloud request made by SendAsync.
    /// </summary>
    public const string HttpClientName = "galvotec-insights";

    /// <summary>Төхөөрөмжийн key-value settings store дэх state-ийн key.</summary>
    public const string StateKey = "insights.state";

    /// <summary>
    /// Татгалзагдсан өдөр хэдий хүртэл дахин илгээх sweep дээр үлдэх вэ.
    /// </summary>
    public const int RejectedKeepDays = 60;

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading. This serializer is
    /// used only for the persisted InsightsState row; request and response bodies go through
    /// PosJson.Options.
    /// </summary>
    private static readonly JsonSerializerOptions StateJson = new(JsonSerializerDefaults.Web);

    private readonly IServiceScopeFactory scopes;
    private readonly ServerLicense license;
    private readonly IInsightsCloudSigner signer;
    private readonly IHttpClientFactory http;
    private readonly IOptionsMonitor<InsightsOptions> options;
    private readonly IOptionsMonitor<LicensingOptions> licensing;
    private readonly CloudTlsHandlerFactory tls;
    private readonly TimeProvider time;
    private readonly ILogger<InsightsPublisher> logger;

    /// <summary>
    /// One-slot semaphore that keeps two ticks, or a tick and a resend, from interleaving their
    /// updates to the fields below and to the persisted state. It is not reentrant, which is why
    /// ResendRejectedAsync releases it before calling TickAsync.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    // --- dirty / дебаунс / backoff ---
    private string? lastObservedFingerprint;
    /// <summary>
    /// Together with the fingerprint above, these drive the dirty, minimum-interval and heartbeat
    /// decisions in TickAsync. They live only in memory, so after a restart since is
    /// TimeSpan.MaxValue and the first enabled tick that gets past the day-close drain sends.
    /// </summary>
    private string? lastSentSnapshotHash;
    private DateTimeOffset? lastSentAt;
    /// <summary>
    /// Ticks return at once until this moment passes; only RegisterFailure moves it.
    /// </summary>
    private DateTimeOffset backoffUntil = DateTimeOffset.MinValue;
    /// <summary>
    /// Transient failures in a row, reset by any successful upload; it sets the backoff exponent.
    /// </summary>
    private int consecutiveFailures;

    /// <summary>
    /// Hash of the last snapshot refused permanently. rejectedUntil holds the time of that refusal,
    /// not an end time: TickAsync compares now minus it with the heartbeat, so an unchanged refused
    /// snapshot is offered again at most once per heartbeat.
    /// </summary>
    private string? rejectedSnapshotHash;
    private DateTimeOffset rejectedUntil = DateTimeOffset.MinValue;

    /// <summary>
    /// Read only by StatusAsync: the time of the latest accepted or duplicate day close, and the
    /// code of the latest failed upload of either kind.
    /// </summary>
    private DateTimeOffset? lastDayCloseSentAt;
    private string? lastRejectionCode;

    /// <summary>
    /// Cache for GetFiscalHealthAsync; the MinValue start forces a probe on the first call.
    /// </summary>
    private DateTimeOffset fiscalRefreshedAt = DateTimeOffset.MinValue;
    private InsightsFiscalHealth fiscalHealth = new();

    public InsightsPublisher(
        IServiceScopeFactory scopes,
        ServerLicense license,
        IInsightsCloudSigner signer,
        IHttpClientFactory http,
        IOptionsMonitor<InsightsOptions> options,
        IOptionsMonitor<LicensingOptions> licensing,
        CloudTlsHandlerFactory tls,
        TimeProvider time,
        ILogger<InsightsPublisher> logger
    )
    {
        this.scopes = scopes;
        this.license = license;
        this.signer = signer;
        this.http = http;
        this.options = options;
        this.licensing = licensing;
        this.tls = tls;
        this.time = time;
        this.logger = logger;
    }

    /// <summary>
    /// Uses the insights CloudBaseUrl when it has non-blank text, otherwise the licensing one.
    /// Trailing slashes are dropped before InsightsRoutes.Base is appended, so a base ending in '/'
    /// gives the same URL as one without.
    /// </summary>
    public string BaseUrl =>
        (string.IsNullOrWhiteSpace(options.CurrentValue.CloudBaseUrl)
            ? licensing.CurrentValue.CloudBaseUrl
            : options.CurrentValue.CloudBaseUrl
        )!.TrimEnd('/') + InsightsRoutes.Base;

    public bool ModuleEnabled => license.Has(LicenseModule.OwnerApp);

    /// <summary>Идэвхгүй шалтгаан; идэвхтэй бол null.</summary>
    public string? DisabledReason()
    {
        // The checks run in a fixed order and the first failing one names the reason, so a device
        // that is both unlicensed and has a disallowed URL reports the licence message. TickAsync
        // skips the whole tick on any non-null result.
        if (!options.CurrentValue.Enabled) return InsightsMessages.LinkDisabled;
        if (!ModuleEnabled) return InsightsMessages.LinkModuleNotLicensed;
        if (!tls.IsAllowedUrl(BaseUrl)) return InsightsMessages.ModuleNotConfigured;
        // Creating a header for the snapshot route serves as a probe: a null header means no
        // signing key, the same condition under which Request throws.
        if (signer.CreateHeader(InsightsRoutes.Snapshot) == null)
            return InsightsMessages.ModuleNoKeys;
        return null;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // A negative InitialDelaySeconds becomes zero; a shutdown during this wait ends the
            // service without running any tick.
            await Task.Delay(
                TimeSpan.FromSeconds(Math.Max(0, options.CurrentValue.InitialDelaySeconds)),
                time,
                stoppingToken
            );
        }
        catch (OperationCanceledException)
        {
            return; // унтраалт
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await TickAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
            {
                // The filter lets an OperationCanceledException through only when shutdown was
                // requested. Any other tick failure, including cancellations not caused by
                // stoppingToken, is logged and the loop continues.
                logger.LogWarning(ex, InsightsMessages.PublisherTickFailed);
            }

            try
            {
                // The period is read each round and clamped to 1–300 seconds, so a zero or huge
                // CheckSeconds can neither spin nor stall the loop.
                await Task.Delay(
                    TimeSpan.FromSeconds(Math.Clamp(options.CurrentValue.CheckSeconds, 1, 300)),
                    time,
                    stoppingToken
                );
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    public async Task TickAsync(CancellationToken ct)
    {
        // The wait happens before the try, so a cancelled wait never releases a slot it did not
        // take.
        await gate.WaitAsync(ct);
        try
        {
            // A disabled link does nothing at all, not even the day-close drain.
            if (DisabledReason() != null)
                return;

            var now = time.GetUtcNow();
            if (now < backoffUntil)
                return;

            using var scope = scopes.CreateScope();
            var sp = scope.ServiceProvider;
            var db = sp.GetRequiredService<PosDbContext>();

            var fingerprint = await ComputeFingerprintAsync(
                db,
                sp.GetRequiredService<BusinessClock>(),
                ct
            );
            var builder = sp.GetRequiredService<InsightsSnapshotBuilder>();

            // Day closes go first. If one hit a transient failure, the snapshot is skipped as
            // well, because SendAsync has just started a backoff.
            if (!await DrainDayClosesAsync(db, builder, ct))
                return;
            var opts = options.CurrentValue;
            // A changed fingerprint makes the tick dirty. A dirty tick waits at least
            // MinIntervalSeconds (floor 1) since the last success, and a clean one waits the
            // heartbeat (floor 10). Example: MinIntervalSeconds 5, HeartbeatSeconds 60, last
            // success 8 s ago: a dirty tick sends, and a clean one waits another 52 s.
            var isDirty = fingerprint != lastObservedFingerprint;
            var since = lastSentAt is { } s ? now - s : TimeSpan.MaxValue;
            var heartbeat = TimeSpan.FromSeconds(Math.Max(10, opts.HeartbeatSeconds));
            var shouldSend = isDirty ? since >= TimeSpan.FromSeconds(Math.Max(1, opts.MinIntervalSeconds)) : since >= heartbeat;

            if (!shouldSend) return;
            // A clean tick within one heartbeat of a permanent refusal skips building the snapshot
            // entirely; dirty ticks still build it and are filtered by hash below.
            if (!isDirty && rejectedSnapshotHash != null && now - rejectedUntil < heartbeat) return;

            var probe = sp.GetRequiredService<InsightsSnapshotBuilder>();
            ValueTuple<InsightsLiveSnapshot, InsightsLiveExtras> liveResult;
            // Fiscal health comes from a cache refreshed at most every FiscalStatusCacheSeconds
            // (floor 10), so ticks do not probe the device each time.
            var fiscalHealth = await GetFiscalHealthAsync(sp, now, ct);
            liveResult = await probe.BuildLiveWithExtrasAsync(fiscalHealth, ct);
            var snapshot = liveResult.Item1;
            var extras = liveResult.Item2;

            var pendingState = await LoadStateAsync(db, ct);
            // Days still held as rejected are listed in the extras of each snapshot until they are
            // resent or aged out of the state.
            if (pendingState.RejectedDays is { Count: > 0 } pendingRejected)
                extras = extras with
                {
                    RejectedDayCloses = pendingRejected.Select(r => r.Date).ToList()
                };

            var bodyJson = InsightsExtras.Body(snapshot, extras);
            // The hash ignores SnapshotId and GeneratedAt (see ComputeHash), so two builds with
            // the same content compare equal even if those fields differ.
            var hash = ComputeHash(snapshot, extras);

            // Content identical to the last success is not resent until a heartbeat has passed.
            // The fingerprint is still recorded, so the next tick counts as clean.
            if (hash == lastSentSnapshotHash && since < heartbeat)
            {
                lastObservedFingerprint = fingerprint;
                return;
            }
            // Content the cloud refused permanently is likewise retried no sooner than one
            // heartbeat after the refusal.
            if (hash == rejectedSnapshotHash && now - rejectedUntil < heartbeat)
            {
                lastObservedFingerprint = fingerprint;
                return;
            }

            // A cloud refusal comes back as ok == false with its status and code; other errors
            // reach the catch in ExecuteAsync.
            var (ok, status, code) = await SendAsync<JsonObject>(
                HttpMethod.Post,
                InsightsRoutes.Snapshot,
                bodyJson,
                ct);
            // On success the refusal memory is cleared and LastSnapshotAt is persisted;
            // StatusAsync falls back to that stored value after a restart.
            if (ok)
            {
                lastSentSnapshotHash = hash;
                lastSentAt = now;
                lastObservedFingerprint = fingerprint;
                rejectedSnapshotHash = null;
                var state = await LoadStateAsync(db, ct);
                await SaveStateAsync(
                    db,
                    state with { LastSnapshotAt = now },
                    ct
                );
                await db.SaveChangesAsync(ct);
                return;
            }

            // A permanent refusal is logged only the first time for a given hash. The fingerprint
            // is recorded so that later ticks are clean and the heartbeat governs the retry.
            if (IsPermanentRejection(status, code))
            {
                if (hash != rejectedSnapshotHash)
                    logger.LogWarning(InsightsMessages.SnapshotRejected, status, code);
                lastObservedFingerprint = fingerprint;
                rejectedSnapshotHash = hash;
                rejectedUntil = now;
            }

            // Any other refusal has already started the backoff inside SendAsync. The fingerprint
            // is left stale, so the first tick after the backoff still sees the change as dirty.
            return;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Builds a cheap change marker from aggregates rather than from the snapshot itself. GroupBy(_
    /// =&gt; 1) folds each table into one aggregate row. With no matching rows, FirstOrDefaultAsync
    /// returns null and the interpolation leaves those segments empty; for example, a day with no
    /// orders gives empty count and time fields after the date.
    /// </summary>
    private static async Task<string> ComputeFingerprintAsync(
        PosDbContext db,
        BusinessClock clock,
        CancellationToken ct
    )
    {
        var day = await clock.GetBusinessDateAsync(db, ct);
        var orderAgg = await db
            .Orders.AsNoTracking()
            .Where(o => o.BusinessDate == day)
            .GroupBy(_ => 1)
            .Select(g => new
            {
                Count = g.Count(),
                Max = g.Max(o => o.UpdatedAt),
            })
            .FirstOrDefaultAsync(ct);
        var sessionAgg = await db
            .CashRegisterSessions.AsNoTracking()
            .Where(s => s.BusinessDate == day)
            .GroupBy(_ => 1)
            .Select(g => new
            {
                Count = g.Count(),
                Open = g.Count(s => s.Status == CashSessionStatus.Open),
            })
            .FirstOrDefaultAsync(ct);
        var maxSequence = await db.StockMovements.AsNoTracking().MaxAsync(m => (long?)m.Sequence, ct);
        var authMax = await db.Users.AsNoTracking().MaxAsync(u => u.LastLoginAt, ct);
        var lastClosedDay = await db.BusinessDays.AsNoTracking().MaxAsync(d => (DateOnly?)d.Date, ct);
        // A difference in any part, such as one more order, a new stock movement or a new login,
        // changes the string and makes the next TickAsync dirty.
        return $"{day:yyyy-MM-dd}:{orderAgg?.Count}:{orderAgg?.Max.UtcTicks}:{sessionAgg?.Count}:{sessionAgg?.Open}:{maxSequence}:{authMax?.UtcTicks}:{lastClosedDay}";
        }

    private async Task<InsightsFiscalHealth> GetFiscalHealthAsync(
        IServiceProvider sp,
        DateTimeOffset now,
        CancellationToken ct
    )
    {
        // The window is FiscalStatusCacheSeconds with a floor of 10. Example: with a setting of 3
        // and the last probe 7 s ago, 7 < 10, so the cached value is returned.
        if (now - fiscalRefreshedAt < TimeSpan.FromSeconds(Math.Max(10, options.CurrentValue.FiscalStatusCacheSeconds)))
        {
            return fiscalHealth;
        }
        // The timestamp is set before probing, so a failed or slow probe is not repeated until the
        // window passes.
        fiscalRefreshedAt = now;

        if (sp.GetService<IFiscalGateway>() is not { } gateway
            || !license.Has(LicenseModule.FiscalDevice))
        {
            // No gateway registered or no fiscal licence: health is reported as NotConfigured, not Error.
            return fiscalHealth = new InsightsFiscalHealth { Status = InsightsHealthStatus.NotConfigured };
        }
        try
        {
            var status = await gateway.GetStatusAsync(ct);
            // An unconfigured device reports NotConfigured whatever its health. Healthy maps to
            // Ok, Degraded to Warning and any other health to Error. A description over 200
            // characters is cut to its first 200.
            return fiscalHealth = new InsightsFiscalHealth
            {
                Status = !status.IsConfigured ? InsightsHealthStatus.NotConfigured
                    : status.Health switch
                    {
                        FiscalHealthStatus.Healthy => InsightsHealthStatus.Ok,
                        FiscalHealthStatus.Degraded => InsightsHealthStatus.Warning,
                        _ => InsightsHealthStatus.Error,
                    },
                Description = status.Description?.Length > 200 ? status.Description[..200] : status.Description,
                IsSimulator = status.IsSimulator,
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A probe that throws is cached as Error with a fixed message until the window
            // expires; cancellation still propagates.
            return fiscalHealth = new InsightsFiscalHealth { Status = InsightsHealthStatus.Error, Description = InsightsMessages.FiscalProbeFailed };
        }
        }

    /// <summary>
    /// Refusals where resending the same payload cannot help: 400, 413 or 422, or the
    /// duplicate-day-close or payload-rejected code at any status. These are remembered instead of
    /// starting backoff.
    /// </summary>
    internal static bool IsPermanentRejection(int status, string? code) =>
        status is 400 or 413 or 422
        || code == InsightsErrorCodes.DuplicateDayClose
        || code == InsightsErrorCodes.PayloadRejected;

    /// <summary>
    /// A duplicate means the cloud already holds that day, so the drain treats it like a success.
    /// </summary>
    internal static bool IsDuplicate(string? code) => code == InsightsErrorCodes.DuplicateDayClose;

    /// <summary>
    /// Sends pending day closes oldest first and persists the outcome. It returns false only when a
    /// transient failure stopped the run, and true when there was nothing to do or every queued day
    /// was settled.
    /// </summary>
    private async Task<bool> DrainDayClosesAsync(
        PosDbContext db,
        InsightsSnapshotBuilder builder,
        CancellationToken ct
    )
    {
        var state = await LoadStateAsync(db, ct);
        var latestClosed = await db
            .BusinessDays.AsNoTracking()
            .MaxAsync(d => (DateOnly?)d.Date, ct);
        // No closed business day exists yet, so nothing can be pending.
        if (latestClosed is null)
        {
            return true;
        }

        var lookback = Math.Max(1, options.CurrentValue.DayCloseLookbackDays);
        // The floor is the last sent date or, before any send, the latest closed day minus
        // DayCloseLookbackDays (at least 1). Example: latest closed day D, lookback 3, nothing
        // sent: D-2, D-1 and D become candidates.
        var floor = state.LastDayCloseSentDate
            ?? latestClosed.Value.AddDays(-lookback);
        var rejected = state.RejectedDays
            .Select(r => r.Date)
            .ToHashSet();
        // Candidates join the persisted queue, so days left by an earlier transient failure or by
        // ResendRejectedAsync are kept. The hash set drops duplicates, and days marked rejected
        // are not re-added.
        var queued = state.DayCloseQueue.ToHashSet();
        var newDays = await db
            .BusinessDays.AsNoTracking()
            .Where(d => d.Date > floor)
            .Select(d => d.Date)
            .ToListAsync(ct);
        foreach (var day in newDays)
        {
            if (!rejected.Contains(day))
            {
                queued.Add(day);
            }
        }
        if (queued.Count == 0)
        {
            return true;
        }

        // This copy is written back. Settled days are removed from it, and after a break the
        // unsent days stay in it for a later tick.
        var queue = queued.Order().ToList();
        var advance = state.LastDayCloseSentDate;
        var allSucceeded = true;
        var newlyRejected = new List<InsightsRejectedDay>();
        // Oldest first, so a transient failure halts at the earliest unsent day.
        foreach (var day in queued.Order())
        {
            var built = await builder.BuildDayCloseWithExtrasAsync(day, ct);
            // A day the builder cannot produce is dropped from the queue without a send and
            // without moving the sent date.
            if (built == null)
            {
                queue.Remove(day);
                continue;
            }

            var (body, extras) = built.Value;
            var (ok, status, code) = await SendAsync<JsonObject>(
                HttpMethod.Post,
                InsightsRoutes.DayClose,
                InsightsExtras.Body(body, extras),
                ct);

            // advance becomes the later of itself and this day, so resending an older day never
            // pulls LastDayCloseSentDate back.
            if (ok || IsDuplicate(code))
            {
                queue.Remove(day);
                lastDayCloseSentAt = time.GetUtcNow();
                advance = advance is { } sentDate && sentDate > day ? sentDate : day;
                // A duplicate is still logged and recorded as a security event with the cloud
                // status and code.
                if (!ok)
                {
                    logger.LogWarning(InsightsMessages.DayCloseDuplicate, day, status, code);
                    db.AddSecurityEvent(
                        "INSIGHTS_DAYCLOSE_REJECTED",
                        "info",
                        day.ToString("yyyy-MM-dd"),
                        new { code, status }
                    );
                }
            }
            else if (IsPermanentRejection(status, code))
            {
                // The day leaves the queue and is recorded with its status, code and refusal time,
                // and the drain continues with later days.
                queue.Remove(day);
                newlyRejected.Add(new InsightsRejectedDay(day, status, code, time.GetUtcNow()));
                logger.LogWarning(InsightsMessages.DayCloseRejected, day, status, code);
                db.AddSecurityEvent(
                    "INSIGHTS_DAYCLOSE_REJECTED",
                    "info",
                    day.ToString("yyyy-MM-dd"),
                    new { code, status }
                );
            }
            else
            {
                // A transient failure ends the run; SendAsync has already set the backoff, and the
                // remaining days stay queued.
                allSucceeded = false;
                break;
            }
        }

        // State is reloaded before writing, and only the queue, sent date and rejected list are
        // replaced, so other fields such as LastSnapshotAt stay as stored.
        var freshState = await LoadStateAsync(db, ct);
        var newFloor = advance ?? latestClosed.Value.AddDays(-lookback);
        var keepFrom = time.GetUtcNow().AddDays(-RejectedKeepDays);
        // A newly refused day replaces any older entry for the same date. Entries are kept while
        // their date is after the new floor or they were refused within RejectedKeepDays days.
        // Example: a day at or before the floor that was refused 61 days ago is dropped, while one
        // refused yesterday stays.
        var keptRejected = freshState.RejectedDays
            .Where(r => newlyRejected.All(n => n.Date != r.Date))
            .Concat(newlyRejected)
            .Where(r => r.Date > newFloor || r.RejectedAt >= keepFrom)
            .OrderBy(r => r.Date)
            .ToList();

        await SaveStateAsync(
            db,
            freshState with
            {
                DayCloseQueue = queue,
                LastDayCloseSentDate = advance,
                RejectedDays = keptRejected,
            },
            ct
        );
        await db.SaveChangesAsync(ct);
        // Clearing the fingerprint makes the next snapshot decision dirty, so the new rejected
        // days reach the cloud in the extras.
        if (newlyRejected.Count > 0)
        {
            lastObservedFingerprint = null;
        }
        return allSucceeded;
        }

    /// <summary>
    /// Moves every rejected day back into the queue, clears the rejected list and records a
    /// security event naming the requester, saving through the caller's context. The gate is
    /// released before TickAsync because the semaphore has one slot and TickAsync takes it itself.
    /// It returns the distinct days moved, in order, or an empty list without touching state.
    /// </summary>
    public async Task<IReadOnlyList<DateOnly>> ResendRejectedAsync(
        PosDbContext db,
        string? requestedBy,
        CancellationToken ct
    )
    {
        await gate.WaitAsync(ct);
        List<DateOnly> days;
        try
        {
            var state = await LoadStateAsync(db, ct);
            days = state.RejectedDays.Select(r => r.Date).Distinct().Order().ToList();
            if (days.Count == 0)
            {
                return days;
            }
            await SaveStateAsync(
                db,
                state with
                {
                    RejectedDays = [],
                    DayCloseQueue = state
                        .DayCloseQueue.Union(days)
                        .Order()
                        .ToList(),
                },
                ct
            );
            db.AddSecurityEvent(
                "INSIGHTS_DAYCLOSE_RESEND",
                "info",
                days.Count == 1 ? days[0].ToString("yyyy-MM-dd") : "multiple days",
                new { requestedBy, days = days.Select(d => d.ToString("yyyy-MM-dd")).ToList() }
            );
            await db.SaveChangesAsync(ct);
        }
        finally
        {
            gate.Release();
        }

        // The tick may still send nothing, for example when disabled or in backoff; the days then
        // wait in the queue for a later tick.
        await TickAsync(ct);
        return days;
    }

    private HttpRequestMessage Request(HttpMethod method, string route)
    {
        // A missing key surfaces as a 409 module_not_configured error, which the upload path
        // treats as transient and answers with backoff. The route's leading '/' is dropped before
        // it is appended to BaseUrl.
        var header = signer.CreateHeader(route)
            ?? throw new InsightsCloudException(
                409,
                "module_not_configured",
                InsightsMessages.ModuleNoKeys
            );
        var request = new HttpRequestMessage(method, BaseUrl + route.TrimStart('/'));
        request.Headers.TryAddWithoutValidation(Galvotec.Pos.Licensing.Client.LicenseManager.DeviceRequestHeader, header);
        return request;
    }

    private void RegisterFailure()
    {
        consecutiveFailures++;
        // The delay is RetryBaseSeconds × 2^(failures−1), with the exponent capped at 5 and the
        // result at 300 s. Example: base 10 gives 10, 20, 40, 80 and 160 s, then 300 from the
        // sixth failure on; a negative base gives no delay.
        var seconds = Math.Min(
            300,
            Math.Max(0, options.CurrentValue.RetryBaseSeconds)
                * Math.Pow(2, Math.Min(consecutiveFailures - 1, 5))
        );
        backoffUntil = time.GetUtcNow().AddSeconds(seconds);
    }

    /// <summary>
    /// A blank or non-JSON text gives (null, null); a property that is missing or not a string
    /// gives null, and messageMn is used only when message is absent.
    /// </summary>
    private static (string? Code, string? Message) ParseCloudError(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return (null, null);
        try
        {
            using var doc = JsonDocument.Parse(text);
            var code = Prop("code");
            var message = Prop("message") ?? Prop("messageMn");
            return (code, message);

            string? Prop(string name)
                => doc.RootElement.TryGetProperty(name, out var el)
                    && el.ValueKind == JsonValueKind.String
                    ? el.GetString()
                    : null;
        }
        catch (JsonException)
        {
            return (null, null);
        }
    }

    private static async Task<(string? Code, string? Message)> ReadCloudErrorAsync(
        HttpResponseMessage response,
        CancellationToken ct)
    {
        var text = await response.Content.ReadAsStringAsync(ct);
        return ParseCloudError(text);
    }

    public override void Dispose()
    {
        base.Dispose();
        gate.Dispose();
    }

    /// <summary>
    /// The owner-link operations call the throwing overload directly, so cloud errors reach the
    /// caller as InsightsCloudException and leave the backoff and refusal fields untouched.
    /// </summary>
    public async Task<InsightsLinkCodeDto> RequestLinkCodeAsync(
        string? requestedBy,
        CancellationToken ct)
        => await SendAsync<InsightsLinkCodeDto>(
            HttpMethod.Post,
            InsightsRoutes.LinkCodes,
            new InsightsLinkCodeRequest { RequestedBy = requestedBy },
            ct,
            null);

    public async Task<IReadOnlyList<InsightsLinkedOwnerDto>> ListLinksAsync(CancellationToken ct)
        => await SendAsync<List<InsightsLinkedOwnerDto>>(
            HttpMethod.Get,
            InsightsRoutes.Links,
            null,
            ct,
            null);

    /// <summary>
    /// With T = object nothing is read back. removedBy is cut to RejectedKeepDays characters and
    /// URL-escaped before it becomes the query.
    /// </summary>
    public async Task RemoveLinkAsync(Guid linkId, string? removedBy, CancellationToken ct)
        => await SendAsync<object>(
            HttpMethod.Delete,
            InsightsRoutes.Link(linkId),
            null,
            ct,
            removedBy == null ? null : "?removedBy=" + Uri.EscapeDataString(removedBy.Length > RejectedKeepDays ? removedBy[..RejectedKeepDays] : removedBy)
        );

    /// <summary>
    /// The upload form of <see cref="SendAsync{T}(HttpMethod, string, object?, CancellationToken, string?)"/>:
    /// a cloud refusal comes back as (false, status, code) instead of an exception. A refusal that
    /// is not permanent starts the backoff; a success resets it.
    /// </summary>
    private async Task<(bool Ok, int Status, string? Code)> SendAsync<T>(
        HttpMethod method,
        string route,
        object? body,
        CancellationToken ct)
    {
        try
        {
            await SendAsync<T>(method, route, body, ct, null);
            // Success resets the failure count, so the next transient failure starts again from
            // the base delay.
            consecutiveFailures = 0;
            return (true, (int)HttpStatusCode.OK, null);
        }
        catch (InsightsCloudException ex)
        {
            // Every cloud error is kept for StatusAsync, but only non-permanent ones extend the
            // backoff; exceptions of other types propagate unchanged.
            lastRejectionCode = ex.Code;
            if (!IsPermanentRejection(ex.Status, ex.Code))
                RegisterFailure();
            return (false, ex.Status, ex.Code);
        }
    }

    private async Task<T?> SendAsync<T>(
        HttpMethod method,
        string route,
        object? body,
        CancellationToken ct,
        string? query = null)
    {
        // A base URL the TLS factory does not allow fails before any request is built.
        if (!tls.IsAllowedUrl(BaseUrl))
        {
            throw new InsightsCloudException(
                409,
                "module_not_configured",
                InsightsMessages.ModuleNotConfigured
            );
        }

        using var client = http.CreateClient(HttpClientName);
        // Each call gets a fresh named client with a 20-second timeout; an expired timeout is
        // turned into the unreachable error below.
        client.Timeout = TimeSpan.FromSeconds(20);

        using var request = Request(method, route);
        if (query != null)
        {
            // The query is appended to the full URI text, so it must start with '?' and already be
            // escaped, as RemoveLinkAsync ensures.
            request.RequestUri = new Uri(request.RequestUri + query);
        }

        if (body != null)
        {
            request.Content = JsonContent.Create(body, options: PosJson.Options);
        }
        try
        {
            using var response = await client.SendAsync(request, ct);
            var responseText = await response.Content.ReadAsStringAsync(ct);
            if ((int)response.StatusCode is >= 200 and < 300)
            {
                // A 204 response or T = object returns default without parsing. A body that
                // deserializes to null, or fails to parse as T, becomes a 502 cloud_bad_response.
                if (response.StatusCode == HttpStatusCode.NoContent || typeof(T) == typeof(object))
                    return default;
                try
                {
                    var parsed = JsonSerializer.Deserialize<T>(responseText, PosJson.Options);
                    if (parsed == null)
                        throw new InsightsCloudException(
                            502,
                            "cloud_bad_response",
                            InsightsMessages.CloudOwnResponseInvalid
                        );
                    return parsed;
                }
                catch (JsonException)
                {
                    throw new InsightsCloudException(
                        502,
                            "cloud_bad_response",
                            InsightsMessages.CloudResponseInvalid
                    );
                }
            }

            // Without a code the error becomes cloud_bad_response. Without a message the text
            // names the real HTTP status: a 500 gives "Cloud error 500." while Status is 502.
            var (code, cloudMessage) = ParseCloudError(responseText);
            // Only these statuses pass through (400, 413 and 422 so the uploads can tell a permanent
            // rejection); every other cloud error is reported as 502.
            var mapped = response.StatusCode switch
            {
                HttpStatusCode.BadRequest => 400,
                HttpStatusCode.RequestEntityTooLarge => 413,
                HttpStatusCode.UnprocessableEntity => 422,
                HttpStatusCode.NotFound => 404,
                HttpStatusCode.Forbidden => 403,
                HttpStatusCode.TooManyRequests => 429,
                HttpStatusCode.ServiceUnavailable => 503,
                _ => 502,
            };
            throw new InsightsCloudException(
                mapped,
                code ?? "cloud_bad_response",
                cloudMessage
                ?? string.Format(InsightsMessages.CloudErrorFormat, (int)response.StatusCode)
            );
        }
        catch (Exception ex) when (
            (ex is HttpRequestException || ex is TaskCanceledException)
            && !ct.IsCancellationRequested
        )
        {
            // Network failures and timeouts become 503 cloud_unreachable only while the caller's
            // token is not cancelled; a requested cancellation propagates as is. An
            // InsightsCloudException thrown inside the try does not match the filter.
            throw new InsightsCloudException(
                503,
                "cloud_unreachable",
                InsightsMessages.CloudUnreachable);
        }
    }

    /// <summary>
    /// Reads the persisted state in its own scope, and the in-memory fields without taking the
    /// gate. LastSnapshotAt prefers the in-memory success time and falls back to the stored one,
    /// for example after a restart.
    /// </summary>
    public async Task<OwnerLinkStatusDto> StatusAsync(CancellationToken ct)
    {
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
        var state = await LoadStateAsync(db, ct);
        var disabled = DisabledReason();
        return new OwnerLinkStatusDto(
            Enabled: disabled == null,
            DisabledReason: disabled,
            ModuleEnabled: ModuleEnabled,
            CloudBaseUrl: BaseUrl,
            LastSnapshotAt: lastSentAt ?? state.LastSnapshotAt,
            LastAttemptAt: lastDayCloseSentAt,
            LastError: lastRejectionCode,
            LastDayCloseSentDate: state.LastDayCloseSentDate,
            DayCloseQueue: state.DayCloseQueue,
            RejectedDays: state
                .RejectedDays.OrderBy(r => r.Date)
                .Select(r => new OwnerLinkRejectedDayDto(r.Date, r.Status, r.Code, r.RejectedAt))
                .ToList()
        );
    }

    /// <summary>
    /// Identity fields are blanked so that only content counts. The body is serialized with
    /// PosJson.Options, so the lowercase hex SHA-256 also depends on those settings.
    /// </summary>
    internal static string ComputeHash(
        InsightsLiveSnapshot snapshot,
        InsightsLiveExtras? extras = null)
    {
        var canonical = snapshot with
        {
            SnapshotId = Guid.Empty,
            GeneratedAt = default,
        };
        var json = InsightsExtras.Body(canonical, extras).ToJsonString(PosJson.Options);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
    }

    /// <summary>
    /// Reads without tracking; a missing row or a stored JSON null yields a fresh InsightsState
    /// with default values.
    /// </summary>
    public static async Task<InsightsState> LoadStateAsync(
        PosDbContext db,
        CancellationToken ct
    )
    {
        var setting = await db
            .IntegrationSettings.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Key == StateKey, ct);
        return setting == null
            ? new InsightsState()
            : JsonSerializer.Deserialize<InsightsState>(setting.ValueJson, StateJson)
                ?? new InsightsState();
    }

    /// <summary>
    /// Looks the row up with tracking so that Set on an existing row gets saved. It only stages the
    /// change, and every caller in this class follows with SaveChangesAsync. Timestamps come from
    /// DateTimeOffset.UtcNow, not the injected TimeProvider.
    /// </summary>
    public static async Task SaveStateAsync(
        PosDbContext db,
        InsightsState state,
        CancellationToken ct
    )
    {
        var json = JsonSerializer.Serialize(state, StateJson);
        var setting = await db.IntegrationSettings.FirstOrDefaultAsync(s => s.Key == StateKey, ct);
        if (setting == null)
        {
            db.IntegrationSettings.Add(
                new IntegrationSetting(StateKey, json, DateTimeOffset.UtcNow, "server")
            );
        }
        else
        {
            setting.Set(json, DateTimeOffset.UtcNow, "server");
        }
    }
}
