/*
 * Sends every REST call of the POS client through one core path, SendCoreAsync. That path builds
 * the request with its standard headers, session token, approval PIN, idempotency key and JSON
 * body. It applies a timeout linked to the caller's token, reports connection health and server
 * version headers, and turns non-success statuses into ApiException. The typed SendAsync reads the
 * JSON body, and the untyped SendAsync buffers the body and hands the response to its caller. The
 * remaining methods are endpoint helpers built on these, and GetBytesOrNullAsync maps a not-found
 * answer to null.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Reports;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Desktop.Services.Api;

/// <summary>
/// <see cref="IPosApi"/>'ın REST implementasyonu.
/// </summary>
public sealed partial class PosApiClient : IMenuBoardApi, IPosApi
{
    /// <summary>
    /// Uses BinaryTimeout instead of the default. The configure delegate adds a second Accept value
    /// after the default one that SendCoreAsync always adds.
    /// </summary>
    private async Task<byte[]?> GetBytesOrNullAsync(string path, CancellationToken ct)
    {
        try
        {
            using HttpResponseMessage res = await SendCoreAsync(HttpMethod.Get, path, null, null, true, BinaryTimeout, delegate(HttpRequestMessage r)
            {
                r.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(baa.gaz.BqT()));
            }, ct, null, notFoundIsEmpty: true).ConfigureAwait(continueOnCapturedContext: false);
            // Because SendCoreAsync reads only the headers, the body is still streaming here and
            // is read in full under ct alone, not under the send timeout.
            return await res.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
        }
        catch (ApiException ex) when (ex.IsNotFound)
        {
            return null;
        }
    }

    public async Task<ReservationPreOrderDto?> GetReservationPreOrderAsync(Guid reservationId, CancellationToken ct = default(CancellationToken))
    {
        using HttpResponseMessage res = await SendCoreAsync(HttpMethod.Get, Galvotec.Pos.Contracts.PosApi.Routes.ReservationPreOrder(reservationId), null, null, auth: true, null, null, ct, null).ConfigureAwait(continueOnCapturedContext: false);
        // 204 is a success status, so SendCoreAsync returns it rather than throwing, and it means
        // the reservation has no pre-order.
        if (res.StatusCode == HttpStatusCode.NoContent)
        {
            return null;
        }

        // Any other success body is deserialized; a JSON null body also yields null.
        return await res.Content.ReadFromJsonAsync<ReservationPreOrderDto>(Galvotec.Pos.Contracts.PosJson.Options, ct).ConfigureAwait(continueOnCapturedContext: false);
    }

    public async Task<PagedResult<CustomerSummaryDto>> SearchCustomersAsync(string term, bool withBalance, CancellationToken ct = default(CancellationToken))
    {
        // A null term is searched as an empty string.
        string trimmed = (term ?? string.Empty).Trim();
        string digits = new string(trimmed.Where(char.IsDigit).ToArray());
        // A term is searched under the phone-style parameter when it has at least 7 digits and at
        // most 3 non-digit, non-whitespace characters. "0532 123 45 67" has 11 digits and 11
        // characters, so it qualifies. "Ali 5551234" has 7 digits and 10 characters, so it also
        // qualifies, since 10 - 3 = 7. Any other term goes under the name-style parameter.
        // CustomerSummaryDto carries no blacklist flag, so the server's own search filter is the
        // only one applied to the result.
        return await GetAsync<PagedResult<CustomerSummaryDto>>(baa.gaz.Vq() + Query(new (string, string)[4]
        {
            (digits.Length >= 7 && digits.Length >= trimmed.Count((char c) => !char.IsWhiteSpace(c)) - 3) ? new ValueTuple<string, string>(baa.gaz.axx(), trimmed) : new ValueTuple<string, string>(baa.gaz.aZU(), trimmed),
            new ValueTuple<string, string>(baa.gaz.Brb(), baa.gaz.axV()),
            new ValueTuple<string, string>(baa.gaz.BrC(), withBalance ? baa.gaz.axV() : null!),
            new ValueTuple<string, string>(baa.gaz.aZr(), 200.ToString(CultureInfo.InvariantCulture))
        }), ct);
    }

    /// <summary>
    /// Yanıt gövdesini <typeparamref name="T"/> olarak okur; gövde boşsa <see cref="ApiException"/> fırlatır.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body = null, string? approvalPin = null, bool auth = true, TimeSpan? timeout = null, Action<HttpRequestMessage>? configure = null, CancellationToken ct = default, IdempotencyToken? idem = null,
        string? pin = null, bool authenticated = true, bool attachDevice = false, bool isStaff = true, IdempotencyToken? idempotencyToken = null, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage res = await SendCoreAsync(method, path, body, pin ?? approvalPin, auth && authenticated && isStaff, timeout,
            Combine(configure, attachDevice || !isStaff), ct.CanBeCanceled ? ct : cancellationToken, idem ?? idempotencyToken).ConfigureAwait(continueOnCapturedContext: false);
        // A body that deserializes to null throws ApiException carrying the response's status,
        // which here is a success status. The aliased parameters are merged first: pin wins over
        // approvalPin, and ct is used only if it can be cancelled. The Authorization header needs
        // auth, authenticated and isStaff all true.
        return (await res.Content.ReadFromJsonAsync<T>(PosJson.Options, ct).ConfigureAwait(continueOnCapturedContext: false)) ?? throw new ApiException(res.StatusCode, baa.gaz.BRx(), baa.gaz.BRY(), null, null);
    }

    /// <summary>
    /// Untyped call returning the response (its body already buffered, so callers that ignore the
    /// result leave no open connection). Extra switches: <paramref name="onRequest"/>/<paramref name="configure"/>
    /// edit the request; <paramref name="qosTimeout"/> is the longer spelling of timeout;
    /// <paramref name="isStaff"/> false or <paramref name="attachDevice"/> add the device headers;
    /// <paramref name="throwOnMissing"/>, <paramref name="invalidatesCache"/> and <paramref name="hmacSigned"/>
    /// are accepted for the callers' intent (failures always throw; no cache or signing layer here).
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body = null, string? approvalPin = null, bool auth = true, TimeSpan? timeout = null, CancellationToken ct = default,
        Action<HttpRequestMessage>? onRequest = null, bool throwOnMissing = false, TimeSpan? qosTimeout = null, bool isStaff = true, bool attachDevice = false,
        string? pin = null, bool authenticated = true, Action<HttpRequestMessage>? configure = null, bool invalidatesCache = false, bool hmacSigned = false,
        CancellationToken cancellationToken = default, IdempotencyToken? idem = null)
    {
        // When both edits are given, onRequest runs first and configure second.
        Action<HttpRequestMessage>? edit = onRequest is null ? configure : configure is null ? onRequest : r => { onRequest(r); configure(r); };
        // ct is used only if it can be cancelled; otherwise cancellationToken applies.
        var token = ct.CanBeCanceled ? ct : cancellationToken;
        // isStaff false both drops the Authorization header and adds the device headers. timeout
        // wins over qosTimeout.
        HttpResponseMessage res = await SendCoreAsync(method, path, body, pin ?? approvalPin, auth && authenticated && isStaff, timeout ?? qosTimeout,
            Combine(edit, attachDevice || !isStaff), token, idem).ConfigureAwait(continueOnCapturedContext: false);
        // The body is read into memory before returning, so the connection is released even if the
        // caller never reads it. The caller still owns and disposes the response.
        await res.Content.LoadIntoBufferAsync().ConfigureAwait(continueOnCapturedContext: false);
        return res;
    }

    /// <summary>
    /// Device headers are attached before the caller's edit, so the edit sees them and can change
    /// them.
    /// </summary>
    private Action<HttpRequestMessage>? Combine(Action<HttpRequestMessage>? configure, bool attachDevice)
        => !attachDevice ? configure : r => { AttachDevice(r); configure?.Invoke(r); };

    /// <summary>
    /// Tek HTTP yolu: başlıklar, zaman aşımı, bağlantı durumu bildirimi ve <see cref="ApiException"/> dönüşümü.
    /// </summary>
    private async Task<HttpResponseMessage> SendCoreAsync(HttpMethod method, string path, object? body = null, string? approvalPin = null, bool auth = true, TimeSpan? timeout = null, Action<HttpRequestMessage>? configure = null, CancellationToken ct = default, IdempotencyToken? idem = null, bool notFoundIsEmpty = false)
    {
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source is disposed when this method returns, so the timeout covers only
        // sending and receiving headers, not later body reads.
        linked.CancelAfter(timeout ?? DefaultTimeout);
        using HttpRequestMessage request = new HttpRequestMessage(method, Url(path));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(baa.gaz.BRZ()));
        request.Headers.TryAddWithoutValidation(baa.gaz.Brc(), ClientHeaderValue);
        if (auth)
        {
            // With no session token the request goes out without an Authorization header; no error
            // is raised here.
            string accessToken = _session.AccessToken;
            if (accessToken != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue(baa.gaz.BrD(), accessToken);
            }
        }

        // A null or empty PIN adds no header.
        if (!string.IsNullOrEmpty(approvalPin))
        {
            request.Headers.TryAddWithoutValidation(baa.gaz.Brd(), approvalPin);
        }

        if (idem != null)
        {
            request.Headers.TryAddWithoutValidation(baa.gaz.BrE(), idem.Key);
        }

        if (body != null)
        {
            // Serializing by the runtime type writes members of a derived type, not just those of
            // the declared object parameter.
            request.Content = JsonContent.Create(body, body.GetType(), null, options: PosJson.Options);
        }

        // The configure delegate runs after all standard headers and the body are set, so it can
        // add to or replace them.
        configure?.Invoke(request);
        HttpResponseMessage resp;
        try
        {
            resp = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(continueOnCapturedContext: false);
        }
        catch (HttpRequestException ex)
        {
            // On a transport failure the feature state is invalidated, the monitor and log are
            // told, and the original exception is rethrown.
            _features.Invalidate();
            _monitor.ReportApiFailure(ex);
            _log.LogWarning(baa.gaz.Bre(), method, path, ex.HttpRequestError);
            throw;
        }
        catch (OperationCanceledException cancelled) when (!ct.IsCancellationRequested)
        {
            _features.Invalidate();
            _monitor.ReportApiFailure(cancelled);
            _log.LogWarning(baa.gaz.BrF(), method, path);
            throw new TimeoutException(baa.gaz.BRz(), cancelled);
        }

        // Success here means the server answered at all, so error statuses are also reported as a
        // working connection.
        _monitor.ReportApiSuccess();
        // The compatibility reporter is optional, and only the first header value is passed on.
        if (_compatibility != null && resp.Headers.TryGetValues(baa.gaz.Brf(), out IEnumerable<string>? values))
        {
            _compatibility.Report(values.FirstOrDefault());
        }

        if (resp.Headers.TryGetValues(baa.gaz.BrG(), out IEnumerable<string>? sversionColl))
        {
            _features.Observe(sversionColl.FirstOrDefault());
        }

        // A replay is marked only on a success status whose replay header holds the expected
        // value, compared ignoring case.
        if (idem != null && resp.IsSuccessStatusCode && resp.Headers.TryGetValues(baa.gaz.Brg(), out IEnumerable<string>? iv) && iv.Any((string v) => string.Equals(v, baa.gaz.axV(), StringComparison.OrdinalIgnoreCase)))
        {
            idem.MarkReplayed();
            _log.LogInformation(baa.gaz.BrH(), method, path);
        }

        // 304 Not Modified is returned as a normal response, not an error.
        if (!resp.IsSuccessStatusCode && resp.StatusCode != HttpStatusCode.NotModified)
        {
            using HttpResponseMessage failedResponse = resp;
            // The error body is read under the caller's ct, not the linked timeout token.
            ApiException apiException = await ApiException.FromResponseAsync(resp, ct).ConfigureAwait(continueOnCapturedContext: false);
            // notFoundIsEmpty changes only the log level; the exception below is still thrown.
            if (notFoundIsEmpty && apiException.IsNotFound)
            {
                _log.LogDebug(baa.gaz.Brh(), method, path);
            }
            else
            {
                _log.LogInformation(baa.gaz.BrI(), (int)apiException.Status, apiException.Code, method, path, apiException.TraceId);
            }

            // A maintenance error for an update invalidates feature state and, when an update
            // signal exists, passes on the version the server reported.
            if (apiException.IsUpdateMaintenance)
            {
                _features.Invalidate();
                _updateSignal?.ReportMaintenance(apiException.UpdateVersion);
            }

            throw apiException;
        }

        // The response is returned unbuffered and owned by the caller, who must dispose it.
        return resp;
    }
}
