using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services.Update;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Desktop.Services.Api;

/// <summary>
/// Plumbing of <see cref="PosApiClient"/>: the fields the constructor in PosApiClient.ReservationsAndSupport.cs fills,
/// the per-call deadlines, query-string helpers and the typed request helpers (GET/POST/PUT/PATCH,
/// "try" variants that turn a missing endpoint into null, feature and version guards). Every helper
/// ends in <see cref="SendCoreAsync(HttpMethod, string, object?, string?, bool, TimeSpan?, Action{HttpRequestMessage}?, CancellationToken, IdempotencyToken?, bool)"/>,
/// the single HTTP path (PosApiClient.Http.cs).
/// </summary>
public sealed partial class PosApiClient
{
    // ---------------- state (filled by the constructor) ----------------
    private readonly HttpClient _http;
    private readonly ISettingsStore _settings;
    private readonly ISessionContext _session;
    private readonly IConnectionMonitor _monitor;
    private readonly ILogger<PosApiClient> _log;
    private readonly IClientCompatibility? _compatibility;
    private readonly IUpdateProgressSignal? _updateSignal;
    private readonly ServerFeatures _features;
    /// <summary>Backing value of FiscalPreferWaitSeconds (seconds the server may hold a fiscal call).</summary>
    private static int _fiscalPreferWaitSeconds = 25;

    private ILogger<PosApiClient> _logger => _log;

    /// <summary>
    /// Device credentials sent with calls marked attachDevice (payments, print jobs, staff-less
    /// calls). Set by the host after construction; when null those calls go without device headers.
    /// </summary>
    public IDeviceCredentialStore? DeviceCredentials { get; set; }

    // ---------------- deadlines ----------------
    /// <summary>Default per-request deadline (also the PIN login deadline).</summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);
    /// <summary>Binary (image) reads.</summary>
    private static readonly TimeSpan BinaryTimeout = TimeSpan.FromSeconds(30);
    /// <summary>Unauthenticated setup / OTP calls.</summary>
    private static readonly TimeSpan SetupTimeout = TimeSpan.FromSeconds(45);
    /// <summary>Trial start (the server talks to the licence service).</summary>
    private static readonly TimeSpan TrialStartTimeout = TimeSpan.FromSeconds(120);
    /// <summary>Customer display media upload / download.</summary>
    private static readonly TimeSpan MediaTimeout = TimeSpan.FromMinutes(5);
    /// <summary>Short settings reads.</summary>
    private static readonly TimeSpan SettingsTimeout = TimeSpan.FromSeconds(20);
    /// <summary>Connection settings calls (fiscal device, cloud backup).</summary>
    private static readonly TimeSpan ConnectionSettingsTimeout = TimeSpan.FromSeconds(60);
    /// <summary>Loyalty provider calls.</summary>
    private static readonly TimeSpan LoyaltyTimeout = TimeSpan.FromSeconds(30);
    /// <summary>Long report reads.</summary>
    private static readonly TimeSpan ReportTimeout = TimeSpan.FromSeconds(90);
    /// <summary>Fiscal cancel / return / reconciliation (the server waits on the device).</summary>
    private static readonly TimeSpan FiscalCancelTimeout = TimeSpan.FromSeconds(150);
    /// <summary>Payments and voids (fiscal device round trip).</summary>
    private static readonly TimeSpan PaymentTimeout = TimeSpan.FromSeconds(120);

    /// <summary>Rows asked per account statement page (the server default of 100 is too small for a month).</summary>
    private const int StatementPageSize = 500;

    // ---------------- formats, header and query keys ----------------
    private const string DateFormat = "yyyy-MM-dd";
    private const string DateOnlyFormat = "yyyy-MM-dd";
    private const string BoolTrue = "true";
    /// <summary>Value prefix of the fiscal wait preference (RFC 7240 <c>Prefer: wait=N</c>, read by the server's RequestWait).</summary>
    private const string PreferWaitPrefix = "wait=";

    /// <summary>Header names.</summary>
    private static class HeaderKeys
    {
        /// <summary>The header that carries the fiscal wait preference.</summary>
        public const string Prefer = PosApi.PreferHeader;
    }

    /// <summary>Query keys.</summary>
    private static class QueryKeys
    {
        public const string From = "from";
        public const string To = "to";
        public const string Slug = "slug";
        public const string CategoryId = "categoryId";
        public const string FromHour = "fromHour";
        public const string ToHour = "toHour";
    }

    /// <summary>Optional server features, keyed by the server version that introduced them.</summary>
    private static class FeatureKeys
    {
        public const string CashOps = ServerFeatures.V1014;
        public const string CupLabels = ServerFeatures.V1019;
    }

