/*
 * Turns a signed license and the host's reported environment into a LicenseStatus by running
 * checks in a fixed order and returning at the first one that decides. Signature, payload parsing,
 * schema, product and record status are checked first, then the hardware fingerprint. Only after
 * that are the time-based inputs computed: a trusted "now", the term verdict and the fiscal link
 * verdict. Results from that point pass through the local Stamp function, which adds the
 * evaluation time, grace end and fiscal link. The earlier returns leave those fields unset.
 */
using Galvotec.Pos.Licensing.Crypto;
using Galvotec.Pos.Licensing.Hardware;
using Galvotec.Pos.Licensing.Storage;

namespace Galvotec.Pos.Licensing.Evaluation;

/// <summary>State machine that turns a license + current environment into a verdict. Pure logic, no I/O.</summary>
public sealed class LicenseEvaluator
{
    /// <summary>
    /// Used only to verify the license signature in Evaluate.
    /// </summary>
    private LicenseKeyRing _keyRing;

    /// <summary>
    /// Minutes the clock may fall behind the last-seen time before it counts as tampering.
    /// </summary>
    private const int ClockTamperThresholdMinutes = 120;
    /// <summary>
    /// Minutes a license's IssuedAt may trail the newest IssuedAt already seen before it counts as
    /// a rollback.
    /// </summary>
    private const int RollbackToleranceMinutes = 10;
    /// <summary>
    /// When this many days or fewer remain on the effective lease, a warning is added and a refresh
    /// is forced.
    /// </summary>
    private const int WarnWithinDays = 7;

    private readonly ISystemClock _clock;

    /// <summary>
    /// Without a clock argument, SystemClock.Instance is used, so a caller can fix the time by
    /// passing its own ISystemClock.
    /// </summary>
    public LicenseEvaluator(LicenseKeyRing keyRing, ISystemClock? clock = null)
    {
        _keyRing = keyRing;
        _clock = clock ?? SystemClock.Instance;
    }

