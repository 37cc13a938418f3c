/*
 * Keeps this branch's menu and daily reports in step with a cloud service: a background loop and
 * outside callers run passes that pull the newest menu package and then push queued business-day
 * report packages. Passes are serialized by a one-slot semaphore, and each opens its own DI scope
 * and database context. Business days signalled as closed are merged into the persisted report
 * queue. Pull and push run only when DisabledReason returns null. Branch sync state is loaded and
 * saved through BranchService around each step, and HTTP failures are recorded there as short text
 * rather than thrown.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Galvotec.Pos.Contracts.MultiBranch;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Reporting;
using Galvotec.Pos.Data;
using Galvotec.Pos.Data.Auditing;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Integration;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Realtime;
using Galvotec.Pos.Server.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Branch;

public sealed class BranchSyncService : BackgroundService
{
    public const string HttpClientName = "galvotec-branch";
    public const string MenuLatestRoute = "/api/branch/menu-package/latest";
    public const string ReportRoute = "/api/branch/report-package";
    /// <summary>
    /// Response header from which the pull reads the cloud's code for this branch, applied after
    /// every menu request.
    /// </summary>
    public const string BranchCodeHeader = "X-K16-Branch-Code";

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading for both request and
    /// response bodies.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly IServiceScopeFactory _scopes;
    private readonly ServerLicense _license;
    private readonly IBranchCloudSigner _signer;
    private readonly IHttpClientFactory _http;
    private readonly IOptionsMonitor<BranchSyncOptions> _options;
    private readonly IOptionsMonitor<LicensingOptions> _licensing;
    private readonly CloudTlsHandlerFactory _tls;
    private readonly BranchSyncSignal _signal;
    private readonly PosEventPublisher _events;
    private readonly ILogger<BranchSyncService> _logger;
    /// <summary>
    /// One slot, so SyncOnceAsync calls from the loop and from outside never overlap.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public BranchSyncService(IServiceScopeFactory scopes, ServerLicense license, IBranchCloudSigner signer,
        IHttpClientFactory http, IOptionsMonitor<BranchSyncOptions> options, IOptionsMonitor<LicensingOptions> licensing,
        CloudTlsHandlerFactory tls, BranchSyncSignal signal, PosEventPublisher events, ILogger<BranchSyncService> logger)
    {
        _scopes = scopes;
        _license = license;
        _signer = signer;
        _http = http;
        _options = options;
        _licensing = licensing;
        _tls = tls;
        _signal = signal;
        _events = events;
        _logger = logger;
    }

    /// <summary>
    /// A non-blank sync URL wins over the licensing URL, and trailing slashes collapse to exactly
    /// one. For example, "host//" becomes "host/", so CreateSigned can append a path with its
    /// leading slash removed.
    /// </summary>
    public string BaseUrl => (string.IsNullOrWhiteSpace(_options.CurrentValue.CloudBaseUrl)
        ? _licensing.CurrentValue.CloudBaseUrl
        : _options.CurrentValue.CloudBaseUrl).TrimEnd('/') + "/";

    /// <summary>
    /// Checks run in a fixed order and the first failing one is returned; null means sync is
    /// enabled. The last check treats the signer's ability to build a header for the menu route as
    /// proof that a key exists.
    /// </summary>
    public string? DisabledReason()
    {
        if (!_options.CurrentValue.Enabled) return "Şube bulut senkronizasyonu ayarlarda pasif.";
        if (!_license.Has(LicenseModule.MultiLocation)) return "Çoklu şube lisans özelliği aktif değil.";
        if (!_tls.IsAllowedUrl(BaseUrl)) return "Bulut adresi güvenli şube koruma politikasına uymuyor.";
        if (_signer.CreateHeader(MenuLatestRoute) is null) return "Bu lisans için şube imza anahtarı bulunamadı.";
        return null;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A negative initial delay is clamped to zero, and shutdown during the delay exits before
        // any pass runs.
        try { await Task.Delay(TimeSpan.FromSeconds(Math.Max(0, _options.CurrentValue.InitialDelaySeconds)), stoppingToken); }
        catch (OperationCanceledException) { return; }
        while (!stoppingToken.IsCancellationRequested)
        {
            try { await SyncOnceAsync(stoppingToken); }
            catch (Exception ex) when (ex is not OperationCanceledException || !stoppingToken.IsCancellationRequested) { _logger.LogWarning(ex, "Şube sync döngüsü denetlendi."); }
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            // PollMinutes is clamped to 1..1440, so 0 waits one minute and 5000 waits one day.
            wait.CancelAfter(TimeSpan.FromMinutes(Math.Clamp(_options.CurrentValue.PollMinutes, 1, 1440)));
            // A signal item wakes the loop early for an immediate pass, and the item itself is
            // only a wake-up because closed days are drained in SyncOnceAsync. A poll timeout
            // lands in the first catch and loops again; shutdown lands in the second and breaks.
            try { await _signal.Reader.ReadAsync(wait.Token); } catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested) { } catch (OperationCanceledException) { break; }
        }
    }

    public async Task<BranchSyncStatusDto> SyncOnceAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            using var scope = _scopes.CreateScope();
            var scopedServices = scope.ServiceProvider;
            // Stamps the scope's audit context so changes saved in this pass are attributed to the
            // branch integration user.
            IntegrationContext.Stamp(
                scopedServices.GetRequiredService<AuditContext>(),
                IntegrationContext.BranchUserId,
                "10.60.0.15",
                "galvotec-branch-sync");
            var db = scopedServices.GetRequiredService<PosDbContext>();
            var branch = scopedServices.GetRequiredService<BranchService>();
            var state = await BranchService.LoadStateAsync(db, ct);
            // The set removes duplicates and Order sorts ascending. For example, a queue of [3, 1]
            // plus drained [1, 5] becomes [1, 3, 5].
            var queued = state.ReportQueue.ToHashSet();
            foreach (var day in _signal.DrainClosedDays()) queued.Add(day);
            state = state with { ReportQueue = queued.Order().ToList() };
            // The merged queue is saved before any network call, so drained days survive a failed
            // pull or push.
            await BranchService.SaveStateAsync(db, state, ct);
            await db.SaveChangesAsync(ct);
            // Runs whenever the license has the module, even if sync is otherwise disabled.
            if (_license.Has(LicenseModule.MultiLocation)) await branch.EnsureAutomaticCodeAsync(null, ct);
            if (DisabledReason() is null)
            {
                await PullMenuAsync(db, branch, ct);
                await PushReportsAsync(db, branch, ct);
            }
            // The status returned reflects state as saved by this pass.
            return await StatusCoreAsync(db, branch, ct);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Takes no gate, so status can be read while a pass is running.
    /// </summary>
    public async Task<BranchSyncStatusDto> StatusAsync(CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var scopedServices = scope.ServiceProvider;
        return await StatusCoreAsync(
            scopedServices.GetRequiredService<PosDbContext>(),
            scopedServices.GetRequiredService<BranchService>(), ct);
    }

    private async Task<BranchSyncStatusDto> StatusCoreAsync(PosDbContext db, BranchService branch, CancellationToken ct)
    {
        var state = await BranchService.LoadStateAsync(db, ct);
        var profile = await branch.GetProfileAsync(ct);
        var disabled = DisabledReason();
        return new BranchSyncStatusDto(disabled is null, disabled, BaseUrl, state.LastPullAt, state.LastPullError,
            await branch.PendingVersionAsync(ct), state.LastReportSentDate, state.ReportQueue,
            state.LastPushAt, state.LastPushError, profile.BranchCode, profile.CodeIsAutomatic, state.CloudBranchCode);
    }

    private async Task PullMenuAsync(PosDbContext db, BranchService branch, CancellationToken ct)
    {
        var profile = await branch.GetProfileAsync(ct);
        // Asks only for packages newer than both the applied and the pending version, with no
        // pending version counting as 0. For example, applied 4 and pending 6 requests versions
        // after 6.
        var afterVersion = Math.Max(profile.LastMenuVersion, await branch.PendingVersionAsync(ct) ?? 0);
        string? error = null;
        string? latestCode = null;
        try
        {
            using var client = _http.CreateClient(HttpClientName);
            client.Timeout = TimeSpan.FromSeconds(30);
            using var request = CreateSigned(HttpMethod.Get, MenuLatestRoute,
                $"?afterPackageVersion={afterVersion}");
            using var response = await client.SendAsync(request, ct);
            // Read before the status check, so the branch code is recorded even from error
            // responses.
            if (response.Headers.TryGetValues(BranchCodeHeader, out var codes)) latestCode = codes.FirstOrDefault();
            if (response.StatusCode == HttpStatusCode.OK)
            {
                // An empty body is raised as a DomainException, so it is caught below as a
                // rejected package.
                var envelope = await response.Content.ReadFromJsonAsync<MenuPackageEnvelope>(JsonOptions, ct) ?? throw new DomainException("bad.branch.menu", "Buluttaki menü paketi okunamadı.");
                var stored = await branch.StorePendingAsync(envelope, ct);
                // Publishes the availability event only when StorePendingAsync returns a package.
                if (stored is { } package)
                {
                    var (packageId, packageVersion, createdAt) = package;
                    _logger.LogInformation("Şubeye yeni bulut menüsü indirildi (v{V}).", packageVersion);
                    await _events.BranchMenuPackageAvailable(new BranchMenuPackageAvailableEvent(
                        packageId,
                        packageVersion,
                        createdAt,
                        DateTimeOffset.UtcNow));
                }
            }
            else if (response.StatusCode != HttpStatusCode.NoContent) error = await ErrorAsync(response, ct);
        }
        catch (DomainException dex) { error = "Gelen menü paketi reddedildi: " + dex.Message; _logger.LogWarning("Şube menü paketi reddedildi: {Message}", dex.Message); }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested) { error = "Bulut menü kaynağına bağlanılamadı."; }
        // Runs after the try whatever the outcome, so a code received alongside an error is still
        // applied.
        if (latestCode is not null) await branch.EnsureAutomaticCodeAsync(latestCode, ct);
        // Reloads state instead of reusing an earlier copy. A null error clears the last pull
        // error, so 200 and 204 both count as success.
        var next = await BranchService.LoadStateAsync(db, ct);
        // When no header arrived, the previously stored cloud branch code is kept.
        await BranchService.SaveStateAsync(db, next with { LastPullAt = DateTimeOffset.UtcNow, LastPullError = error, CloudBranchCode = latestCode ?? next.CloudBranchCode }, ct);
        await db.SaveChangesAsync(ct);
    }

    private async Task PushReportsAsync(PosDbContext db, BranchService branch, CancellationToken ct)
    {
        var state = await BranchService.LoadStateAsync(db, ct);
        // With nothing sent yet, the start is the latest business day minus the lookback, at least
        // one day. For example, latest day the 10th with lookback 3 gives the 7th, queuing the 8th
        // to the 10th. With no business days, since is null and only the queue is sent.
        var since = state.LastReportSentDate
            ?? (await db.BusinessDays.AsNoTracking().OrderByDescending(business => business.Date).Select(business => (DateOnly?)business.Date).FirstOrDefaultAsync(ct))
                ?.AddDays(-Math.Max(1, _options.CurrentValue.ReportLookbackDays));
        var queued = state.ReportQueue.ToHashSet();
        if (since is { } sinceDate)
        {
            // Every business day after the start is added, so a day is sent even if no closed-day
            // signal arrived for it; the set absorbs days already queued.
            var overflow = await db.BusinessDays.AsNoTracking().Where(business => business.Date > sinceDate).Select(business => business.Date).ToListAsync(ct);
            foreach (var day in overflow) queued.Add(day);
        }
        string? error = null;
        var lastSent = state.LastReportSentDate;
        // Days are removed as they are handled, and whatever is left after a break stays queued
        // for the next pass.
        var remaining = queued.Order().ToList();
        // Ascending order makes the last-sent date move forward day by day, and a stop leaves
        // every later day untouched.
        foreach (var day in queued.Order())
        {
            var package = await branch.BuildReportPackageAsync(day, ct);
            // Status stays 0 if no response arrives, which never counts as delivered.
            var status = default(HttpStatusCode);
            string? failureCode = null;
            try
            {
                using var client = _http.CreateClient(HttpClientName);
                client.Timeout = TimeSpan.FromSeconds(30);
                using var request = CreateSigned(HttpMethod.Post, ReportRoute);
                request.Content = JsonContent.Create(package.Envelope, options: JsonOptions);
                using var response = await client.SendAsync(request, ct);
                status = response.StatusCode;
                if (!response.IsSuccessStatusCode)
                {
                    failureCode = await ErrorCodeAsync(response, ct);
                    // The already-read code is passed in, so ErrorAsync uses it instead of looking
                    // again.
                    error = await ErrorAsync(response, ct, failureCode);
                }
            }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
            {
                error = "Bulut rapor alanına bağlanılamadı.";
                // A connection failure stops the whole push, and this day and all later days
                // remain queued.
                break;
            }

            // The cloud reporting a version conflict means it already holds this package, so it
            // counts as delivered.
            var alreadyAccepted = failureCode == "conflict.version";
            var delivered = (int)status is >= 200 and < 300 || alreadyAccepted;
            // Reports the cloud rejects as invalid are also dropped from the queue and advance the
            // last-sent date so they are not resent forever; they are logged as a security event.
            var reportRejected = failureCode == "bad.branch.report" || failureCode == "bad.branch.package";
            if (delivered || reportRejected)
            {
                remaining.Remove(day);
                // The last-sent date only moves forward; delivering an older queued day never
                // lowers it. A rejected day moves it as well, or the next run queues it again.
                lastSent = lastSent is { } before && before > day ? before : day;
                if (delivered)
                {
                    // Clears an error left by an earlier rejected day in the same pass.
                    error = null;
                }
                else
                {
                    _logger.LogWarning("Şube raporu bulutta geçersiz bulundu: {Date}, {Code}", day, failureCode);
                    // The day is stored as a yyyy-MM-dd string with the failure code as details.
                    db.AddSecurityEvent("branch.report.rejected", "Şube raporu bulutta reddedildi.", day.ToString("yyyy-MM-dd"), new { failureCode });
                }
            }
            else
            {
                _logger.LogWarning("Şube raporu gönderilemedi: {Date}, {Code}", day, error);
                // Any other failure stops the push, keeping this day and all later days queued.
                break;
            }
        }
        state = await BranchService.LoadStateAsync(db, ct);
        // LastPushAt changes only when something was queued. An empty queue keeps the old time but
        // still overwrites the push error with null.
        await BranchService.SaveStateAsync(db, state with { ReportQueue = remaining, LastReportSentDate = lastSent, LastPushError = error, LastPushAt = queued.Count > 0 ? DateTimeOffset.UtcNow : state.LastPushAt }, ct);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// The signature header is built from the path alone, not the query or the body. A missing key
    /// throws InvalidOperationException.
    /// </summary>
    private HttpRequestMessage CreateSigned(HttpMethod method, string path, string? query = null)
    {
        var auth = _signer.CreateHeader(path) ?? throw new InvalidOperationException("Şube imza anahtarı bulunamadı.");
        // The leading slash is trimmed because BaseUrl ends with one, and the query is appended as
        // given.
        var request = new HttpRequestMessage(method, BaseUrl + path.TrimStart('/') + query);
        request.Headers.TryAddWithoutValidation("X-Branch-Signature", auth);
        return request;
    }

    /// <summary>
    /// Returns the string "code" property of a JSON body. Returns null for non-JSON bodies, a
    /// missing code or a non-string code.
    /// </summary>
    private static async Task<string?> ErrorCodeAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            var payload = await response.Content.ReadAsStringAsync(ct);
            using var document = JsonDocument.Parse(payload);
            return document.RootElement.TryGetProperty("code", out var codeElement) &&
                   codeElement.ValueKind == JsonValueKind.String
                ? codeElement.GetString()
                : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Builds text such as "HTTP 409 conflict.version: message". The code and message parts are
    /// left out when absent or when the body is not JSON.
    /// </summary>
    private static async Task<string> ErrorAsync(HttpResponseMessage response, CancellationToken ct, string? code = null)
    {
        string? text = null;
        try
        {
            var payload = await response.Content.ReadAsStringAsync(ct);
            using var document = JsonDocument.Parse(payload);
            if (document.RootElement.TryGetProperty("message", out var messageElement) && messageElement.ValueKind == JsonValueKind.String)
                text = messageElement.GetString();
            if (code is null &&
                document.RootElement.TryGetProperty("code", out var codeElement) &&
                codeElement.ValueKind == JsonValueKind.String)
                code = codeElement.GetString();
        }
        catch (JsonException) { }
        var message = $"HTTP {(int)response.StatusCode}"
                      + (code is null ? string.Empty : " " + code)
                      + (text is null ? string.Empty : ": " + text);
        // Capped at 300 characters so an oversized body cannot bloat the stored state.
        return message.Length > 300 ? message[..300] : message;
    }

    /// <summary>
    /// The base class stops the loop before the semaphore is disposed.
    /// </summary>
    public override void Dispose() { base.Dispose(); _gate.Dispose(); }
}
