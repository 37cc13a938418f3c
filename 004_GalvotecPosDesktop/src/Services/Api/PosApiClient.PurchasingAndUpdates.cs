/*
 * Adds the purchasing, owner-link and software-update endpoints to PosApiClient as thin wrappers.
 * Each method builds a route, sometimes by formatting an id into a template with the invariant
 * culture and appending query pairs through ToQueryString, then hands it to the shared GetAsync,
 * PostAsync, PutAsync or SendAsync helpers. Two calls keep side state: status reads pass the
 * server version to _features, which ServerSupportsAsync consults, and installing now arms
 * _updateSignal. The file also holds the static timeout values and the client identification
 * string.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Web;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Contracts.Insights;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Contracts.SystemInfo;
using Galvotec.Pos.Contracts.Update;
using Purchasing = Galvotec.Pos.Contracts.Purchasing;

namespace Galvotec.Pos.Desktop.Services.Api;

public sealed partial class PosApiClient : IMenuBoardApi, IPosApi
{
    /// <summary>
    /// Posts an empty anonymous object as the body, unlike the send, receive and revert actions
    /// below, which pass null. It also marks the call as invalidating the cache.
    /// </summary>
    public Task AckDeliveryRelayRejectionAsync(Guid deliveryOrderId, CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, StockRoutes.DeliveryRelayRejectionAck(deliveryOrderId), new { }, cancellationToken: ct, invalidatesCache: true);

    /// <summary>
    /// Formats with the invariant culture so the template is handled the same way on every machine
    /// locale; the template's {0} placeholder receives the Guid.
    /// </summary>
    private static string FormatRoute(string template, Guid id)
        => string.Format(System.Globalization.CultureInfo.InvariantCulture, template, id);

    /// <summary>
    /// With the default days value of 60, the id is formatted into PurchaseRoutes.Insight and the
    /// QDays pair carries "60".
    /// </summary>
    public Task<Contracts.Purchasing.PurchaseInsightDto> GetPurchaseInsightAsync(
        Guid stockItemId,
        int days = 60,
        CancellationToken ct = default)
        => GetAsync<Contracts.Purchasing.PurchaseInsightDto>(
            string.Format(System.Globalization.CultureInfo.InvariantCulture, PurchaseRoutes.Insight, stockItemId) + ToQueryString(new[]
            {
                (PurchaseRoutes.QDays, days.ToString()),
            }),
            ct);

    /// <summary>
    /// Filters left unset reach ToQueryString as null values. includeAll is always included, as the
    /// "True" or "False" text from bool.ToString().
    /// </summary>
    public Task<Contracts.Purchasing.PurchaseSuggestionListDto> GetPurchaseSuggestionsAsync(
        Guid? supplierId = null,
        Guid? warehouseId = null,
        int? horizonDays = null,
        bool includeAll = false,
        CancellationToken ct = default)
        => GetAsync<Contracts.Purchasing.PurchaseSuggestionListDto>(
            PurchaseRoutes.Suggestions + ToQueryString(new[]
            {
                (PurchaseRoutes.QSupplierId, supplierId?.ToString()),
                (PurchaseRoutes.QWarehouseId, warehouseId?.ToString()),
                (PurchaseRoutes.QHorizonDays, horizonDays?.ToString()),
                (PurchaseRoutes.QIncludeAll, includeAll.ToString()),
            }),
            ct);

    /// <summary>
    /// The helper deserializes into a concrete List, and the await is needed to return it as
    /// IReadOnlyList. Task&lt;List&lt;T&gt;&gt; does not convert to
    /// Task&lt;IReadOnlyList&lt;T&gt;&gt;, but the awaited List does. The optional idempotency
    /// token is passed by name to PostAsync.
    /// </summary>
    public async Task<IReadOnlyList<Contracts.Purchasing.PurchaseDraftDto>> CreatePurchaseDraftsAsync(
        Contracts.Purchasing.CreatePurchaseDraftsRequest request,
        IdempotencyToken? idem = null,
        CancellationToken ct = default)
        => await PostAsync<List<Contracts.Purchasing.PurchaseDraftDto>>(
            PurchasingRoutes.SuggestionsToDraft,
            request,
            ct,
            idempotencyToken: idem).ConfigureAwait(false);

    /// <summary>
    /// Passing no status gives the QStatus pair a null value. A given status is sent as its enum
    /// member name through ToString(). The await serves the same List to IReadOnlyList conversion
    /// as above.
    /// </summary>
    public async Task<IReadOnlyList<Contracts.Purchasing.PurchaseDraftSummaryDto>> GetPurchaseDraftsAsync(
        Contracts.Purchasing.PurchaseDraftStatus? status = null,
        CancellationToken ct = default)
        => await GetAsync<List<Contracts.Purchasing.PurchaseDraftSummaryDto>>(
            PurchaseRoutes.Drafts + ToQueryString(new[]
            {
                (PurchaseRoutes.QStatus, status?.ToString()),
            }),
            ct).ConfigureAwait(false);

    public Task<Contracts.Purchasing.PurchaseDraftDto> GetPurchaseDraftAsync(Guid id, CancellationToken ct = default)
        => GetAsync<Contracts.Purchasing.PurchaseDraftDto>(
            string.Format(System.Globalization.CultureInfo.InvariantCulture, PurchaseRoutes.DraftById, id),
            ct);

    /// <summary>
    /// The update and the fetch use the same DraftById route and differ only in HTTP verb, PUT here
    /// and GET above.
    /// </summary>
    public Task<Contracts.Purchasing.PurchaseDraftDto> UpdatePurchaseDraftAsync(
        Guid id,
        Contracts.Purchasing.UpdatePurchaseDraftRequest request,
        CancellationToken ct = default)
        => PutAsync<Contracts.Purchasing.PurchaseDraftDto>(
            string.Format(System.Globalization.CultureInfo.InvariantCulture, PurchaseRoutes.DraftById, id),
            request,
            ct);

    /// <summary>
    /// Posting and cancelling carry request bodies. Only posting accepts an idempotency token.
    /// </summary>
    public Task<Contracts.Purchasing.PurchaseDraftDto> PostPurchaseDraftAsync(
        Guid id,
        Contracts.Purchasing.PostPurchaseDraftRequest request,
        IdempotencyToken? idem = null,
        CancellationToken ct = default)
        => PostAsync<Contracts.Purchasing.PurchaseDraftDto>(
            string.Format(System.Globalization.CultureInfo.InvariantCulture, PurchaseRoutes.DraftPost, id),
            request,
            ct,
            idempotencyToken: idem);

    public Task<Contracts.Purchasing.PurchaseDraftDto> CancelPurchaseDraftAsync(
        Guid id,
        Contracts.Purchasing.CancelPurchaseDraftRequest request,
        CancellationToken ct = default)
        => PostAsync<Contracts.Purchasing.PurchaseDraftDto>(
            string.Format(System.Globalization.CultureInfo.InvariantCulture, PurchaseRoutes.DraftCancel, id),
            request,
            ct);

    /// <summary>
    /// Send, receive and revert take nothing but the id in the route, so they post a null body.
    /// </summary>
    public Task<Contracts.Purchasing.PurchaseDraftDto> SendPurchaseDraftAsync(Guid id, CancellationToken ct = default)
        => PostAsync<Contracts.Purchasing.PurchaseDraftDto>(
            string.Format(System.Globalization.CultureInfo.InvariantCulture, PurchaseRoutes.DraftSend, id),
            null,
            ct);

    public Task<Contracts.Purchasing.PurchaseDraftDto> ReceivePurchaseDraftAsync(Guid id, CancellationToken ct = default)
        => PostAsync<Contracts.Purchasing.PurchaseDraftDto>(
            string.Format(System.Globalization.CultureInfo.InvariantCulture, PurchaseRoutes.DraftReceive, id),
            null,
            ct);

    public Task<Contracts.Purchasing.PurchaseDraftDto> RevertPurchaseDraftAsync(Guid id, CancellationToken ct = default)
        => PostAsync<Contracts.Purchasing.PurchaseDraftDto>(
            string.Format(System.Globalization.CultureInfo.InvariantCulture, PurchaseRoutes.DraftRevert, id),
            null,
            ct);

    public Task<Contracts.Purchasing.PurchaseAssistantSettingsDto> GetPurchaseAssistantSettingsAsync(CancellationToken ct = default)
        => GetAsync<Contracts.Purchasing.PurchaseAssistantSettingsDto>(PurchaseRoutes.Settings, ct);

    /// <summary>
    /// Saving uses PUT on the same Settings route that the read above fetches with GET.
    /// </summary>
    public Task<Contracts.Purchasing.PurchaseAssistantSettingsDto> SavePurchaseAssistantSettingsAsync(
        Contracts.Purchasing.PurchaseAssistantSettingsRequest request,
        CancellationToken ct = default)
        => PutAsync<Contracts.Purchasing.PurchaseAssistantSettingsDto>(PurchaseRoutes.Settings, request, ct);

    public Task<OwnerLinkStatusDto> GetOwnerLinkStatusAsync(CancellationToken ct = default)
        => GetAsync<OwnerLinkStatusDto>(OwnerLinkRoutes.Status, ct);

    /// <summary>
    /// Passes an explicit 60-second TimeSpan positionally, where the other owner-link posts leave
    /// it at its default.
    /// </summary>
    public Task<OwnerLinkStatusDto> ResendOwnerDayClosesAsync(CancellationToken ct = default)
        => PostAsync<OwnerLinkStatusDto>(OwnerLinkRoutes.ResendRejected, null, ct, null, TimeSpan.FromSeconds(60));

    /// <summary>
    /// The approval PIN, which may be null, is passed through unchanged as the fourth PostAsync
    /// argument.
    /// </summary>
    public Task<OwnerLinkCodeDto> CreateOwnerLinkCodeAsync(string? approvalPin, CancellationToken ct = default)
        => PostAsync<OwnerLinkCodeDto>(OwnerLinkRoutes.Code, null, ct, approvalPin);

    /// <summary>
    /// Awaits for the same List to IReadOnlyList conversion as the draft lists.
    /// </summary>
    public async Task<IReadOnlyList<InsightsLinkedOwnerDto>> GetOwnerLinksAsync(CancellationToken ct = default)
        => await GetAsync<List<InsightsLinkedOwnerDto>>(OwnerLinkRoutes.Links, ct).ConfigureAwait(false);

    /// <summary>
    /// Issues a DELETE with no body, forwards the approval PIN and marks the cache as invalidated.
    /// </summary>
    public Task RemoveOwnerLinkAsync(Guid linkId, string? approvalPin, CancellationToken ct = default)
        => SendAsync(HttpMethod.Delete, OwnerLinkRoutes.Link(linkId), null, approvalPin, invalidatesCache: true,
            cancellationToken: ct);

    public async Task<UpdateStatusDto> GetUpdateStatusAsync(CancellationToken ct = default)
    {
        // Goes through SendAsync with every optional argument spelled out, rather than through
        // GetAsync.
        var snapshot = await SendAsync<UpdateStatusDto>(HttpMethod.Get, UpdateRoutes.Status, null, null, false, null, null, ct).ConfigureAwait(false);
        // Hands each fetched server version to _features, the same object ServerSupportsAsync
        // reads. A status poll can therefore inform later capability checks.
        _features.Observe(snapshot.ServerVersion);
        return snapshot;
    }

    public Task<UpdateStatusDto> DeferUpdateAsync(int hours, CancellationToken ct = default)
        => PostAsync<UpdateStatusDto>(UpdateRoutes.Defer, new UpdateDeferRequest { Hours = hours }, ct);

    public async Task<UpdateStatusDto> InstallUpdateNowAsync(CancellationToken ct = default)
    {
        var status = await PostAsync<UpdateStatusDto>(UpdateRoutes.InstallNow, null, ct).ConfigureAwait(false);
        // The arm call is skipped when _updateSignal is null; a status without a pending update passes null
        // version and notes rather than failing.
        _updateSignal?.Arm(status.Pending?.Version, status.Pending?.Notes);
        return status;
    }

    public Task<UpdateStatusDto> ScheduleUpdateTonightAsync(CancellationToken ct = default)
        => PostAsync<UpdateStatusDto>(UpdateRoutes.Tonight, null, ct);

    /// <summary>
    /// Posts with an explicit 45-second TimeSpan and the fifth argument set to true.
    /// UpdateCheckNowTimeout is declared below but is not the value used here.
    /// </summary>
    public Task<UpdateStatusDto> CheckUpdateNowAsync(CancellationToken ct = default)
        => SendAsync<UpdateStatusDto>(HttpMethod.Post, UpdateRoutes.CheckNow, null, null, true, TimeSpan.FromSeconds(45), null, ct);

    /// <summary>Version-gated capability check. When the server info cannot be read, the feature
    /// is treated as supported.</summary>
    public async Task<bool> ServerSupportsAsync(string minVersion, CancellationToken ct = default)
    {
        // Server info is fetched only when _features does not yet know the version. Once it is
        // known, each check is answered locally.
        if (!_features.IsKnown)
        {
            // The returned server info is discarded. Exceptions outside the four listed types,
            // including OperationCanceledException from ct, propagate to the caller.
            try { await GetServerInfoAsync(ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is ApiException or HttpRequestException or TimeoutException or System.Text.Json.JsonException)
            { return true; }
        }
        // Reached after a successful fetch or when the version was already known.
        return _features.Supports(minVersion);
    }

    private static readonly TimeSpan LongRequestTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan MediumRequestTimeout = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan VeryLongRequestTimeout = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan HeartbeatGrace = TimeSpan.FromMinutes(45);
    private static readonly TimeSpan UpdateCheckTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan HeartbeatStaleness = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan UpdateCheckNowTimeout = TimeSpan.FromSeconds(80);
    private static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan UpdateCheckIntervalFloor = TimeSpan.FromMinutes(6);
    private static readonly TimeSpan UpdateStatusPollFloor = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Unlike the fields around it, this one is a mutable static int. It is shared by every
    /// PosApiClient instance and can be changed at runtime.
    /// </summary>
    private static int pushWriteAvailable = 15;
    private static readonly TimeSpan SlowWriteTimeout = TimeSpan.FromSeconds(150);
    private static readonly TimeSpan EventRefetchTicketTtl = TimeSpan.FromSeconds(75);
    private static readonly TimeSpan ShortTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// FiscalTimeout is 300 seconds, the same five minutes as DayCloseTimeout and
    /// LongRequestTimeout.
    /// </summary>
    public static readonly TimeSpan FiscalTimeout = TimeSpan.FromSeconds(300);
    /// <summary>
    /// This relies on FiscalTimeout being declared above it in the same file. Static initializers
    /// run in textual order, so moving this line higher would copy TimeSpan.Zero.
    /// </summary>
    private static readonly TimeSpan WriteTimeout = FiscalTimeout;
    public static readonly TimeSpan DayCloseTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Evaluated once when the type is initialized, joining the component name and the running
    /// version with a slash. The version is therefore read only at that point.
    /// </summary>
    public static readonly string ClientHeaderValue = $"{UpdateComponents.Desktop}/{Services.Update.DesktopUpdateAgent.CurrentVersion()}";
}