    public LicenseStatus Evaluate(EvaluationContext ctx)
    {
        // A null, empty or whitespace license means nothing was activated, so no payload is
        // attached.
        if (string.IsNullOrWhiteSpace(ctx.SignedLicense))
        {
            return Locked(LicenseState.NotActivated, MessageKeys.NotActivated);
        }

        // The signature and document kind are checked before the payload is parsed, and any
        // failure collapses into Invalid.
        var verify = SignedDocument.Verify(ctx.SignedLicense, LicensePayload.DocumentKind, _keyRing);
        if (!verify.IsValid)
        {
            return Locked(LicenseState.Invalid, MessageKeys.Invalid);
        }

        LicensePayload payload;
        try
        {
            // Any exception while parsing a verified payload yields Invalid instead of
            // propagating.
            payload = CanonicalJson.Deserialize<LicensePayload>(verify.Payload);
        }
        catch (Exception)
        {
            return Locked(LicenseState.Invalid, MessageKeys.Invalid);
        }

        if (payload.Schema > 2)
        {
            // A newer server wrote this; this build cannot judge it safely.
            return Locked(LicenseState.Invalid, MessageKeys.Invalid);
        }

        // The comparison is ordinal, so a product that differs only in letter case is still
        // rejected.
        if (!string.Equals(payload.EffectiveProduct, ctx.ExpectedProduct, StringComparison.Ordinal))
        {
            return Locked(LicenseState.Invalid, MessageKeys.Invalid);
        }

        // Schema 2 and this product only occur together; any other pairing is invalid.
        if ((payload.Schema == 2)
            != (payload.EffectiveProduct == LicensePayload.ProductDirhex))
        {
            return Locked(LicenseState.Invalid, MessageKeys.Invalid);
        }

        // Out of band: takes priority over every grace lease.
        if (payload.Status == LicenseRecordStatus.Revoked)
        {
            // Revoked and Suspended use the four-argument Locked with no modules: close-out
            // capabilities, a GraceEnded warning and a recommended refresh.
            return Locked(LicenseState.Revoked, MessageKeys.Revoked, payload, null);
        }

        if (payload.Status == LicenseRecordStatus.Suspended)
        {
            return Locked(LicenseState.Suspended, MessageKeys.Suspended, payload, null);
        }

        // Hardware binding is mandatory: a machine that no longer matches is locked.
        var match = FingerprintMatcher.Match(payload.Hardware.Components, ctx.CurrentFingerprint, payload.Hardware.MinMatch);
        if (!match.IsMatch)
        {
            // The three-argument Locked gives fully locked capabilities with no modules and no
            // warnings.
            return Locked(LicenseState.HardwareMismatch, MessageKeys.HardwareMismatch, payload);
        }

        // trustedNow is the later of the clock and the last-seen time, so moving the clock back
        // cannot lengthen a lease or term. With no stored state, IssuedAt stands in for last seen;
        // for example, last seen 10:00 and clock 09:00 gives 10:00.
        var observedNow = _clock.UtcNow;
        var lastSeen = ctx.State?.LastSeenUtc ?? payload.IssuedAt;
        var trustedNow = observedNow > lastSeen ? observedNow : lastSeen;
        var warnings = new List<string>();

        // A clock set back well behind the last time seen counts as tampering.
        var heartbeatGap = ctx.State is not null && observedNow < lastSeen.AddMinutes(-ClockTamperThresholdMinutes);

        // A license issued before the newest one already seen, beyond a small tolerance, is a rollback.
        var maxIssuedAt = ctx.State?.MaxIssuedAt ?? payload.IssuedAt;
        // Without stored state, maxIssuedAt equals IssuedAt, so there is no rollback. With a
        // maximum of 12:00, an IssuedAt of 11:49 is a rollback and 11:50 is not.
        var rollback = payload.IssuedAt < maxIssuedAt.AddMinutes(-RollbackToleranceMinutes);

        // The term is judged at trustedNow, and its module list is reused for the fiscal link
        // verdict and every result below.
        var term = LicenseTermPolicy.Evaluate(payload, trustedNow);
        var isTrial = SubscriptionTerms.IsTrial(payload);
        var understood = term.Modules.ToArray();
        var filing = FiscalLinkPolicy.Evaluate(payload, understood, trustedNow, isTrial);

        // Only the two expired outcomes return here; all other outcomes fall through to the lease
        // and clock checks.
        switch (term.Outcome)
        {
            case LicenseTermOutcome.TrialExpired:
                // An expired trial keeps its modules and always asks for a refresh; no warnings
                // have been gathered yet at this point.
                return Stamp(new LicenseStatus
                {
                    State = LicenseState.TrialExpired,
                    Message = Messages.Get(MessageKeys.TrialExpired),
                    Capabilities = OperationCapabilities.TrialExpired,
                    License = payload,
                    Modules = understood,
                    Warnings = warnings,
                    RefreshRecommended = true,
                });

            case LicenseTermOutcome.SubscriptionExpired:
                // The Expired state makes Locked take its capabilities from ForExpired, and it
                // keeps modules only when those capabilities allow viewing data.
                return Stamp(Locked(LicenseState.Expired, MessageKeys.Expired, payload, understood));
        }

        // The term warning goes in before the fiscal link warning, and this order is kept in the
        // result.
        if (term.Warning is { } termWarning)
        {
            warnings.Add(termWarning);
        }

        if (FiscalLinkPolicy.Warning(filing, trustedNow) is { } filingWarning)
        {
            warnings.Add(filingWarning);
        }

        // The lease starts at the payload's value and is raised to the stored granted lease when
        // that is later.
        var effectiveUntil = payload.LeaseExpiresAt;
        if (ctx.State is not null && ctx.State.GrantedLeaseUntil > effectiveUntil)
        {
            effectiveUntil = ctx.State.GrantedLeaseUntil;
        }

        // A present, matching removable key stretches the lease by its extra days; it only extends, never shortens.
        if (ctx.UsbProbe is { Present: true, Matches: true } && payload.UsbExtraLeaseDays > 0)
        {
            // The extension is measured from the payload lease, not from effectiveUntil. For
            // example, a lease ending 1 March plus 5 days gives 6 March, which does nothing if a
            // stored grant already reaches 10 March.
            var stretched = payload.LeaseExpiresAt.AddDays(payload.UsbExtraLeaseDays);
            if (stretched > effectiveUntil)
            {
                effectiveUntil = stretched;
            }
        }

        // A lease never outlives the purchased term.
        if (SubscriptionTerms.UsableUntil(payload) is { } termEnd && effectiveUntil > termEnd)
        {
            // This cap comes last, so it also limits the stored and removable-key extensions.
            effectiveUntil = termEnd;
        }

        // The comparison is strict, so a trustedNow exactly equal to effectiveUntil is still
        // within the lease.
        var leaseExpired = trustedNow > effectiveUntil;

        // This needs a probe reporting Present false; a null probe counts as neither missing nor
        // present.
        var usbKeyMissing = payload.Usb?.Policy == UsbKeyPolicy.Restrict && ctx.UsbProbe is { Present: false };

        if (payload.Usb?.Policy == UsbKeyPolicy.Warn && ctx.UsbProbe is { Present: false })
        {
            warnings.Add(Messages.Get(MessageKeys.UsbKeyMissing));
        }

        // When several problems apply, the priority is rollback, then clock tampering, then lease
        // expiry, then a missing key, and the first one wins.
        if (rollback)
        {
            return Stamp(Stamped(LicenseState.Rollback, MessageKeys.Rollback, payload, warnings, understood));
        }

        if (heartbeatGap)
        {
            return Stamp(Stamped(LicenseState.ClockTampered, MessageKeys.ClockTampered, payload, warnings, understood));
        }

        if (leaseExpired)
        {
            // With HardLockOnLeaseEnd set, the result is fully locked with no modules or warnings;
            // otherwise it is restricted and keeps them.
            return Stamp(
                payload.HardLockOnLeaseEnd
                    ? StampedLocked(LicenseState.LeaseExpired, MessageKeys.LeaseExpired, payload)
                    : Stamped(LicenseState.LeaseExpired, MessageKeys.LeaseExpired, payload, warnings, understood));
        }

        if (usbKeyMissing)
        {
            return Stamp(Stamped(LicenseState.UsbKeyMissing, MessageKeys.UsbKeyMissing, payload, warnings, understood));
        }

        // These two only add warnings, which changes Valid into ValidWithWarnings without touching
        // capabilities.
        if (ctx.StateMismatch)
        {
            warnings.Add(MessageKeys.StoreMismatch);
        }

        if (ctx.IsVirtualMachine)
        {
            warnings.Add(MessageKeys.VirtualMachine);
        }

        // daysLeft is fractional and, after the lease check above, not negative. For example, 6.2
        // days shows as 7 in the warning and forces a refresh.
        var daysLeft = (effectiveUntil - trustedNow).TotalDays;
        // A refresh is also recommended once trustedNow reaches the license's RefreshAfter.
        var refresh = trustedNow >= payload.RefreshAfter;
        if (daysLeft <= WarnWithinDays)
        {
            warnings.Add(Messages.Format(MessageKeys.ValidOfflineWarn, Math.Max(0, (int)Math.Ceiling(daysLeft))));
            refresh = true;
        }

        // A commercial plan in its grace window stays usable and carries the term's own warning.
        var drifting = term.Outcome == LicenseTermOutcome.SubscriptionGrace;

        // SubscriptionGrace takes precedence over the warning count, and its message is the term's
        // own warning rather than the Valid text.
        var state = drifting
            ? LicenseState.SubscriptionGrace
            : (warnings.Count > 0 ? LicenseState.ValidWithWarnings : LicenseState.Valid);

        return Stamp(new LicenseStatus
        {
            State = state,
            Message = drifting ? term.Warning : Messages.Get(MessageKeys.Valid),
            Capabilities = term.Outcome == LicenseTermOutcome.TrialActive ? OperationCapabilities.TrialActive : OperationCapabilities.Full,
            License = payload,
            Modules = understood,
            Warnings = warnings,
            RefreshRecommended = refresh || drifting,
        });

        // Stamp captures trustedNow, term, filing and isTrial, so it can only wrap results built
        // after those are computed. It overwrites the timing and fiscal fields on a copy. For
        // trials it also turns off CanUseFiscalDevice.
        LicenseStatus Stamp(LicenseStatus status)
        {
            // A trial never drives the fiscal device.
            var stamped = status with
            {
                EvaluatedAt = trustedNow,
                GraceEndsAt = term.GraceEndsAt,
                FiscalLink = filing,
                Capabilities = isTrial ? status.Capabilities with
                {
                    CanUseFiscalDevice = false,
                } : status.Capabilities,
            };
            return stamped;
        }
    }

