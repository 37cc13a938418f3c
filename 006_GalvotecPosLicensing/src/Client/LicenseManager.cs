/*
 * Runs the client side of a device license: activation, claim, trial signup, refresh, deactivation
 * and offline renewal go through optional cloud clients, and status comes from evaluating the
 * stored signed license. Status reads go through Evaluate, which combines the stored license, the
 * persisted SecureState, the hardware fingerprint and an optional USB key probe, hands them to
 * LicenseEvaluator, then overlays tamper signals reported by the host. Successful server responses
 * pass through Install, which checks signature and product before saving the license and advancing
 * SecureState. Snapshot, Install, ApplyOfflineResponse, CreateSignedDeviceRequest and local
 * deactivation hold the _gate lock around store access, while network calls are awaited outside
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Galvotec.Pos.Licensing.Crypto;
using Galvotec.Pos.Licensing.Evaluation;
using Galvotec.Pos.Licensing.Hardware;
using Galvotec.Pos.Licensing.Protocol;
using Galvotec.Pos.Licensing.Storage;
using Galvotec.Pos.Licensing.Tamper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Galvotec.Pos.Licensing.Client;

public sealed class LicenseManager
{
    /// <summary>
    /// Public header name kept next to EncodeDeviceRequestHeader, which produces the Base64Url
    /// value form of a signed DeviceRequest.
    /// </summary>
    public const string DeviceRequestHeader = "X-ZALVEVEX-Device-Request";

    private readonly LicenseManagerOptions _options;
    private readonly ILicenseStore _licenseStore;
    private readonly ISecureStateStore _stateStore;
    private readonly IDeviceKeyStore _deviceKeyStore;
    private readonly IHardwareInfoSource _hardware;
    private readonly IHardwareKeyProvider? _usb;
    private readonly ILicenseCloudClient? _cloud;
    private readonly ISystemClock _clock;
    private readonly LicenseEvaluator _evaluator;
    private readonly ILogger _logger;
    /// <summary>
    /// Serializes the synchronous load, evaluate and save sequences on the license and state
    /// stores, so two callers cannot interleave writes of SecureState.
    /// </summary>
    private readonly object _gate = new object();
    /// <summary>
    /// Filled on the first read of Fingerprint and reused afterwards, so the hardware is queried
    /// once per manager instance.
    /// </summary>
    private HardwareFingerprint? _fingerprint;
    /// <summary>
    /// Replaced as a whole by ReportTamperSignals; until then the default instance is used, and
    /// ApplyTamperSignals leaves status untouched when it reports nothing.
    /// </summary>
    private TamperSignals _tamper = new TamperSignals();
    private readonly ITrialCloudClient? _trial;

    public LicenseManager(
        LicenseManagerOptions options,
        ILicenseStore licenseStore,
        ISecureStateStore stateStore,
        IDeviceKeyStore deviceKeyStore,
        IHardwareInfoSource hardwareInfoSource,
        IHardwareKeyProvider? hardwareKeyProvider = null,
        ILicenseCloudClient? cloudClient = null,
        ISystemClock? clock = null,
        ILogger<LicenseManager>? logger = null,
        ITrialCloudClient? trialClient = null)
    {
        _options = options;
        _licenseStore = licenseStore;
        _stateStore = stateStore;
        _deviceKeyStore = deviceKeyStore;
        _hardware = hardwareInfoSource;
        _usb = hardwareKeyProvider;
        _cloud = cloudClient;
        _trial = trialClient;
        // A missing clock or logger falls back to the system clock and a no-op logger, so callers
        // can pass only the stores and hardware source.
        _clock = clock ?? SystemClock.Instance;
        // The evaluator gets the same clock as this class, so its expiry checks and the LastSeen
        // tracking done here use one time source.
        _evaluator = new LicenseEvaluator(options.KeyRing, _clock);
        _logger = logger ?? NullLogger<LicenseManager>.Instance;
    }

    /// <summary>
    /// True only with a trial client and no stored license text at all; an invalid stored license
    /// still blocks this, although StartTrialAsync itself looks deeper.
    /// </summary>
    public bool CanStartTrial => _trial != null && string.IsNullOrEmpty(_licenseStore.Load());

    /// <summary>
    /// Checks only that license text exists, not that it verifies or is current.
    /// </summary>
    public bool HasStoredLicense => !string.IsNullOrEmpty(_licenseStore.Load());

    public HardwareFingerprint Fingerprint => _fingerprint ??= HardwareFingerprint.Compute(_hardware);

    /// <summary>
    /// The product is left off the wire (null) when the configured product equals the value from
    /// ht.jo.at(); any other product is sent as is.
    /// </summary>
    private string? WireProduct => _options.Product == ht.jo.at() ? null : _options.Product;

    public async Task<CloudResult<TrialOtpResponse>> SendTrialOtpAsync(string phone, CancellationToken ct = default, bool? whatsAppTransferConsent = null)
    {
        if (_trial == null)
        {
            // Without a trial client this returns a failed CloudResult instead of throwing,
            // matching the other cloud entry points.
            return CloudResult<TrialOtpResponse>.Fail(ht.jo.Gx(), Messages.Get(ht.jo.Ct()), null);
        }
        return await _trial.SendOtpAsync(new TrialOtpRequest
        {
            Phone = phone,
            WhatsAppTransferConsent = whatsAppTransferConsent,
        }, ct).ConfigureAwait(false);
    }

    public async Task<CloudResult<TrialOtpEmailResponse>> SendTrialOtpEmailAsync(Guid challengeId, string phone, string email, CancellationToken ct = default)
    {
        if (_trial == null)
        {
            return CloudResult<TrialOtpEmailResponse>.Fail(ht.jo.Gx(), Messages.Get(ht.jo.Ct()), null);
        }
        return await _trial.SendOtpEmailAsync(new TrialOtpEmailRequest
        {
            ChallengeId = challengeId,
            Phone = phone,
            Email = email,
        }, ct).ConfigureAwait(false);
    }

    public async Task<TrialStartResult> StartTrialAsync(TrialSignup signup, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(signup, ht.jo.hK());
        // Both clients are required because the key returned by the trial service is activated
        // through ActivateAsync, which uses the license cloud client.
        if (_trial == null || _cloud == null)
        {
            return new TrialStartResult(false, null, ht.jo.Gx(), Messages.Get(ht.jo.Ct()), null, null);
        }
        // A trial is refused only when stored text exists and still evaluates to a license;
        // unverifiable or foreign stored text does not block a new trial.
        if (!string.IsNullOrEmpty(_licenseStore.Load()) && GetStatus().License is not null)
        {
            return new TrialStartResult(false, null, ht.jo.hk(), ht.jo.hL(), null, null);
        }

        var fingerprint = Fingerprint;
        var agreement = LegalTexts.Find(ht.jo.hl());
        var dpa = LegalTexts.Find(ht.jo.hM());
        var kvkk = LegalTexts.Find(ht.jo.hm());
        // A null acceptance counts as not accepted, so agreement and DPA versions and hashes are
        // sent only on an explicit true, while KVKK data is sent whenever its text is found.
        var agreementAccepted = signup.AgreementAccepted.GetValueOrDefault();

        var request = new TrialStartRequest
        {
            ChallengeId = signup.ChallengeId,
            Code = signup.Code.Trim(),
            FullName = signup.FullName.Trim(),
            BusinessName = signup.BusinessName.Trim(),
            Phone = signup.Phone.Trim(),
            Email = NullIfBlank(signup.Email),
            City = NullIfBlank(signup.City),
            District = NullIfBlank(signup.District),
            BusinessType = NullIfBlank(signup.BusinessType),
            KvkkAccepted = signup.KvkkAccepted,
            CommercialConsent = signup.CommercialConsent,
            Fingerprint = new Dictionary<string, string>(fingerprint.Components),
            MachineName = fingerprint.MachineName,
            OsVersion = fingerprint.OsVersion,
            AppVersion = _options.AppVersion,
            IsVirtualMachine = fingerprint.Vm.IsVirtual,
            VmHint = fingerprint.Vm.Hint,
            AgreementAccepted = signup.AgreementAccepted,
            AgreementVersion = agreementAccepted ? agreement?.Version : null,
            AgreementSha256 = agreementAccepted ? agreement?.Sha256 : null,
            DpaVersion = agreementAccepted ? dpa?.Version : null,
            DpaSha256 = agreementAccepted ? dpa?.Sha256 : null,
            KvkkVersion = kvkk?.Version,
            KvkkSha256 = kvkk?.Sha256,
            Channel = ht.jo.hN(),
            IdempotencyKey = NullIfBlank(signup.IdempotencyKey)
                ?? string.Concat(ht.jo.hn(), signup.ChallengeId.ToString(ht.jo.EG())),
        };

        var started = await _trial.StartAsync(request, ct).ConfigureAwait(false);
        if (!started.Success)
        {
            return new TrialStartResult(false, null, started.ErrorCode, started.ErrorMessage ?? Messages.Get(ht.jo.Ct()), null, null);
        }

        var licenseKey = started.Value.LicenseKey;
        // The trial service only issues a key; it becomes usable after the normal activation path
        // verifies, saves and evaluates it.
        var status = await ActivateAsync(licenseKey, ct).ConfigureAwait(false);
        if (status.License is null)
        {
            // A message equal to the no-cloud message is mapped to the same error code used when
            // the service is missing; any other activation failure gets a separate code.
            var errorCode = status.Message == Messages.Get(ht.jo.Ct()) ? ht.jo.Gx() : ht.jo.hO();
            return new TrialStartResult(false, status, errorCode, status.Message, licenseKey, started.Value.PurchaseUrl);
        }

        _logger.LogInformation(ht.jo.ho(), status.License.Serial, status.License.ExpiresAt);
        return new TrialStartResult(true, status, null, null, licenseKey, started.Value.PurchaseUrl);
    }

    /// <summary>
    /// Returns null for null, empty or whitespace text and trims the rest, so " x " becomes "x" and
    /// "   " becomes null.
    /// </summary>
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    public void ReportTamperSignals(TamperSignals signals)
    {
        // Later status reads and refresh requests see the new signals; nothing is re-evaluated at
        // this point.
        lock (_gate)
        {
            _tamper = signals;
        }
    }

    public LicenseSnapshot Snapshot()
    {
        // Loading and evaluating under the lock keeps the returned license text and its status
        // consistent, and Evaluate may save SecureState, which must not race with Install.
        lock (_gate)
        {
            var signed = _licenseStore.Load();
            return new LicenseSnapshot(Evaluate(signed), signed);
        }
    }

    public LicenseStatus GetStatus() => Snapshot().Status;

    /// <summary>
    /// A module counts only while the status is operational, so a listed module is refused once the
    /// license is locked.
    /// </summary>
    public bool HasModule(LicenseModule module)
    {
        var status = GetStatus();
        return status.IsOperational && status.HasModule(module);
    }

    public async Task<LicenseStatus> ActivateAsync(string licenseKey, CancellationToken ct = default)
    {
        if (_cloud == null)
        {
            // No cloud client means activation is impossible; the result is NotActivated with
            // locked capabilities.
            return Failure(LicenseState.NotActivated, ht.jo.Ct());
        }
        // Malformed keys are rejected locally before any network call; only the normalized form is
        // sent.
        if (!LicenseKeyFormat.TryNormalize(licenseKey, out var normalized))
        {
            return Failure(LicenseState.NotActivated, ht.jo.hi());
        }

        // Creates the device key if none exists, so its public key can be registered with this
        // activation.
        var request = BuildActivationRequest(normalized);
        var response = await _cloud.ActivateAsync(request, ct).ConfigureAwait(false);
        if (!response.Success)
        {
            return Failure(LicenseState.NotActivated, response.ErrorMessage ?? Messages.Get(ht.jo.Ct()));
        }
        // Passes freshActivation as true, so the offline lease and used nonces start empty for the
        // new license.
        return Install(response.Value.License, response.Value.ServerTime, true);
    }

    public async Task<CloudResult<LicenseClaimStartResponse>> StartClaimAsync(string phone, CancellationToken ct = default)
    {
        if (_cloud == null)
        {
            return CloudResult<LicenseClaimStartResponse>.Fail(ht.jo.Gx(), Messages.Get(ht.jo.Ct()), null);
        }
        var fingerprint = Fingerprint;
        return await _cloud.StartClaimAsync(new LicenseClaimStartRequest
        {
            Phone = phone,
            MachineName = fingerprint.MachineName,
            AppVersion = _options.AppVersion,
            Product = WireProduct,
        }, ct).ConfigureAwait(false);
    }

    public async Task<LicenseStatus> VerifyClaimAsync(Guid claimId, string code, CancellationToken ct = default)
    {
        if (_cloud == null)
        {
            return Failure(LicenseState.NotActivated, ht.jo.Ct());
        }
        // The activation payload carries this device's public key and fingerprint, so a verified
        // claim installs a license bound to this machine just as ActivateAsync does.
        var response = await _cloud.VerifyClaimAsync(new LicenseClaimVerifyRequest
        {
            ClaimId = claimId,
            Code = code ?? ht.jo.aK(),
            Activation = BuildActivationRequest(ht.jo.aK()),
        }, ct).ConfigureAwait(false);
        if (!response.Success)
        {
            return Failure(LicenseState.NotActivated, response.ErrorMessage ?? Messages.Get(ht.jo.Ct()));
        }
        return Install(response.Value.License, response.Value.ServerTime, true);
    }

    private ActivationRequest BuildActivationRequest(string licenseKey)
    {
        // Unlike BuildDeviceRequest, which only loads a key and gives up without one, activation
        // creates the key when missing.
        var deviceKey = _deviceKeyStore.GetOrCreate();
        var fingerprint = Fingerprint;
        return new ActivationRequest
        {
            LicenseKey = licenseKey,
            Fingerprint = new Dictionary<string, string>(fingerprint.Components),
            DevicePublicKey = Convert.ToBase64String(deviceKey.PublicKeySpki),
            DeviceKeyProtection = deviceKey.Protection,
            MachineName = fingerprint.MachineName,
            OsVersion = fingerprint.OsVersion,
            AppVersion = _options.AppVersion,
            AppChannel = _options.AppChannel,
            Role = _options.Role,
            IsVirtualMachine = fingerprint.Vm.IsVirtual,
            VmHint = fingerprint.Vm.Hint,
            Product = WireProduct,
        };
    }

    public async Task<LicenseStatus> RefreshAsync(CancellationToken ct = default)
    {
        if (_cloud == null)
        {
            return GetStatus();
        }
        // Refresh needs a license that evaluates now; without one, or without a device key, the
        // current status is returned with no network call.
        var signed = _licenseStore.Load();
        var current = Evaluate(signed);
        if (current.License is null)
        {
            return current;
        }
        // The last argument makes this the only device request that carries debugger, integrity,
        // clock and VM flags.
        var request = BuildDeviceRequest(current.License, ht.jo.hG(), true);
        if (request is null)
        {
            return current;
        }
        var response = await _cloud.RefreshAsync(request, ct).ConfigureAwait(false);
        if (!response.Success)
        {
            // A failed refresh is logged and the existing local status is kept, so outages do not
            // lock a working device.
            _logger.LogInformation(ht.jo.hj(), response.ErrorCode);
            return current;
        }
        // freshActivation is false, so the offline lease and used nonces earned before survive the
        // refreshed license.
        return Install(response.Value.License, response.Value.ServerTime, false);
    }

    public async Task<StatusResponse?> CloudStatusAsync(CancellationToken ct = default)
    {
        if (_cloud == null)
        {
            return null;
        }
        var status = Evaluate(_licenseStore.Load());
        if (status.License is null)
        {
            return null;
        }
        var request = BuildDeviceRequest(status.License, ht.jo.hg(), false);
        if (request is null)
        {
            return null;
        }
        var response = await _cloud.StatusAsync(request, ct).ConfigureAwait(false);
        // Every missing prerequisite and every failed call yields null, so callers cannot tell
        // those cases apart.
        return response.Success ? response.Value : null;
    }

    public async Task<bool> DeactivateAsync(CancellationToken ct = default)
    {
        var signed = _licenseStore.Load();
        var status = Evaluate(signed);
        // The server is told only when a cloud client and an evaluating license exist; otherwise
        // local data is simply deleted.
        if (_cloud != null && status.License is not null)
        {
            var request = BuildDeviceRequest(status.License, ht.jo.hH(), false);
            if (request is not null)
            {
                var response = await _cloud.DeactivateAsync(request, ct).ConfigureAwait(false);
                // Network errors are tolerated so a device can deactivate while offline, but a
                // server rejection returns false and keeps local data.
                if (!response.Success && !response.IsNetworkError)
                {
                    _logger.LogWarning(ht.jo.hJ(), response.ErrorCode);
                    return false;
                }
            }
        }

        // License, secure state and device key are removed together, so a later activation starts
        // with a new key and empty state.
        lock (_gate)
        {
            _licenseStore.Delete();
            _stateStore.Delete();
            _deviceKeyStore.Delete();
        }
        return true;
    }

    public (OfflineRenewal.Challenge, string, string)? CreateOfflineChallenge(int requestedDays = 0)
    {
        var signed = _licenseStore.Load();
        var status = Evaluate(signed);
        if (status.License is null)
        {
            return null;
        }
        // Zero or negative requested days fall back to the license's OfflineCodeMaxDays.
        var days = requestedDays > 0 ? requestedDays : status.License.OfflineCodeMaxDays;
        var challenge = OfflineRenewal.CreateChallenge(status.License, Fingerprint.Components, _clock.UtcNow, days);
        // Returns the challenge itself, its encoded form and a short code, all derived from the
        // same challenge.
        return (challenge, OfflineRenewal.EncodeChallenge(challenge), OfflineRenewal.ChallengeShortCode(challenge));
    }

    public LicenseStatus ApplyOfflineResponse(OfflineRenewal.Challenge challenge, string response)
    {
        lock (_gate)
        {
            var signed = _licenseStore.Load();
            var current = Evaluate(signed);
            var license = current.License;
            if (license is null)
            {
                return current;
            }
            // The challenge must have been created for this exact license and device; a challenge
            // kept from an earlier license is rejected.
            if (challenge.LicenseId != license.LicenseId || challenge.DeviceId != license.DeviceId)
            {
                return Failure(current.State, ht.jo.gC());
            }

            var state = LoadState(out _);
            // Each nonce is accepted only once while it stays in the saved list, so replaying a
            // response fails here.
            if (state is not null && state.UsedOfflineNonces.Contains(challenge.Nonce))
            {
                return Failure(current.State, ht.jo.gc());
            }

            // The signed grant is tried first; the short-code path runs only when that fails and
            // the license allows short codes.
            var grantedUntil = OfflineRenewal.VerifyQrGrant(response, challenge, _options.KeyRing);
            if (!grantedUntil.HasValue && license.OfflineCodeRenewalAllowed)
            {
                var secret = license.OfflineCodeSecret;
                if (secret != null)
                {
                    try
                    {
                        var days = OfflineRenewal.VerifyShortResponse(response, challenge, Convert.FromBase64String(secret));
                        if (days.HasValue)
                        {
                            // Short codes are capped by the license: a response for 30 days on a
                            // license with OfflineCodeMaxDays 14 grants now plus 14 days.
                            grantedUntil = CanonicalJson.ToUtcSeconds(
                                _clock.UtcNow.AddDays(Math.Min(days.Value, license.OfflineCodeMaxDays)));
                        }
                    }
                    catch (FormatException)
                    {
                    }
                }
            }
            if (!grantedUntil.HasValue)
            {
                return Failure(current.State, ht.jo.gD());
            }

            var usableUntil = SubscriptionTerms.UsableUntil(license);
            // The grant never reaches past the subscription's usable end; a grant to day 40 on a
            // license usable until day 30 is cut to day 30.
            if (usableUntil.HasValue && grantedUntil.Value > usableUntil.Value)
            {
                grantedUntil = usableUntil.Value;
            }

            var now = _clock.UtcNow;
            // LastSeen never moves backward: a saved LastSeen ahead of the current clock is kept.
            var lastSeen = state is not null && state.LastSeenUtc > now ? state.LastSeenUtc : now;
            var nonces = new List<string>(state?.UsedOfflineNonces ?? Array.Empty<string>()) { challenge.Nonce };
            // Only the newest MaxUsedNonces are kept; with a limit of 3 and four entries,
            // RemoveRange drops the oldest one.
            if (nonces.Count > _options.MaxUsedNonces)
            {
                nonces.RemoveRange(0, nonces.Count - _options.MaxUsedNonces);
            }
            // The lease only grows: a grant shorter than the saved lease leaves the saved value in
            // place.
            var leaseUntil = state?.GrantedLeaseUntil ?? DateTime.MinValue;
            if (grantedUntil.Value > leaseUntil)
            {
                leaseUntil = grantedUntil.Value;
            }

            // Counter rises by one per accepted renewal, and the result is re-evaluated so the new
            // lease shows up at once.
            SaveState(new SecureState
            {
                LicenseId = license.LicenseId,
                LastSeenUtc = lastSeen,
                MaxIssuedAt = state?.MaxIssuedAt ?? license.IssuedAt,
                Counter = (state?.Counter ?? 0L) + 1L,
                GrantedLeaseUntil = leaseUntil,
                UsedOfflineNonces = nonces,
            });
            return Evaluate(signed);
        }
    }

    private LicenseStatus Install(string signedLicense, DateTime serverTime, bool freshActivation)
    {
        lock (_gate)
        {
            // Server responses are accepted only after signature verification with the configured
            // key ring; nothing is stored before that.
            var verified = SignedDocument.Verify(signedLicense, ht.jo.GH(), _options.KeyRing);
            if (!verified.IsValid)
            {
                return Failure(LicenseState.Invalid, ht.jo.Cb());
            }

            LicensePayload payload;
            try
            {
                payload = CanonicalJson.Deserialize<LicensePayload>(verified.Payload);
            }
            catch (Exception)
            {
                return Failure(LicenseState.Invalid, ht.jo.Cb());
            }
            // A license signed for another product is rejected even when its signature is valid.
            if (payload.EffectiveProduct != _options.Product)
            {
                return Failure(LicenseState.Invalid, ht.jo.Cb());
            }

            // The license is saved before the state so that the state written next refers to the
            // stored license.
            _licenseStore.Save(signedLicense);
            var state = LoadState(out _);
            // The anchor is the later of server time and local time, so LastSeen becomes at least
            // the server's time after activation.
            var anchor = serverTime > _clock.UtcNow ? serverTime : _clock.UtcNow;
            var lastSeen = state is not null && state.LastSeenUtc > anchor ? state.LastSeenUtc : anchor;
            // MaxIssuedAt keeps the highest issue time seen, so it never drops when an older
            // license is installed.
            var maxIssued = state is not null && state.MaxIssuedAt > payload.IssuedAt ? state.MaxIssuedAt : payload.IssuedAt;

            // Fresh activations clear the lease and nonces; refreshes keep both, and Counter rises
            // by one in either case.
            SaveState(new SecureState
            {
                LicenseId = payload.LicenseId,
                LastSeenUtc = lastSeen,
                MaxIssuedAt = maxIssued,
                Counter = (state?.Counter ?? 0L) + 1L,
                GrantedLeaseUntil = freshActivation ? DateTime.MinValue : state?.GrantedLeaseUntil ?? DateTime.MinValue,
                UsedOfflineNonces = freshActivation
                    ? Array.Empty<string>()
                    : state?.UsedOfflineNonces ?? Array.Empty<string>(),
            });
            return Evaluate(signedLicense);
        }
    }

    private LicenseStatus Evaluate(string signedLicense)
    {
        var state = LoadState(out var mismatch);
        // The USB probe receives the verified payload, or an empty one when the stored text does
        // not verify, so it runs even without a valid license.
        var probe = _usb?.Probe(PayloadForProbe(signedLicense));
        var context = new EvaluationContext
        {
            SignedLicense = signedLicense,
            CurrentFingerprint = Fingerprint.Components,
            State = state,
            StateMismatch = mismatch,
            UsbProbe = probe,
            IsVirtualMachine = Fingerprint.Vm.IsVirtual,
            ExpectedProduct = _options.Product,
        };
        var status = _evaluator.Evaluate(context);

        var license = status.License;
        if (license is not null)
        {
            var now = _clock.UtcNow;
            var lastSeen = state is not null && state.LastSeenUtc > now ? state.LastSeenUtc : now;
            // State is written only when there is none yet or the clock has moved past LastSeen;
            // Counter is unchanged here, so plain reads are not counted.
            if (state is null || lastSeen > state.LastSeenUtc)
            {
                SaveState(new SecureState
                {
                    LicenseId = license.LicenseId,
                    LastSeenUtc = lastSeen,
                    MaxIssuedAt = state is not null && state.MaxIssuedAt > license.IssuedAt ? state.MaxIssuedAt : license.IssuedAt,
                    Counter = state?.Counter ?? 0L,
                    GrantedLeaseUntil = state?.GrantedLeaseUntil ?? DateTime.MinValue,
                    UsedOfflineNonces = state?.UsedOfflineNonces ?? Array.Empty<string>(),
                });
            }
        }
        // Tamper signals are applied after the state update, so they change the reported status
        // but not the saved LastSeen.
        return ApplyTamperSignals(status);
    }

    private LicenseStatus ApplyTamperSignals(LicenseStatus status)
    {
        var signals = _tamper;
        // Signals matter only for operational statuses; a locked or invalid status is returned
        // untouched.
        if (!signals.Any || !status.IsOperational)
        {
            return status;
        }

        var warnings = new List<string>(status.Warnings);
        if (signals.DebuggerAttached)
        {
            warnings.Add(ht.jo.Df());
        }
        if (signals.IntegrityFailed)
        {
            warnings.Add(ht.jo.gd());
        }
        if (signals.AuthenticodeInvalid)
        {
            warnings.Add(ht.jo.gE());
        }
        // Integrity or Authenticode failure on a fully valid license restricts capabilities; a
        // debugger alone only adds a warning.
        if ((signals.IntegrityFailed || signals.AuthenticodeInvalid) && status.IsFullyValid)
        {
            return status with
            {
                State = LicenseState.ValidWithWarnings,
                Capabilities = OperationCapabilities.Restricted,
                Warnings = warnings,
                Message = Messages.Get(ht.jo.Cs()),
            };
        }
        // Other combinations keep their capabilities and are marked ValidWithWarnings with the
        // extra warnings.
        return status with { State = LicenseState.ValidWithWarnings, Warnings = warnings };
    }

    private LicensePayload PayloadForProbe(string signed)
    {
        // Empty, unverifiable or undeserializable text yields an empty payload rather than
        // throwing, so Evaluate can always probe.
        if (string.IsNullOrEmpty(signed))
        {
            return new LicensePayload();
        }
        var verified = SignedDocument.Verify(signed, ht.jo.GH(), _options.KeyRing);
        if (!verified.IsValid)
        {
            return new LicensePayload();
        }
        try
        {
            return CanonicalJson.Deserialize<LicensePayload>(verified.Payload);
        }
        catch (Exception)
        {
            return new LicensePayload();
        }
    }

    public DeviceRequest? CreateSignedDeviceRequest(string route)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(route, ht.jo.ge());
        // A route containing a query string is refused, since the route is part of the signed
        // input.
        if (route.Contains('?'))
        {
            throw new ArgumentException(ht.jo.gF(), ht.jo.ge());
        }

        LicensePayload? license;
        lock (_gate)
        {
            // Evaluation runs under the lock because it may save state; building and signing the
            // request happens after the lock is released.
            license = Evaluate(_licenseStore.Load()).License;
        }
        return license is not null ? BuildDeviceRequest(license, route, false) : null;
    }

    public static string EncodeDeviceRequestHeader(DeviceRequest signed)
        => Base64Url.Encode(JsonSerializer.SerializeToUtf8Bytes(signed, CanonicalJson.Options));

    private DeviceRequest? BuildDeviceRequest(LicensePayload license, string route, bool includeFlags)
    {
        // Without a stored device key no request can be signed, and callers treat null as no
        // request.
        var deviceKey = _deviceKeyStore.TryLoad();
        if (deviceKey == null)
        {
            return null;
        }

        var request = new DeviceRequest
        {
            LicenseId = license.LicenseId,
            DeviceId = license.DeviceId,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            Nonce = DeviceRequestSigning.NewNonce(),
            Signature = null,
            Fingerprint = new Dictionary<string, string>(Fingerprint.Components),
            AppVersion = _options.AppVersion,
            Flags = includeFlags
                ? new ClientFlags
                {
                    DebuggerAttached = _tamper.DebuggerAttached,
                    IntegrityFailed = _tamper.IntegrityFailed,
                    ClockTampered = IsClockTampered(),
                    IsVirtualMachine = Fingerprint.Vm.IsVirtual,
                }
                : new ClientFlags(),
        };
        // The route and the request with Signature still null form the signing input; the
        // signature is then added in a copy of the record.
        var signature = deviceKey.Sign(DeviceRequestSigning.SigningInput(route, request));
        return request with { Signature = Convert.ToBase64String(signature) };
    }

    private bool IsClockTampered()
    {
        var state = LoadState(out _);
        // True when the clock is more than 120 minutes behind LastSeen: with LastSeen at 12:00,
        // 09:59 counts as tampered and 10:00 does not.
        return state is not null && _clock.UtcNow < state.LastSeenUtc.AddMinutes(-120d);
    }

    private SecureState? LoadState(out bool mismatch)
    {
        var state = _stateStore.Load(out var loadMismatch);
        // A mismatch is reported when the store says so or when a composite store's last read
        // flagged one.
        mismatch = loadMismatch
            || (_stateStore is CompositeSecureStateStore composite && composite.LastReadHadMismatch);
        return state;
    }

    private void SaveState(SecureState state)
    {
        try
        {
            // Save failures are logged and swallowed, so activation and renewal still return a
            // status when state cannot be written.
            _stateStore.Save(state);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, ht.jo.gf());
        }
    }

    private LicenseStatus Failure(LicenseState state, string message)
    {
        // Capabilities are Full only for Valid or ValidWithWarnings states, so offline renewal
        // failures on a working license keep it usable but report no modules.
        return new LicenseStatus
        {
            State = state,
            Message = Messages.Get(message),
            Capabilities = state is LicenseState.Valid or LicenseState.ValidWithWarnings
                ? OperationCapabilities.Full
                : OperationCapabilities.Locked,
            Modules = Array.Empty<LicenseModule>(),
        };
    }
}