    /// <summary>Labels the wrapped calls are logged under.</summary>
    private static class OperationRuleCode
    {
        public const string DeliveryPrint = "delivery.print";
        public const string DeliveryTicketStatus = "delivery.ticket-status";
        public const string StockSetupState = "stock.setup-state";
    }

    // ---- route names used by PosApiClient.DeliveryLoyaltyStock.cs / .SetMenusPreOrders.cs ----
    private const string DeliveryTicketReprintPath = PosApi.Routes.PrintingDeliveryTicketReprintTemplate;
    private const string DeliveryTicketStatusPath = PosApi.Routes.PrintingDeliveryTicketStatusTemplate;
    private const string LicenseStatusPath = PosApi.Routes.LicenseStatus;
    private const string LicenseActivatePath = PosApi.Routes.LicenseActivate;
    private const string LicenseRefreshPath = PosApi.Routes.LicenseRefresh;
    private const string LicenseOfflineChallengePath = PosApi.Routes.LicenseOfflineChallenge;
    private const string LicenseApplyOfflinePath = PosApi.Routes.LicenseOfflineApply;
    private const string DeliveryStatusPath = PosApi.Routes.DeliveryStatus;
    private const string DeliveryOrdersPath = PosApi.Routes.DeliveryOrders;
    private const string DeliveryAcceptSuffix = "/accept";
    private const string DeliveryRejectSuffix = "/reject";
    private const string DeliveryCancelSuffix = "/cancel";
    private const string DeliveryAssignCourierSuffix = "/assign-courier";
    private const string DeliverySettingsPath = PosApi.Routes.DeliverySettings;
    private const string DeliveryMappingsPath = PosApi.Routes.DeliveryMenuMappings;
    private const string DeliverySyncMenuPath = PosApi.Routes.DeliveryMenuSync;
    private const string DeliveryStoreStatusPath = PosApi.Routes.DeliveryStoreStatus;
    private const string LoyaltyStatusPath = PosApi.Routes.LoyaltyStatus;
    private const string LoyaltyMembersLookupPath = PosApi.Routes.LoyaltyMemberLookup;
    private const string LoyaltyRedeemRewardPath = PosApi.Routes.LoyaltyRedeemReward;
    private const string StockItemsPath = PosApi.Routes.StockItems;
    private const string StockSetupResalePath = PosApi.Routes.StockSetupResale;
    private const string StockSetupRecipesPath = PosApi.Routes.StockSetupRecipes;
    private const string StockSetupStatePath = PosApi.Routes.StockSetupMenu;
    private const string QueryChannelParam = "channel";
    private const string StockItemSearchParam = "search";
    private const string StockItemIncludeInactiveParam = "includeInactive";
    private const string QueryGroupParam = "group";
    private const string QueryPageParam = "page";
    private const string QueryPageSizeParam = "pageSize";
    private const string PosSetMenusPath = PosApi.Routes.SetMenus;
    private const string PosIncludeInactiveQuery = "?includeInactive=true";
    private const string ReservationsSummaryPath = PosApi.Routes.ReservationSummary;
    private const string UntransferredPreOrdersPath = PosApi.Routes.ReservationPendingPreOrders;
    private const string OrderIdParam = "orderId";
    private const string NotificationsSummaryPath = PosApi.Routes.NotificationSummary;
    private const string ProductsAvailabilityPath = PosApi.Routes.MenuAvailability;
    private const string CustomersPath = PosApi.Routes.Customers;
    private const string OrderCustomerLabelPath = PosApi.Routes.OrderCustomerLabelTemplate;

    // ---------------- URL and query helpers ----------------
    /// <summary>Query string from key/value pairs (null values are left out).</summary>
    private static string Build(params (string Key, string? Value)[] pairs) => Query(pairs);
    private static string AppendQuery(params (string Key, string? Value)[] pairs) => Query(pairs);
    private static string ToQueryString(IEnumerable<(string Key, string? Value)> pairs) => Query(pairs.ToArray());

    private static string QueryValue(bool value) => value ? "true" : "false";
    private static string QueryValue(int value) => value.ToString(CultureInfo.InvariantCulture);
    private static string QueryValue(DateOnly value) => value.ToString(DateOnlyFormat, CultureInfo.InvariantCulture);

    private static string Iso(DateOnly value) => value.ToString(DateOnlyFormat, CultureInfo.InvariantCulture);
    private static string? Iso(DateOnly? value) => value is { } v ? Iso(v) : null;

