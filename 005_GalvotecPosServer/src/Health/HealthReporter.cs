/*
 * A background service that waits an initial delay and then, in a loop, builds a health snapshot
 * and POSTs it to the cloud with a signed device header. Each iteration first collects the
 * permission repair result, sends if reporting is enabled, and then waits the configured interval.
 * Any failure other than shutdown is stored as the last error and logged only at debug level.
 * SendOnceAsync refuses to send without a signed header or when the base URL is not allowed by the
 * TLS handler factory. Diagnose turns the last success time and last error into a readable reason.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Galvotec.Pos.Contracts.Health;
using Galvotec.Pos.Server.Branch;
using Galvotec.Pos.Server.Integration;
using Galvotec.Pos.Server.Security;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Health;

/// <summary>Okresowo wysyła podpisany raport zdrowia do chmury; błąd wysyłki zostaje tylko w logu debug i nie zatrzymuje serwera.</summary>
public sealed class HealthReporter : BackgroundService
{
    public const string HttpClientName = "galvotec-health";
    /// <summary>
    /// Serves as both the path that is signed and, with its leading slash trimmed, the relative
    /// request path.
    /// </summary>
    private const string Key = "/health/report";
    private readonly HealthSnapshotBuilder _builder;
    private readonly IBranchCloudSigner _signer;
    private readonly IHttpClientFactory _http;
    private readonly CloudTlsHandlerFactory _tls;
    private readonly IOptions<HealthOptions> _options;
    private readonly IOptions<LicensingOptions> _licensing;
    private readonly PermissionRepairRequester _repair;
    private readonly TimeProvider _time;
    private readonly ILogger<HealthReporter> _logger;
    private DateTimeOffset? _lastSentAt;
    private string? _lastError;
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);

    public HealthReporter(
        HealthSnapshotBuilder builder,
        IBranchCloudSigner signer,
        IHttpClientFactory http,
        CloudTlsHandlerFactory tls,
        IOptions<HealthOptions> options,
        IOptions<LicensingOptions> licensing,
        PermissionRepairRequester repair,
        TimeProvider time,
        ILogger<HealthReporter> logger)
    {
        _builder = builder;
        _signer = signer;
        _http = http;
        _tls = tls;
        _options = options;
        _licensing = licensing;
        _repair = repair;
        _time = time;
        _logger = logger;
    }

    /// <summary>Kiedy raport po raz ostatni wyszedł.</summary>
    public DateTimeOffset? LastSentAt => _lastSentAt;

    /// <summary>Powód ostatniej porażki albo null.</summary>
    public string? LastError => _lastError;

    /// <summary>Co zatrzymuje raport na ten moment, zrozumiale — albo null, gdy dzieje się normalnie.</summary>
    public string? Diagnose()
    {
        if (_lastError is not null) { return _lastError; }
        // The signer is probed only until the first successful send; a null header here means the
        // branch PIN is still unusable.
        if (!_lastSentAt.HasValue && _signer.CreateHeader(Key) is null)
        {
            return "Wciąż bez niepustego PIN-u placówki";
        }
        return null;
    }
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var opts = _options.Value;

        // The first delay is clamped to 0..3600 seconds, and a shutdown during it ends the service
        // without sending.
        try { await Task.Delay(TimeSpan.FromSeconds(Math.Clamp(opts.FirstReportDelaySeconds, 0, 3600)), _time, stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            // The repair result is collected on every iteration, even when reporting is disabled.
            _repair.CollectResult();
            if (opts.ReportEnabled)
            {
                // Only cancellation of stoppingToken ends the loop; any other
                // OperationCanceledException, such as an HTTP timeout, is recorded as the last
                // error.
                try { await SendOnceAsync(stoppingToken); }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
                catch (Exception ex) { _lastError = ex.Message; _logger.LogDebug(ex, "Raport zdrowia: błąd."); }
            }
            // The interval is clamped to 1..1440 minutes, so a configured 0 waits one minute.
            try { await Task.Delay(TimeSpan.FromMinutes(Math.Clamp(opts.ReportIntervalMinutes, 1, 1440)), _time, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Wysyła raport raz; adres spoza listy dozwolonych jest odrzucany.</summary>
    public async Task<bool> SendOnceAsync(CancellationToken ct)
    {
        var header = _signer.CreateHeader(Key);
        if (header is null) { _lastError = "Wciąż bez niepustego PIN-u placówki"; return false; }
        var opts = _options.Value;
        // A configured CloudBaseUrl takes precedence over the licensing one.
        var baseUrl = opts.CloudBaseUrl ?? _licensing.Value.CloudBaseUrl;
        if (!_tls.IsAllowedUrl(baseUrl)) { _lastError = "Adresa raportowego nie ma w allowliście kanałów"; return false; }

        var report = await _builder.BuildAsync(ct);
        using var client = _http.CreateClient(HttpClientName);
        // A trailing slash on the base is required so that "health/report" resolves to
        // .../health-exchange/health/report instead of replacing the last path segment.
        client.BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/health-exchange/");
        client.Timeout = TimeSpan.FromSeconds(30);

        using var request = new HttpRequestMessage(HttpMethod.Post, Key.TrimStart('/'))
        {
            Content = JsonContent.Create(report, options: SerializerOptions),
        };
        request.Headers.TryAddWithoutValidation(Galvotec.Pos.Licensing.Client.LicenseManager.DeviceRequestHeader, header);
        using var response = await client.SendAsync(request, ct);
        // On a non-success status, _lastSentAt keeps its previous value; exceptions from building
        // or sending propagate to the caller.
        if (!response.IsSuccessStatusCode)
        {
            _lastError = $"Chmura zwróciła {(int)response.StatusCode}";
            _logger.LogDebug("Raport zdrowia: HTTP {Status}", (int)response.StatusCode);
            return false;
        }
        // A success clears the last error, so Diagnose returns null again.
        _lastSentAt = _time.GetUtcNow();
        _lastError = null;
        return true;
    }
}
