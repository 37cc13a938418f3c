/*
 * Exposes the server's reservation, store-settings, PIN login, support, trial/setup activation and
 * licensing-store endpoints as typed async calls over one shared HttpClient. Most methods only
 * build a route, sometimes adding a query string through Query, and hand it to GetAsync,
 * PostAsync, PutAsync, SendAsync or SendCoreAsync together with flags for authentication, approval
 * PIN, timeout and idempotency. PIN login skips those helpers and builds its own request. It
 * applies its own timeout, reports reachability to the connection monitor, and turns a failed
 * response into an ApiException that carries PIN attempt details. Url resolves a relative path
 * against the server URL from the current settings each time it is called, so a changed server
 * address applies to the next request. Product availability calls are wrapped in SinceVersionAsync
 * and gated on a version key.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Health;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Notifications;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Settings;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services.Update;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Desktop.Services.Api;

/// <summary>Single HttpClient; Idempotency-Key on mutations; typed ApiException; optional device headers.</summary>
public sealed partial class PosApiClient : IMenuBoardApi, IPosApi
{
    /// <summary>The server's optional-feature capability set ("nothing supported" unless supplied).</summary>
    public ServerFeatures Features => _features;

    /// <summary>
    /// The last four dependencies are optional. Compatibility, update signal and device credentials
    /// stay null when they are not supplied, while features falls back to an empty ServerFeatures.
    /// </summary>
    public PosApiClient(HttpClient http, ISettingsStore settings, ISessionContext session, IConnectionMonitor monitor, ILogger<PosApiClient> log,
        IClientCompatibility? compatibility = null, IUpdateProgressSignal? updateSignal = null, ServerFeatures? features = null,
        Galvotec.Pos.Desktop.Infrastructure.IDeviceCredentialStore? deviceCredentials = null)
    {
        DeviceCredentials = deviceCredentials;
        _updateSignal = updateSignal;
        // After this line _features is never null, so callers can read Features without a null
        // check.
        _features = features ?? new ServerFeatures(null);
        _http = http;
        // The client-wide timeout is switched off because limits are set per call instead, through
        // linked cancellation sources as in PinLoginWithAttemptsAsync or through the timeout
        // arguments. HttpClient's default of 100 s would otherwise cut off longer calls, such as
        // the two-minute support bundle download, before their own limit.
        _http.Timeout = Timeout.InfiniteTimeSpan;
        _settings = settings;
        _session = session;
        _monitor = monitor;
        _log = log;
        _compatibility = compatibility;
    }

    /// <summary>Absolute request URI under the configured server URL.</summary>
    private Uri Url(string path) =>
        new(new Uri((_settings.Current.ServerUrl ?? throw new InvalidOperationException(ClientApiRoutes.Responses.ErrorBody.server_url_missing)).TrimEnd('/') + ClientApiRoutes.ApiBase), path.TrimStart('/'));

    /// <summary>Reservations board for a calendar day.</summary>
    public async Task<IReadOnlyList<ReservationDto>> GetReservationsAsync(DateOnly date, CancellationToken ct = default) =>
        await GetAsync<List<ReservationDto>>(
            PosApi.Routes.Reservations + Query((ClientApiRoutes.QDate, date.ToString(ClientApiRoutes.DateFmt, CultureInfo.InvariantCulture))), ct).ConfigureAwait(false);

    /// <summary>One reservation with its assigned tables.</summary>
    public Task<ReservationDetailDto> GetReservationAsync(Guid id, CancellationToken ct = default) =>
        GetAsync<ReservationDetailDto>(PosApi.Routes.Reservation(id), ct);

    /// <summary>New booking (<paramref name="id"/> null) or update of an existing one.</summary>
    public Task<ReservationDto> SaveReservationAsync(Guid? id, ReservationRequest request, CancellationToken ct = default) =>
        id is { } key ? PutAsync<ReservationDto>(PosApi.Routes.Reservation(key), request, ct) : PostAsync<ReservationDto>(PosApi.Routes.Reservations, request, ct);

    /// <summary>Mark the guest as arrived.</summary>
    public Task<ReservationDto> ArriveReservationAsync(Guid id, CancellationToken ct = default) =>
        PostAsync<ReservationDto>(PosApi.Routes.Reservation(id) + ClientApiRoutes.ReservationArrive, body: null, ct);

    /// <summary>Mark no-show.</summary>
    public Task<ReservationDto> NoShowReservationAsync(Guid id, CancellationToken ct = default) =>
        PostAsync<ReservationDto>(PosApi.Routes.Reservation(id) + ClientApiRoutes.ReservationNoShow, body: null, ct);

    /// <summary>Cancel a reservation record.</summary>
    public Task<ReservationDto> CancelReservationRecordAsync(Guid id, CancellationToken ct = default) =>
        PostAsync<ReservationDto>(PosApi.Routes.Reservation(id) + ClientApiRoutes.ReservationCancel, body: null, ct);

    /// <summary>Table options for a reservation time (<paramref name="excludeId"/> ignores the booking being edited).</summary>
    public async Task<IReadOnlyList<ReservationTableOptionDto>> GetReservationAvailabilityAsync(
        DateTimeOffset at, Guid? excludeId, CancellationToken ct = default)
    {
        // The timestamp is formatted with the invariant culture, so the query text does not depend
        // on the workstation's locale. When no booking is being edited, excludeId?.ToString()
        // gives null for the exclude parameter.
        string path = PosApi.Routes.ReservationAvailability +
            Query((ClientApiRoutes.QReservedAt, at.ToString(ClientApiRoutes.TimestampFmt, CultureInfo.InvariantCulture)),
              (ClientApiRoutes.QExcludeReservation, excludeId?.ToString()));
        // The body is read as a List and returned through the read-only interface, so callers
        // cannot add to or remove from the list they receive.
        return await GetAsync<List<ReservationTableOptionDto>>(path, ct).ConfigureAwait(false);
    }

    /// <summary>Store reservation policy.</summary>
    public Task<ReservationSettingsDto> GetReservationSettingsAsync(CancellationToken ct = default) =>
        GetAsync<ReservationSettingsDto>(PosApi.Routes.ReservationSettings, ct);

    /// <summary>Update the store reservation policy.</summary>
    public Task<ReservationSettingsDto> SaveReservationSettingsAsync(ReservationSettingsRequest request, CancellationToken ct = default) =>
        PutAsync<ReservationSettingsDto>(PosApi.Routes.ReservationSettings, request, ct);

    /// <summary>Open an order; <paramref name="approvalPin"/> is sent along for approval.</summary>
    public Task<OrderDto> OpenOrderAsync(OpenOrderRequest request, string? approvalPin, IdempotencyToken? idem = null, CancellationToken ct = default) =>
        PostAsync<OrderDto>(PosApi.Routes.Orders, request, ct, approvalPin, idem: idem);

    /// <summary>Scale-barcode product encoding.</summary>
    public Task<ScaleBarcodeSettingsDto> GetScaleBarcodeSettingsAsync(CancellationToken ct = default) =>
        GetAsync<ScaleBarcodeSettingsDto>(ClientApiRoutes.ScaleBarcodeSettings, ct);

    /// <summary>Save the scale-barcode encoding.</summary>
    public Task<ScaleBarcodeSettingsDto> SaveScaleBarcodeSettingsAsync(ScaleBarcodeSettingsDto settings, CancellationToken ct = default) =>
        PutAsync<ScaleBarcodeSettingsDto>(ClientApiRoutes.ScaleBarcodeSettings, settings, ct);

    /// <summary>Security settings.</summary>
    public Task<SecuritySettingsDto> GetSecuritySettingsAsync(CancellationToken ct = default) =>
        GetAsync<SecuritySettingsDto>(ClientApiRoutes.SecuritySettings, ct);

    /// <summary>Update security settings with an approval PIN; returns the updated settings.</summary>
    public Task<SecuritySettingsDto> UpdateSecuritySettingsAsync(UpdateSecuritySettingsRequest request, string approvalPin, CancellationToken ct = default) =>
        PutAsync<SecuritySettingsDto>(ClientApiRoutes.SecuritySettings, request, ct, approvalPin);

    /// <summary>PIN login: a non-success status is thrown as an ApiException built from the problem body, with the PIN attempt details attached.</summary>
    public async Task<LoginResponse> PinLoginWithAttemptsAsync(PinLoginRequest request, CancellationToken ct = default)
    {
        // The linked source lets either the caller's token or DefaultTimeout abort the send. The
        // catch below checks ct to tell the two apart.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(DefaultTimeout);
        // Url throws InvalidOperationException before any network traffic when no server URL is
        // configured. The request is built here rather than through the shared helpers, and this
        // method sets no authorization or idempotency header on it.
        using var message = new HttpRequestMessage(HttpMethod.Post, Url(ClientApiRoutes.Login)) { Content = JsonContent.Create(request, options: PosJson.Options) };
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(ClientApiRoutes.AcceptJson));
        HttpResponseMessage response;
        try
        {
            // With ResponseHeadersRead the send completes as soon as the headers arrive. The body
            // reads below pass ct rather than timeoutCts.Token, so DefaultTimeout only bounds the
            // wait for the headers.
            response = await _http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, timeoutCts.Token).ConfigureAwait(false);
        }
        catch (HttpRequestException e)
        {
            // A transport failure, such as DNS or a refused connection, is recorded with the
            // monitor and then rethrown unchanged, so callers still see an HttpRequestException.
            _monitor.ReportApiFailure(e);
            throw;
        }
        catch (OperationCanceledException e) when (!ct.IsCancellationRequested)
        {
            _monitor.ReportApiFailure(e);
            throw new TimeoutException(ClientApiRoutes.Responses.Timeout.PinLoginTimedOut, e);
        }

        // Any HTTP response counts as reachability success, including a 401 for a wrong PIN,
        // because the server answered.
        _monitor.ReportApiSuccess();
        using (response)
        {
            if (response.IsSuccessStatusCode)
            {
                // A success body that deserializes to null, for example the literal JSON null,
                // becomes an ApiException with the empty_body code instead of a null
                // LoginResponse.
                return await response.Content.ReadFromJsonAsync<LoginResponse>(PosJson.Options, ct).ConfigureAwait(false)
                    ?? throw new ApiException(response.StatusCode, ClientApiRoutes.Responses.ErrorBody.empty_body, ClientApiRoutes.Responses.Timeout.EmptyLoginResponse, null, null);
            }

            // The problem body is parsed on a best-effort basis. Malformed JSON raises
            // JsonException and an unsupported content type raises NotSupportedException. Both
            // leave problem null, so the exception below still carries the HTTP status, with null
            // code, detail, trace ID and errors.
            PosProblemDetails? problem = null;
            try { problem = await response.Content.ReadFromJsonAsync<PosProblemDetails>(PosJson.Options, ct).ConfigureAwait(false); }
            catch (Exception e) when (e is JsonException or NotSupportedException) { }

            var apiException = new ApiException(response.StatusCode, problem?.Code, problem?.Detail, problem?.TraceId, problem?.Errors);
            // Attach receives the parsed problem, which may be null, before the exception is
            // logged and thrown. Callers therefore get any attempt details together with the
            // exception.
            PinAttemptInfo.Attach(apiException, problem);
            // Only the status, error code, login route and trace ID go to the log, at Information
            // level. The request object holding the PIN is not passed to the logger here.
            _log.LogInformation(ClientApiRoutes.Responses.Lifecycle.PinLoginFailed, (int)apiException.Status, apiException.Code, ClientApiRoutes.Login, apiException.TraceId);
            throw apiException;
        }
    }

    /// <summary>Report a device integrity observation (unauthenticated request).</summary>
    public async Task<DeviceIntegrityReportResponse> ReportDeviceIntegrityAsync(
        DeviceIntegrityReportRequest request, CancellationToken ct = default) =>
        await SendAsync<DeviceIntegrityReportResponse>(
            HttpMethod.Post, ClientApiRoutes.DeviceIntegrityReport, request, approvalPin: null,
            auth: false, configure: null, ct: ct).ConfigureAwait(false);

    /// <summary>Support health snapshot (30 s timeout).</summary>
    public Task<SupportHealthDto> GetSupportHealthAsync(CancellationToken ct = default) =>
        SendAsync<SupportHealthDto>(HttpMethod.Get, ClientApiRoutes.SupportHealth, auth: true, timeout: TimeSpan.FromSeconds(30), ct: ct);

    /// <summary>Download the support bundle with its server-provided filename, or a timestamped default.</summary>
    public async Task<(byte[] Bytes, string FileName)> GetSupportBundleAsync(CancellationToken ct = default)
    {
        // SendCoreAsync returns the raw response and the two-minute timeout replaces the usual
        // default. The using declaration disposes the response once this method returns, after the
        // body has been copied out.
        using var response = await SendCoreAsync(HttpMethod.Get, ClientApiRoutes.SupportBundle, body: null, approvalPin: null, auth: true, timeout: TimeSpan.FromMinutes(2), configure: null, ct: ct).ConfigureAwait(false);
        // The whole bundle is buffered in memory as one byte array, so its size is bounded only by
        // what the server sends.
        var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        // The filename is chosen in order of precedence: the encoded filename* parameter first,
        // then the plain filename with surrounding quotes trimmed, and otherwise a default built
        // from local time in yyyyMMdd-HHmm form with a .zip extension. If the header lacks both
        // parameters, or the header is absent, the default is used.
        var fileName = response.Content.Headers.ContentDisposition?.FileNameStar ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"') ?? $"POS-DESTEK-{DateTime.Now:yyyyMMdd-HHmm}.zip";
        return (bytes, fileName);
    }

    /// <summary>List remote support sessions.</summary>
    public async Task<IReadOnlyList<RemoteSupportSessionDto>> GetRemoteSupportSessionsAsync(CancellationToken ct = default) =>
        await GetAsync<List<RemoteSupportSessionDto>>(ClientApiRoutes.RemoteSessions, ct).ConfigureAwait(false);

    /// <summary>Request a remote support session with an approval PIN.</summary>
    public Task<RemoteSupportSessionDto> StartRemoteSupportAsync(StartRemoteSupportRequest request, string approvalPin, CancellationToken ct = default) =>
        PostAsync<RemoteSupportSessionDto>(ClientApiRoutes.RemoteSessions, request, ct, approvalPin);

    /// <summary>End a remote support session.</summary>
    public Task<RemoteSupportSessionDto> EndRemoteSupportAsync(Guid id, CancellationToken ct = default) =>
        PostAsync<RemoteSupportSessionDto>(SupportRoutes.EndRemoteSession(id), body: null, ct);

    /// <summary>End a remote support session with a reason.</summary>
    public Task<RemoteSupportSessionDto> EndRemoteSupportAsync(Guid id, string? reason, CancellationToken ct = default) =>
        PostAsync<RemoteSupportSessionDto>(SupportRoutes.EndRemoteSession(id), new EndRemoteSupportRequest { Reason = reason }, ct);

    /// <summary>Report the remote support connection details of a session.</summary>
    public Task<RemoteSupportSessionDto> ReportRemoteSupportConnectionAsync(Guid id, RemoteSupportConnectionRequest request, CancellationToken ct = default) =>
        PostAsync<RemoteSupportSessionDto>(SupportRoutes.RemoteSessionConnection(id), request, ct);

    /// <summary>Ship the client error buffer using the device headers (10 s timeout).</summary>
    public async Task ReportClientErrorsAsync(ClientErrorReportDto report, DeviceCredentials device, CancellationToken ct = default)
    {
        // auth is false, so the caller's session is not used. The device is identified by the two
        // headers added in configure instead, and the call is limited to 10 s. The response is
        // disposed without its body being read, and nothing is returned to the caller.
        using var response = await SendCoreAsync(HttpMethod.Post, ClientApiRoutes.ClientErrorReport, body: report, approvalPin: null, auth: false, timeout: TimeSpan.FromSeconds(10),
            configure: r =>
            {
                // TryAddWithoutValidation adds these custom headers without .NET's header format
                // checks. The device ID is sent in Guid.ToString's default hyphenated form.
                r.Headers.TryAddWithoutValidation(ClientApiRoutes.HeaderDeviceId, device.DeviceId.ToString());
                r.Headers.TryAddWithoutValidation(ClientApiRoutes.HeaderDeviceSecret, device.DeviceSecret);
            }, ct: ct).ConfigureAwait(false);
    }

    // ---------------- Device / activation ----------------

    /// <summary>Start the trial (unauthenticated, long timeout).</summary>
    public Task<TrialStartResultDto> StartTrialAsync(TrialStartRequestDto request, CancellationToken ct = default) =>
        SendAsync<TrialStartResultDto>(HttpMethod.Post, ClientApiRoutes.TrialStart, request, approvalPin: null, auth: false, timeout: TrialStartTimeout, ct: ct);

    /// <summary>Request a trial OTP (unauthenticated).</summary>
    public Task<TrialOtpResultDto> SendTrialOtpAsync(TrialOtpRequestDto request, CancellationToken ct = default) =>
        SendAsync<TrialOtpResultDto>(HttpMethod.Post, ClientApiRoutes.TrialOtp, request, approvalPin: null, auth: false, timeout: SetupTimeout, ct: ct);

    /// <summary>Request a trial OTP by email (unauthenticated).</summary>
    public Task<TrialOtpEmailResultDto> SendTrialOtpEmailAsync(TrialOtpEmailRequestDto request, CancellationToken ct = default) =>
        SendAsync<TrialOtpEmailResultDto>(HttpMethod.Post, ClientApiRoutes.TrialOtpEmail, request, approvalPin: null, auth: false, timeout: SetupTimeout, ct: ct);

    /// <summary>Activate the setup (unauthenticated); returns the license status.</summary>
    public Task<LicenseStatusDto> SetupActivateAsync(SetupActivateRequest request, CancellationToken ct = default) =>
        SendAsync<LicenseStatusDto>(HttpMethod.Post, ClientApiRoutes.SetupActivate, request, approvalPin: null, auth: false, timeout: SetupTimeout, ct: ct);

    /// <summary>Request the OTP for a paid license claim (unauthenticated).</summary>
    public Task<SetupClaimOtpResultDto> SendSetupClaimOtpAsync(SetupClaimOtpRequest request, CancellationToken ct = default) =>
        SendAsync<SetupClaimOtpResultDto>(HttpMethod.Post, ClientApiRoutes.SetupClaimOtp, request, approvalPin: null, auth: false, timeout: SetupTimeout, ct: ct);

    /// <summary>Verify a paid license claim (unauthenticated); returns the license status.</summary>
    public Task<LicenseStatusDto> VerifySetupClaimAsync(SetupClaimVerifyRequest request, CancellationToken ct = default) =>
        SendAsync<LicenseStatusDto>(HttpMethod.Post, ClientApiRoutes.SetupClaimVerify, request, approvalPin: null, auth: false, timeout: SetupTimeout, ct: ct);


    /// <summary>License status check (60 s timeout).</summary>
    public Task<LicenseCheckResultDto> CheckLicenseAsync(CancellationToken ct = default) =>
        SendAsync<LicenseCheckResultDto>(HttpMethod.Post, PosApi.Routes.LicenseCheck, body: new { }, approvalPin: null, auth: false, timeout: TimeSpan.FromSeconds(60), ct: ct);

    // ---------------- Licensing store ----------------

    /// <summary>Modules available to this store.</summary>
    public Task<StoreModulesDto> GetStoreModulesAsync(CancellationToken ct = default) =>
        GetAsync<StoreModulesDto>(ClientApiRoutes.LicensingModules, ct);

    /// <summary>Buy quote for a module.</summary>
    public Task<StoreQuoteDto> GetModuleQuoteAsync(LicensedModule module, CancellationToken ct = default) =>
        GetAsync<StoreQuoteDto>(ClientApiRoutes.LicensingQuote + Query((ClientApiRoutes.QModule, module.ToString())), ct);

    /// <summary>Renewal quote.</summary>
    public Task<StoreQuoteDto> GetRenewalQuoteAsync(CancellationToken ct = default) =>
        GetAsync<StoreQuoteDto>(ClientApiRoutes.LicensingRenew, ct);

    /// <summary>Edition upgrade quote.</summary>
    public Task<StoreQuoteDto> GetUpgradeQuoteAsync(string edition, CancellationToken ct = default) =>
        GetAsync<StoreQuoteDto>(ClientApiRoutes.LicensingUpgrade + Query((ClientApiRoutes.QEdition, edition.ToString(CultureInfo.InvariantCulture))), ct);


    /// <summary>Set the sold-out flag of a product (version-gated).</summary>
    public Task<ProductAvailabilityDto> SetProductAvailabilityAsync(Guid productId, bool soldOut, CancellationToken ct = default) =>
        SinceVersionAsync(ClientApiRoutes.LicensingNotificationsSummary, () => PutAsync<ProductAvailabilityDto>(PosApi.Routes.ProductAvailability(productId), new SetProductAvailabilityRequest { SoldOut = soldOut }, ct));

    /// <summary>Store-wide product availability overview, version-gated with a fallback.</summary>
    public Task<ProductAvailabilityOverviewDto> GetProductAvailabilityAsync(CancellationToken ct = default) =>
        SinceVersionAsync(ClientApiRoutes.LicensingNotificationsSummary, () => _http.GetFromJsonAsync<ProductAvailabilityOverviewDto>(Url(PosApi.Routes.MenuAvailability), PosJson.Options, ct), null!);
}