    /// <summary>Payments ask the server to wait for the fiscal device as long as FiscalPreferWaitSeconds.</summary>
    private static void ConfigurePaymentRequest(HttpRequestMessage r) => AddFiscalWaitPreference(r);

    // ---------------- typed helpers ----------------
    private Task<T> GetAsync<T>(string path, CancellationToken ct = default)
        => SendAsync<T>(HttpMethod.Get, path, ct: ct);

    /// <summary>POST; <paramref name="qosTimeout"/> and <paramref name="idempotencyToken"/> are the longer spellings of timeout / idem.</summary>
    private Task<T> PostAsync<T>(string path, object? body, CancellationToken ct = default, string? approvalPin = null,
        TimeSpan? timeout = null, IdempotencyToken? idem = null, TimeSpan? qosTimeout = null, IdempotencyToken? idempotencyToken = null)
        => SendAsync<T>(HttpMethod.Post, path, body, approvalPin, timeout: timeout ?? qosTimeout, ct: ct, idem: idem ?? idempotencyToken);

    /// <summary>Runs a call that needs a server from <paramref name="sinceVersion"/> on; a missing route becomes ServerUpdateRequired.</summary>
    private Task<T> PostAsync<T>(string sinceVersion, Func<Task<T>> call)
        => WithServerUpdateGuard(sinceVersion, call);

    /// <summary>Like <see cref="PostAsync{T}(string, Func{Task{T}})"/>, but a missing route yields <paramref name="fallback"/>.</summary>
    private async Task<T> PostAsync<T>(string sinceVersion, Func<Task<T>> call, T fallback)
    {
        try
        {
            return await call().ConfigureAwait(false);
        }
        catch (ApiException ex) when (ex.IsEndpointMissing)
        {
            _log.LogInformation("Endpoint {Key} missing on this server; using fallback", sinceVersion);
            return fallback;
        }
    }

    private Task<T> PutAsync<T>(string path, object? body, CancellationToken ct = default, string? approvalPin = null)
        => SendAsync<T>(HttpMethod.Put, path, body, approvalPin, ct: ct);

    private Task<T> PatchAsync<T>(string path, object? body, CancellationToken ct = default, string? approvalPin = null)
        => SendAsync<T>(HttpMethod.Patch, path, body, approvalPin, ct: ct);

    private Task<T> PostJsonAsync<T>(string path, object? body, CancellationToken ct = default, string? pin = null,
        IdempotencyToken? idem = null, TimeSpan? timeout = null)
        => SendAsync<T>(HttpMethod.Post, path, body, pin, timeout: timeout, ct: ct, idem: idem);

    private Task<T> PutJsonAsync<T>(string path, object? body, CancellationToken ct = default, string? pin = null)
        => SendAsync<T>(HttpMethod.Put, path, body, pin, ct: ct);

    /// <summary>JSON call; <paramref name="isStaff"/> false sends the device credentials instead of the staff token.</summary>
    private Task<T> SendJsonAsync<T>(HttpMethod method, string path, object? body, string? pin = null, bool isStaff = true,
        TimeSpan? timeout = null, CancellationToken ct = default)
        => SendAsync<T>(method, path, body, pin, timeout: timeout, ct: ct, isStaff: isStaff);

    private async Task SendJsonAsync(HttpMethod method, string path, object? body, string? pin = null, bool isStaff = true,
        TimeSpan? timeout = null, CancellationToken ct = default)
    {
        using var _ = await SendAsync(method, path, body, pin, timeout: timeout, ct: ct, isStaff: isStaff).ConfigureAwait(false);
    }

    /// <summary>POST with a body; the typed result.</summary>
    private Task<T> SendCoreAsync<T>(string path, object? body, CancellationToken ct, string? approvalPin = null, TimeSpan? timeout = null)
        => SendAsync<T>(HttpMethod.Post, path, body, approvalPin, timeout: timeout, ct: ct);

    private Task<T> SendCoreAsync<T>(HttpMethod method, string path, object? body, TimeSpan? timeout = null, CancellationToken ct = default)
        => SendAsync<T>(method, path, body, timeout: timeout, ct: ct);

    /// <summary>Raw response; <paramref name="requiresSucceeded"/> is always honoured (failures throw).</summary>
    private Task<HttpResponseMessage> SendRawAsync(HttpMethod method, string path, object? body, string? approvalPin,
        bool requiresSucceeded = true, TimeSpan? timeout = null, Action<HttpRequestMessage>? configure = null,
        CancellationToken ct = default, bool trackOperation = false)
        => SendCoreAsync(method, path, body, approvalPin, true, timeout ?? BinaryTimeout, configure, ct, null);