    /// <summary>
    /// This overload sets no warnings and leaves RefreshRecommended at its default.
    /// </summary>
    private static LicenseStatus Locked(LicenseState state, string? messageKey, LicensePayload? lic = null) => new()
    {
        State = state,
        Message = Messages.Get(messageKey),
        Capabilities = OperationCapabilities.Locked,
        License = lic,
        Modules = [],
    };

    private static LicenseStatus Locked(
        LicenseState state,
        string? messageKey,
        LicensePayload lic,
        IReadOnlyCollection<LicenseModule>? modules) =>
        new()
        {
            State = state,
            Message = Messages.Get(messageKey),
            Capabilities = state == LicenseState.Expired
                ? OperationCapabilities.ForExpired(lic)
                : OperationCapabilities.LockedWithCloseOut,
            License = lic,
            Modules = state == LicenseState.Expired && OperationCapabilities.ForExpired(lic).CanViewData
                ? modules?.ToList() ?? []
                : [],
            Warnings = [Messages.Get(MessageKeys.GraceEnded)],
            RefreshRecommended = true,
        };

    /// <summary>
    /// This only delegates to the three-argument Locked; the caller's Stamp adds the timing fields.
    /// </summary>
    private static LicenseStatus StampedLocked(LicenseState state, string? messageKey, LicensePayload lic) =>
        Locked(state, messageKey, lic);

    /// <summary>
    /// The message joins the state text and the restricted-mode text with a dash. When no modules
    /// are passed, the license's own modules are used with duplicates removed.
    /// </summary>
    private static LicenseStatus Stamped(LicenseState state, string messageKey, LicensePayload lic, List<string> warnings, IReadOnlyCollection<LicenseModule>? modules = null) => new()
    {
        State = state,
        Message = Messages.Get(messageKey) + " — " + Messages.Get(MessageKeys.RestrictedMode),
        Capabilities = OperationCapabilities.Restricted,
        License = lic,
        Modules = modules ?? lic.Modules.Distinct().ToArray(),
        Warnings = warnings,
        RefreshRecommended = true,
    };
}
