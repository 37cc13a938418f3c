using Galvotec.Pos.Licensing.Crypto;

namespace Galvotec.Pos.Licensing.Evaluation;

/// <summary>
/// Resolves the effective license terms (requirements.md REQ-005; licensing.md §3.9; ADR-TERM-01):
/// a one-time licence (<see cref="LicenseType.Perpetual"/>), or a <see cref="LicenseType.Subscription"/>.
/// The trial is handled inside the subscription terms (a subscription with definite
/// <see cref="LicensePayload.SubscriptionStartsAt"/>/<see cref="LicensePayload.ExpiresAt"/>), not a separate
/// type. Pure policy.
/// </summary>
public static class LicenseTermPolicy
{
    /// <summary>Grace days after the term ends (REQ-005.03 → 3).</summary>
    public const int SubscriptionGraceDays = 3;

    /// <summary>The fresh-install trial allows at most this many relay terminals (REQ-005.30; ADR-TERM-01).</summary>
    public const int TrialMaxTerminals = 3;

    /// <summary>Renew reminder lead (REQ-005.25).</summary>
    public const int RenewalWarningDays = 30;

    /// <summary>
    /// Order matters: free-plan trimming and trial fiscal removal run before any phase decides the
    /// outcome, so every result carries the already-reduced module list. trustedNow is compared
    /// against UTC payload dates.
    /// </summary>
    public static LicenseTermResult Evaluate(LicensePayload lic, DateTime trustedNow)
    {
        ArgumentNullException.ThrowIfNull(lic);

        // Distinct copies the list, so duplicate grants collapse and removals never touch the
        // payload's own collection.
        var modules = lic.Modules.Distinct().ToList();
        var trial = SubscriptionTerms.IsTrial(lic);

        if (lic.IsFree)
            FreePlanModules(lic, modules, trustedNow);

        // Fiscal never survives a trial (REQ-005.22).
        if (trial)
        {
            modules.Remove(LicenseModule.FiscalDevice);
            // A trial with no end date cannot be timed, so it locks straight away instead of
            // running open-ended.
            if (lic.ExpiresAt is null)                       // no trial window defined
                return new(LicenseTermOutcome.TrialExpired, modules, DaysLeft: 0);
        }
        // Subscription phases return early; any other phase falls through to the perpetual rules
        // below.
        var phase = SubscriptionTerms.Evaluate(lic, trustedNow);
        switch (phase.Phase)
        {
            case SubscriptionPhase.TrialActive:
                return new(LicenseTermOutcome.TrialActive, modules,
                    Warning: Messages.Format(ht.jo.Ce(), phase.DaysLeft), DaysLeft: phase.DaysLeft);
            case SubscriptionPhase.TrialEnded:
                return new(LicenseTermOutcome.TrialExpired, modules, DaysLeft: 0);
            case SubscriptionPhase.Grace:
                // Clamped so the last partial day still reads as 1 day left, never 0, while grace
                // is in force.
                var grace = Math.Max(1, phase.DaysLeft);
                return new(LicenseTermOutcome.SubscriptionGrace, modules, GraceEndsAt: phase.GraceEndsAt,
                    Warning: Messages.Format(ht.jo.Cg(), grace), DaysLeft: grace);
            case SubscriptionPhase.Locked:
                return new(LicenseTermOutcome.SubscriptionExpired, modules, GraceEndsAt: phase.GraceEndsAt, DaysLeft: 0);
        }
        // A perpetual licence with services-until is handled here and never reaches the
        // updates-until grace check below.
        if (lic is { Type: LicenseType.Perpetual, ServicesUntil: { } servicesUntil })
        {
            if (trustedNow > servicesUntil)
            {
                // Past services-until the licence stays Valid; only the renewal-lapsed modules are
                // dropped.
                modules.RemoveAll(m => ModuleCatalog.RenewalLapsedExcluded.Contains(m));
                return new(LicenseTermOutcome.Active, modules,
                    Warning: Messages.Get(ht.jo.Ch()), DaysLeft: 0);
            }

            // Ceiling counts a partial day as a full one: 29.2 days left gives 30, which is still
            // inside the 30-day warning.
            var days = (int)Math.Ceiling((servicesUntil - trustedNow).TotalDays);
            return days <= RenewalWarningDays
                ? new(LicenseTermOutcome.Active, modules, Warning: Messages.Format(ht.jo.Ci(), Math.Max(1, days)), DaysLeft: days)
                : new(LicenseTermOutcome.Active, modules, DaysLeft: days);
        }

        // Updates-until grace for purchased licences (REQ-005.28: 3 days after updates-until, explicit legacy
        // grace if later). Licences without updates-until keep no time limit (REQ-005.29).
        if (lic is { Type: LicenseType.Perpetual, UpdatesUntil: { } updatesUntil } &&
            trustedNow > updatesUntil)
        {
            // An explicit grace end wins only if it is later than updates-until; otherwise grace
            // is updates-until plus 3 days, for example the 10th gives the 13th.
            var until = lic.GraceEndsAt is { } legacy && legacy > updatesUntil ? legacy : updatesUntil.AddDays(SubscriptionGraceDays);
            if (trustedNow <= until)
            {
                // Ceiling and the floor of 1 keep the last hours of grace showing as 1 day.
                var days = Math.Max(1, (int)Math.Ceiling((until - trustedNow).TotalDays));
                return new(LicenseTermOutcome.SubscriptionGrace, modules, GraceEndsAt: until,
                    Warning: Messages.Format(ht.jo.Cg(), days), DaysLeft: days);
            }

            return new(LicenseTermOutcome.SubscriptionExpired, modules, GraceEndsAt: until, DaysLeft: 0);
        }

        return new(LicenseTermOutcome.Active, modules);
    }

    /// <summary>FREE RULE (licensing.md §3.9.1): while full access is active, only the trial-stage exclusions
    /// are removed. Otherwise every paid add-on is removed, the QR menu stays when the licence carries the
    /// QrMenuBasic entitlement, and the fiscal module is removed when a finite full-access period exists
    /// without a paid fiscal link.</summary>
    public static void FreePlanModules(LicensePayload lic, List<LicenseModule> modules, DateTime trustedNow)
    {
        var effective = lic.EffectiveLimits;
        // A null EffectiveLimits counts as not full access, so the full free-plan exclusions
        // apply.
        if (effective?.IsFullAccess(trustedNow) == true)
        {
            modules.RemoveAll(m => ModuleCatalog.TrialFullStageExcluded.Contains(m));
            return;
        }

        // Read before the exclusions run, because the QR menu may be among the modules removed
        // next.
        var keepMenu = effective?.QrMenuBasic == true && modules.Contains(LicenseModule.QrMenu);
        modules.RemoveAll(m => ModuleCatalog.FreeExcludedModules.Contains(m));
        if (keepMenu)
            modules.Add(LicenseModule.QrMenu);
        // An expired finite paid tail must not keep the admin fiscal grant alive after full access lapses.
        if (effective?.FullAccessUntil is not null &&
            lic.FiscalServices is not { LinkBasis: FiscalLinkBasis.Paid, LinkDevices: > 0 })
            modules.Remove(LicenseModule.FiscalDevice);
    }
}