    /// <summary>Body bytes of a GET, or an empty array when the server has none (404).</summary>
    private async Task<byte[]> FetchBinaryAsync(string path, CancellationToken ct)
        => await GetBytesOrNullAsync(path, ct).ConfigureAwait(false) ?? Array.Empty<byte>();

    /// <summary>Create (POST to the collection) when <paramref name="id"/> is null, otherwise update (PUT to collection/id).</summary>
    private Task<T> UpsertAsync<T>(string collection, Guid? id, object body, CancellationToken ct)
        => id is { } key
            ? PutAsync<T>($"{collection}/{key}", body, ct)
            : PostAsync<T>(collection, body, ct);

    private Task<T> SaveAsync<T>(string collection, Guid? id, object body, CancellationToken ct) => UpsertAsync<T>(collection, id, body, ct);
    private Task<T> SaveCoreAsync<T>(string collection, Guid? id, object body, CancellationToken ct) => UpsertAsync<T>(collection, id, body, ct);

    // ---------------- "try" helpers: a missing endpoint (older server) gives null ----------------
    private async Task<T?> TrySendAsync<T>(HttpMethod method, string path, object? body, string? approvalPin, bool auth,
        TimeSpan? timeout, Action<HttpRequestMessage>? configure, CancellationToken ct, IdempotencyToken? idem)
    {
        try
        {
            return await SendAsync<T>(method, path, body, approvalPin, auth, timeout, configure, ct, idem).ConfigureAwait(false);
        }
        catch (ApiException ex) when (ex.IsEndpointMissing)
        {
            _log.LogDebug("{Method} {Path} not offered by this server", method, path);
            return default;
        }
    }

    private Task<T?> TryGetAsync<T>(string path, CancellationToken ct = default)
        => TrySendAsync<T>(HttpMethod.Get, path, null, null, true, null, null, ct, null);

    private Task<T?> TryPostAsync<T>(string path, object? body, CancellationToken ct = default, string? approvalPin = null, TimeSpan? timeout = null)
        => TrySendAsync<T>(HttpMethod.Post, path, body, approvalPin, true, timeout, null, ct, null);

    private Task<T?> TryPutAsync<T>(string path, object? body, CancellationToken ct = default, string? approvalPin = null)
        => TrySendAsync<T>(HttpMethod.Put, path, body, approvalPin, true, null, null, ct, null);

    // ---------------- guards ----------------
    /// <summary>Runs the call only when the server is known (or assumed) to offer <paramref name="feature"/>; otherwise <paramref name="fallback"/>.</summary>
    private async Task<T?> WithFeatureAsync<T>(string feature, Func<Task<T?>> call, T? fallback = default)
    {
        if (!_features.Supports(feature))
            return fallback;
        return await call().ConfigureAwait(false) ?? fallback;
    }

    /// <summary>Version-gated call: a missing route becomes ServerUpdateRequired.</summary>
    private Task<T> SinceVersionAsync<T>(string key, Func<Task<T>> call) => WithServerUpdateGuard(key, call);

    /// <summary>Version-gated call: a missing route yields <paramref name="fallback"/>.</summary>
    private Task<T> SinceVersionAsync<T>(string key, Func<Task<T>> call, T fallback) => PostAsync(key, call, fallback);

    /// <summary>Runs a call under an operation label used in the failure log.</summary>
    private async Task<T> SendWrappedAsync<T>(string ruleCode, Func<Task<T>> call)
    {
        try
        {
            return await call().ConfigureAwait(false);
        }
        catch (ApiException ex)
        {
            _log.LogInformation("{Rule} failed: {Status} {Code}", ruleCode, (int)ex.Status, ex.Code);
            throw;
        }
    }

    private Task<T> ExecuteOrderMutationAsync<T>(string key, Func<Task<T>> call) => SendWrappedAsync(key, call);

    private Task<T> RunAsync<T>(string label, Func<Task<T>> call) => SendWrappedAsync(label, call);

    /// <summary>Adds the device id/secret headers when device credentials are known.</summary>
    private void AttachDevice(HttpRequestMessage request)
    {
        if (DeviceCredentials?.Current is { } device)
        {
            request.Headers.TryAddWithoutValidation(PosApi.DeviceIdHeader, device.DeviceId.ToString());
            request.Headers.TryAddWithoutValidation(PosApi.DeviceSecretHeader, device.DeviceSecret);
        }
    }
}

public sealed partial class PosApiClient
{
    /// <summary>Fills a <c>{0}</c>/<c>{1}</c> route template with invariant formatting.</summary>
    private static string RouteOf(string template, params object[] args)
        => string.Format(CultureInfo.InvariantCulture, template, args);
}
