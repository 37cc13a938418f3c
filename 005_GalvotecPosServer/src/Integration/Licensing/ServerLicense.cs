/*
 * Exposes the licence guard's status to the rest of the server and turns each failed licence,
 * module or capability check into a DomainException carrying a licensing error code. Operations
 * that need the optional LicenseManager call it first and then resynchronise through
 * SyncStatusAsync. SyncStatusAsync refreshes the guard, publishes a status-changed event only when
 * something relevant moved, and may drop hub connections when access is lost. Online checks are
 * serialised and rate-limited by a semaphore and a timestamp. The fiscal-device verdict is
 * computed from an injected device source and FiscalDevicePolicy.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Licensing.Client;
using Galvotec.Pos.Licensing.Protocol;
using Galvotec.Pos.Server.Realtime;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Realtime;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.Integration.Licensing;

// The licence texts are the licensing part's, not the server's Messages.
using Messages = Galvotec.Pos.Licensing.Messages;

public sealed class ServerLicense
{
    public const string ModeLicensed = "Licensed";

    public const string ModeDevelopment = "Development";

    /// <summary>
    /// Source of truth for the current status; every read below goes through it rather than a
    /// cached copy.
    /// </summary>
    private readonly ILicenseGuard _guard;
    /// <summary>
    /// Null when this server cannot talk to the licence manager; activation, trial, setup and
    /// refresh paths then throw or return early.
    /// </summary>
    private readonly LicenseManager? _manager;
    private readonly PosEventPublisher _events;
    private readonly ILogger<ServerLicense> _logger;
    /// <summary>
    /// Last published state; null until the first sync, which SyncStatusAsync treats as "previously
    /// accessible".
    /// </summary>
    private LicenseState? _lastState;

    private readonly HubConnectionRegistry? _hubs;
    private readonly string _mode;
    private readonly Func<(string Model, string Port)?>? _fiscalDeviceSource;

    public const string RecipeCostName = "Reçete ve maliyet";

    /// <summary>
    /// Idempotency key of the last trial that completed, compared by IsCompletedTrialRequest.
    /// </summary>
    private string? _lastTrialIdempotencyKey;
    /// <summary>
    /// Key returned by a trial signup whose local activation produced no licence; the next
    /// StartTrialAsync activates it instead of signing up again.
    /// </summary>
    private string? _pendingTrialLicenseKey;
    private StatusResponse? _cloudCommercial;
    /// <summary>
    /// Starts null, so the first SyncStatusAsync always sees a difference and publishes even if
    /// state and restriction match their defaults.
    /// </summary>
    private bool? _lastFiscalClosed;
    private bool _lastRestricted;

    public const string SetupKeyRejected = "Lisans anahtarı bu bilgisayarda etkinleştirilemedi. Anahtarı kontrol edin; sorun sürerse GALVOTEC destek hattını arayın.";

    public const string SetupClaimRejected = "Kod doğrulanamadı ya da süresi doldu. Yeni kod isteyin ya da lisans anahtarınızla devam edin.";

    /// <summary>
    /// Allows one cloud check at a time, so concurrent CheckAsync callers do not both pass the
    /// interval test.
    /// </summary>
    private readonly SemaphoreSlim _checkGate = new(1, 1);
    private DateTime _lastCheck = DateTime.MinValue;

    public static readonly TimeSpan MinCloudCheckInterval = TimeSpan.FromSeconds(10);

    private readonly string _purchaseUrlTemplate = "https://license.example/purchase?license={0}";
    /// <summary>
    /// Accessibility seen at the last published change; starts true so the first inaccessible
    /// status counts as a loss of access.
    /// </summary>
    private bool _capacityAvailable = true;

    public ServerLicense(
        ILicenseGuard guard,
        LicenseRuntime runtime,
        PosEventPublisher events,
        ILogger<ServerLicense> logger,
        LicenseManager? manager = null,
        HubConnectionRegistry? hubs = null)
    {
        _guard = guard;
        _mode = runtime.Mode;
        _manager = manager;
        _events = events;
        _logger = logger;
        _hubs = hubs;
    }

    public string Mode => _mode;

    public bool CanActivate => _manager != null;

    public LicenseStatus Current => _guard.Current;

    public OperationCapabilities Capabilities => _guard.Capabilities;

    /// <summary>Pakette bu ürün modülü var mı.</summary>
    public bool Has(LicenseModule module)
    {
        var s = _guard.Current;
        return s.IsAccessible && s.HasModule(module);
    }

    public bool IsTrial => _guard.Current.IsTrial;

    /// <summary>
    /// True when a non-trial status has a fiscal link that is neither active nor legacy; in every
    /// other case the result comes from FiscalDevice.Closed.
    /// </summary>
    public bool FiscalLinkClosed => _guard.Current is LicenseStatus { IsTrial: false } s
        && s.FiscalLink is { Active: false, Legacy: false } ? true : FiscalDevice.Closed;

    public Func<(string Model, string Port)?>? FiscalDeviceSource
    {
        get => _fiscalDeviceSource;
        init => _fiscalDeviceSource = value;
    }

    public FiscalDeviceVerdict FiscalDevice
    {
        get
        {
            var s = _guard.Current;
            // Unknown for trials, for a missing or legacy fiscal link, and when the licence lists
            // no devices, because there is nothing to evaluate against.
            if (s.IsTrial || s.FiscalLink is not { Legacy: false } || s.License?.FiscalServices?.Devices is null)
            {
                return FiscalDeviceVerdict.Unknown;
            }

            var source = FiscalDeviceSource;
            if (source is null)
            {
                return FiscalDeviceVerdict.Unknown;
            }

            (string Model, string Port)? adapter;
            // The source is caller-supplied, so any exception it throws is turned into Unknown
            // instead of reaching the caller.
            try
            {
                adapter = source();
            }
            catch (Exception)
            {
                return FiscalDeviceVerdict.Unknown;
            }

            if (adapter is not { } device)
            {
                return FiscalDeviceVerdict.Unknown;
            }

            // Uses the later of the status's evaluation time and the current UTC time, so a clock
            // set back before the last evaluation cannot move the policy check earlier.
            var now = s.EvaluatedAt is { } at && at > DateTime.UtcNow ? at : DateTime.UtcNow;
            return FiscalDevicePolicy.Evaluate(s.License.FiscalServices, device.Model, device.Port, now);
        }
    }

    public FiscalLinkState FiscalLink => _guard.Current.FiscalLink;

    public bool IsFreePlan => _guard.Current.Plan == LicensePlan.Free;

    public PlanLimits Limits => _guard.Current.Limits;

    public PackageRights? Rights => _guard.Current.License?.Rights;

    /// <summary>
    /// Needs the Inventory module first; when the licence carries no rights block, recipe cost is
    /// allowed.
    /// </summary>
    public bool RecipeCostEnabled
    {
        get
        {
            if (!Has(LicenseModule.Inventory))
            {
                return false;
            }
            var r = Rights;
            return r is null || r.RecipeCost;
        }
    }

    public void RequireRecipeCost()
    {
        RequireModule(LicenseModule.Inventory);
        if (!RecipeCostEnabled)
        {
            throw new DomainException(LicenseErrors.Forbidden,
                [$"Bu pakette \"{RecipeCostName}\" yok."]);
        }
    }

    /// <summary>
    /// Non-null only when a licence exists and it is a trial or on the free plan; the licence id
    /// fills {0} of the template, formatted with the invariant culture.
    /// </summary>
    public string? TrialPurchaseUrl => Current is { License: { } license } s && (s.IsTrial || s.Plan == LicensePlan.Free)
        ? string.Format(CultureInfo.InvariantCulture, PurchaseUrlTemplate, license.LicenseId)
        : null;

    public string PurchaseUrlTemplate
    {
        get => _purchaseUrlTemplate;
        init => _purchaseUrlTemplate = value;
    }

    public bool CanStartTrial => _manager?.CanStartTrial ?? false;

    /// <summary>
    /// Returns the manager's value on success; a network failure becomes CloudUnreachable, and any
    /// other failure becomes InvalidInput with the server message, else the error code, else a
    /// fixed text.
    /// </summary>
    public async Task<TrialOtpResponse> SendTrialOtpAsync(string phone, CancellationToken ct,
        bool? whatsAppTransferConsent = null)
    {
        var result = await RequireTrialManager().SendTrialOtpAsync(phone, ct, whatsAppTransferConsent);
        if (result.Success)
        {
            return result.Value;
        }

        if (result.IsNetworkError)
        {
            throw new DomainException(LicenseErrors.CloudUnreachable, []);
        }

        throw new DomainException(LicenseErrors.InvalidInput, [result.ErrorMessage ?? result.ErrorCode ?? "Doğrulama kodu gönderilemedi."]);
    }

    public async Task<TrialOtpEmailResponse> SendTrialOtpEmailAsync(Guid challengeId, string phone, string email,
        CancellationToken ct)
    {
        var result = await RequireTrialManager().SendTrialOtpEmailAsync(challengeId, phone, email, ct);
        if (result.Success)
        {
            return result.Value;
        }

        if (result.IsNetworkError)
        {
            throw new DomainException(LicenseErrors.CloudUnreachable, []);
        }

        throw new DomainException(LicenseErrors.InvalidInput, [result.ErrorMessage ?? result.ErrorCode ?? "Doğrulama kodu gönderilemedi."]);
    }

    /// <summary>
    /// True only for a non-blank key equal to the last completed trial's key while a licence is
    /// present, so a repeated request can be answered without signing up again.
    /// </summary>
    public bool IsCompletedTrialRequest(string idempotencyKey)
    {
        var key = idempotencyKey;
        return !string.IsNullOrWhiteSpace(key)
            && key == _lastTrialIdempotencyKey
            && _guard.Current.License is not null;
    }

    /// <summary>
    /// Has two paths. If an earlier signup left a pending licence key, only that key is activated
    /// and the signup argument is used just for its idempotency key. Otherwise a new trial is
    /// started. Either way, success records the idempotency key and resynchronises before returning
    /// the guard's status.
    /// </summary>
    public async Task<LicenseStatus> StartTrialAsync(TrialSignup signup, CancellationToken ct)
    {
        var manager = RequireTrialManager();

        var pendingKey = _pendingTrialLicenseKey;
        if (pendingKey is not null)
        {
            var retried = await manager.ActivateAsync(pendingKey, ct);
            if (retried.License is null)
            {
                // Cloud unreachability is recognised only by matching the manager's message text
                // against the catalogued message.
                throw new DomainException(
                    retried.Message == Messages.Get(LicenseMessages.CloudUnreachable)
                        ? LicenseErrors.CloudUnreachable
                        : LicenseErrors.InvalidInput,
                    [retried.Message]);
            }

            _pendingTrialLicenseKey = null;
        }
        else
        {
            var result = await manager.StartTrialAsync(signup, ct);
            if (!result.Success)
            {
                // Keeps the key only when the cloud issued one but no licence came back locally,
                // so a retry reuses it rather than requesting a second trial.
                if (result.LicenseKey is not null && result.Status?.License is null)
                {
                    _pendingTrialLicenseKey = result.LicenseKey;
                }

                if (result.IsNetworkError)
                {
                    throw new DomainException(LicenseErrors.CloudUnreachable, []);
                }

                throw new DomainException(LicenseErrors.InvalidInput,
                    [result.ErrorMessage ?? result.ErrorCode ?? "Doğrulama kodu gönderilemedi."]);
            }
        }

        _lastTrialIdempotencyKey = signup.IdempotencyKey;
        await ReevaluateAsync();

        _logger.LogInformation("Deneme başlatıldı: {Serial} envantere alındı.", _guard.Current.License?.Serial);
        return _guard.Current;
    }

    /// <summary>
    /// Requires both a manager and a device without an active licence; each case has its own
    /// NotAvailable message.
    /// </summary>
    private LicenseManager RequireTrialManager()
    {
        if (_manager is null)
        {
            throw new DomainException(LicenseErrors.NotAvailable,
                ["Deneme sınama bu bilgisayardan başlatılamıyor; bir POS istemcisinden, internet bağlıyken deneyin."]);
        }

        if (!_manager.CanStartTrial)
        {
            throw new DomainException(LicenseErrors.NotAvailable,
                ["Bu cihazda zaten etkin bir lisans var."]);
        }

        return _manager;
    }

    /// <summary>
    /// With a manager, refreshes online at most once per MinCloudCheckInterval. The timestamp is
    /// stamped before the refresh, so a call that throws still starts the interval. For example, a
    /// call four seconds after the last one returns the guard's status with CloudReached false.
    /// Without a manager, it only re-evaluates locally.
    /// </summary>
    public async Task<(LicenseStatus Status, bool CloudReached)> CheckAsync(CancellationToken ct)
    {
        if (_manager is not null)
        {
            await _checkGate.WaitAsync(ct);
            try
            {
                if (DateTime.UtcNow - _lastCheck < MinCloudCheckInterval)
                {
                    return (_guard.Current, false);
                }

                _lastCheck = DateTime.UtcNow;
                return (await RefreshOnlineAsync(ct), true);
            }
            finally
            {
                _checkGate.Release();
            }
        }
        return (await ReevaluateAsync(), false);
    }

    /// <summary>
    /// Restriction is tested first whatever the state; subscription grace gets ExpiredGrace without
    /// arguments; every other state gets OperationBlocked with the status message.
    /// </summary>
    public static DomainException LockException(LicenseStatus s) => s.State switch
    {
        _ when s.IsRestricted => new DomainException(LicenseErrors.Restricted, [s.Message]),
        LicenseState.SubscriptionGrace => new DomainException(LicenseErrors.ExpiredGrace, []),
        _ => new DomainException(LicenseErrors.OperationBlocked, [s.Message])
    };

    public void RequireOperational()
    {
        var s = _guard.Current;
        if (s.IsOperational)
        {
            return;
        }

        throw LockException(s);
    }

    /// <summary>
    /// An inaccessible licence throws the lock exception before the module is looked at, so callers
    /// see the licence problem rather than a missing module.
    /// </summary>
    public void RequireModule(LicenseModule module)
    {
        var s = _guard.Current;
        if (!s.IsAccessible)
        {
            throw LockException(s);
        }

        if (!s.HasModule(module))
        {
            throw ModuleDisabled(module);
        }
    }

    /// <summary>
    /// Free-plan users get an explicit message that the feature comes only with a full licence;
    /// other plans get just the module's display name as the argument.
    /// </summary>
    public DomainException ModuleDisabled(LicenseModule module)
    {
        if (!IsFreePlan)
        {
            return new DomainException(LicenseErrors.Forbidden, [ModuleCatalog.DisplayName(module)]);
        }

        return DomainException.WithMessage(LicenseErrors.Forbidden,
            StandardOnlyMessage(ModuleCatalog.DisplayName(module)),
            [ModuleCatalog.DisplayName(module)]);
    }

    public static string StandardOnlyMessage(string feature) => $"{feature} bu pakete dahil değil; TEK POS lisansıyla kullanılır.";

    /// <summary>
    /// A passing capability lets the call through even when the licence is not operational. A
    /// failing one throws OperationBlocked when not operational and LocalOriginOnly when
    /// operational.
    /// </summary>
    public void RequireCapability(Func<OperationCapabilities, bool> capability, string what)
    {
        var s = _guard.Current;
        if (!s.IsOperational && !capability(s.Capabilities))
        {
            throw new DomainException(LicenseErrors.OperationBlocked, [s.Message]);
        }

        if (!capability(s.Capabilities))
        {
            throw new DomainException(LicenseErrors.LocalOriginOnly, [what]);
        }
    }

    /// <summary>
    /// Returns HMAC-SHA256 of the UTF-8 purpose keyed by the module key, always 32 bytes, so
    /// different purposes yield unrelated keys from one module key. If the guard has no key, the
    /// failure is OperationBlocked when not operational and Forbidden otherwise.
    /// </summary>
    public byte[] DeriveKey(LicenseModule module, string purpose)
    {
        if (!_guard.TryGetModuleKey(module, out var moduleKey))
        {
            var s = _guard.Current;
            if (!s.IsOperational)
            {
                throw new DomainException(LicenseErrors.OperationBlocked, [s.Message]);
            }

            throw new DomainException(LicenseErrors.Forbidden, [ModuleCatalog.DisplayName(module)]);
        }

        try
        {
            return HMACSHA256.HashData(moduleKey, Encoding.UTF8.GetBytes(purpose));
        }
        finally
        {
            // Wipes the module key buffer even when hashing throws.
            CryptographicOperations.ZeroMemory(moduleKey);
        }
    }

    public DeviceRequest? CreateSignedDeviceRequest(string route) => _manager?.CreateSignedDeviceRequest(route);

    /// <summary>
    /// Re-evaluates before checking the result, so the status event goes out even when activation
    /// is rejected.
    /// </summary>
    public async Task<LicenseStatus> ActivateAsync(string key, CancellationToken ct)
    {
        var status = await RequireManager().ActivateAsync(key, ct);
        await ReevaluateAsync();

        if (!status.IsOperational)
        {
            throw new DomainException(LicenseErrors.LicenseReject, [status.Message]);
        }

        _logger.LogInformation("Lisans etkinleştirildi: {State}.", status.State);
        return _guard.Current;
    }

    /// <summary>
    /// Order matters: the manager refresh updates what the guard reads, the guard is then
    /// re-evaluated, and the commercial data is fetched last.
    /// </summary>
    public async Task<LicenseStatus> RefreshOnlineAsync(CancellationToken ct)
    {
        await RequireManager().RefreshAsync(ct);
        await ReevaluateAsync();
        await RefreshCommercialAsync(ct);
        return _guard.Current;
    }

    public StatusResponse? CloudCommercial
    {
        get => _cloudCommercial;
        set => _cloudCommercial = value;
    }

    /// <summary>
    /// A null response or any failure other than cancellation leaves the previously published
    /// commercial data in place; cancellation propagates.
    /// </summary>
    public async Task RefreshCommercialAsync(CancellationToken ct)
    {
        if (_manager is null)
        {
            return;
        }

        try
        {
            var status = await _manager.CloudStatusAsync(ct);
            if (status is not null)
            {
                CloudCommercial = status;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogInformation(ex, "Bulut ticari durumu alınamadı; yayındaki veri korundu.");
        }
    }

    /// <summary>
    /// The manager returns a tuple or null; null becomes LicenseReject, and the tuple's second and
    /// third items plus the challenge's requested days and creation time fill the DTO.
    /// </summary>
    public OfflineChallengeDto CreateOfflineChallenge(int requestedDays)
    {
        var created = RequireManager().CreateOfflineChallenge(requestedDays);
        if (created is not { } challenge)
        {
            throw new DomainException(LicenseErrors.LicenseReject,
                ["Çevrimdışı yenileme isteği oluşturulamadı."]);
        }

        return new OfflineChallengeDto(challenge.Item2, challenge.Item3,
            challenge.Item1.RequestedDays, challenge.Item1.CreatedAt);
    }

    /// <summary>
    /// The challenge text is decoded before anything is applied. The status is synced after
    /// applying even when no licence results, so published state follows the manager's outcome.
    /// </summary>
    public async Task<LicenseStatus> ApplyOfflineResponseAsync(string challengeText, string response)
    {
        var manager = RequireManager();
        if (!OfflineRenewal.TryDecodeChallenge(challengeText, out var challenge))
        {
            throw new DomainException(LicenseErrors.LicenseReject,
                ["Çevrimdışı yenileme isteği okunamadı."]);
        }

        var status = manager.ApplyOfflineResponse(challenge, response);
        await SyncStatusAsync();
        if (status.License is null)
        {
            throw new DomainException(LicenseErrors.LicenseReject, [status.Message]);
        }

        return _guard.Current;
    }

    public async Task<LicenseStatus> ReevaluateAsync()
    {
        await SyncStatusAsync();
        return _guard.Current;
    }

    /// <summary>
    /// Publishes only when the state, restriction flag or fiscal-closed flag differs from the last
    /// published values. The closure warning is logged only on a false-to-true change, not on the
    /// first sync.
    /// </summary>
    private async Task SyncStatusAsync()
    {
        var status = _guard.Refresh();
        var fiscalClosed = FiscalLinkClosed;
        if (_lastState == status.State && _lastRestricted == status.IsRestricted
            && _lastFiscalClosed == fiscalClosed)
        {
            return;
        }

        if (_lastFiscalClosed == false && fiscalClosed)
        {
            _logger.LogWarning("Yazar kasa bağlantısı kapandı; fiş kesme işlemleri kilitlendi.");
        }

        _lastFiscalClosed = fiscalClosed;
        // Example: on the first sync with an inaccessible status, wasAccessible is true, so
        // connections are aborted if the capability allows and hubs are registered.
        var wasAccessible = _lastState.HasValue ? _capacityAvailable : true;
        _lastState = status.State;
        _lastRestricted = status.IsRestricted;
        _capacityAvailable = status.IsAccessible;

        await _events.LicenseStatusChanged(new LicenseStatusChangedEvent((LicenseStateCode)status.State, status.Message,
            status.IsOperational, status.IsRestricted, DateTimeOffset.UtcNow, fiscalClosed,
            fiscalClosed ? "Yazar kasa bağlantısı kapalı; fiş kesilemez." : null));

        // Connections are dropped only on a transition from accessible to inaccessible, not on
        // every sync while access stays lost.
        if (wasAccessible && !status.IsAccessible && status.Capabilities.CanCloseOutWithManagerPin && _hubs is not null)
        {
            var aborted = _hubs.AbortAll();
            _logger.LogWarning("Lisans erişilemez duruma geçti ({State}); {Count} bağlantı kapatıldı.",
                status.State, aborted);
        }
    }

    /// <summary>
    /// Setup activation is offered only when a manager exists and no licence is stored on the
    /// device.
    /// </summary>
    public bool CanSetupActivate => _manager is not null && !_manager.HasStoredLicense;

    /// <summary>
    /// Rejects a malformed key before contacting the manager. Failures other than cloud
    /// unreachability are reported with one generic setup message rather than the manager's text.
    /// </summary>
    public async Task<LicenseStatus> SetupActivateAsync(string key, CancellationToken ct)
    {
        var manager = RequireSetupManager();
        if (!LicenseKeyFormat.TryNormalize(key, out _))
        {
            throw new DomainException(LicenseErrors.LicenseReject, [SetupKeyRejected]);
        }

        var status = await manager.ActivateAsync(key, ct);
        await ReevaluateAsync();
        if (status.License is null || !status.IsOperational)
        {
            if (status.Message == Messages.Get(LicenseMessages.CloudUnreachable))
            {
                throw new DomainException(LicenseErrors.CloudUnreachable, []);
            }

            throw new DomainException(LicenseErrors.LicenseReject, [SetupKeyRejected]);
        }

        _logger.LogInformation("Kurulum lisansı etkinleştirildi: {Serial}.",
            status.License.Serial);
        return _guard.Current;
    }

    /// <summary>
    /// A rejection uses the server's error message when present, else the generic claim-rejected
    /// text.
    /// </summary>
    public async Task<LicenseClaimStartResponse> StartSetupClaimAsync(string phone, CancellationToken ct)
    {
        var result = await RequireSetupManager().StartClaimAsync(phone, ct);
        if (result.Success)
        {
            return result.Value;
        }

        if (result.IsNetworkError)
        {
            throw new DomainException(LicenseErrors.CloudUnreachable, []);
        }

        throw new DomainException(LicenseErrors.LicenseReject,
            [result.ErrorMessage ?? SetupClaimRejected]);
    }

    /// <summary>
    /// Succeeds only when a licence comes back and is operational; unreachability is detected by
    /// matching message text, as in SetupActivateAsync.
    /// </summary>
    public async Task<LicenseStatus> VerifySetupClaimAsync(Guid claimId, string code, CancellationToken ct)
    {
        var status = await RequireSetupManager().VerifyClaimAsync(claimId, code, ct);
        await SyncStatusAsync();
        if (status.License is null || !status.IsOperational)
        {
            if (status.Message == Messages.Get(LicenseMessages.CloudUnreachable))
            {
                throw new DomainException(LicenseErrors.CloudUnreachable, []);
            }

            throw new DomainException(LicenseErrors.LicenseReject, [SetupClaimRejected]);
        }

        _logger.LogInformation("Kurulum lisansı anahtarsız talepten etkinleştirildi: {Serial}.",
            status.License.Serial);
        return _guard.Current;
    }

    /// <summary>
    /// Builds on RequireManager, so a missing manager throws LicenseReject and an existing licence
    /// throws NotAvailable.
    /// </summary>
    private LicenseManager RequireSetupManager()
    {
        var manager = RequireManager();
        if (manager.HasStoredLicense)
        {
            throw new DomainException(LicenseErrors.NotAvailable,
                ["Bu cihazda zaten etkin bir lisans var."]);
        }

        return manager;
    }

    private LicenseManager RequireManager() =>
        _manager ?? throw new DomainException(LicenseErrors.LicenseReject,
            ["Lisans yöneticisi bu sunucuda etkin değil."]);
}
