namespace Galvotec.Pos.Licensing;

/// <summary>
/// The verdict one evaluation gives: state, message key text, capabilities and the licence's
/// modules. Operational means the licence runs normally (valid, with warnings or in grace);
/// restricted mode can still sell but not open a new day.
/// </summary>
public sealed record LicenseStatus
{
    public LicenseState State { get; init; }
    public string Message { get; init; } = "";
    public OperationCapabilities Capabilities { get; init; } = OperationCapabilities.Locked;
    public LicensePayload? License { get; init; }
    public IReadOnlyCollection<LicenseModule> Modules { get; init; } = [];
    public IReadOnlyList<string> Warnings { get; init; } = [];
    public bool RefreshRecommended { get; init; }
    /// <summary>The trusted time of the evaluation; null when it ended before the clock was read.</summary>
    public DateTime? EvaluatedAt { get; init; }
    public DateTime? GraceEndsAt { get; init; }
    public FiscalLinkState? FiscalLink { get; init; }

    public bool IsOperational =>
        State is LicenseState.Valid or LicenseState.ValidWithWarnings or LicenseState.SubscriptionGrace;

    public bool IsRestricted => Capabilities is { CanSell: true, CanOpenNewDay: false };

    public bool IsFullyValid => IsOperational && !IsRestricted;

    /// <summary>Operational or restricted: the till can still be used.</summary>
    public bool IsAccessible => IsOperational || IsRestricted;

    public bool GraceActive => State == LicenseState.SubscriptionGrace;

    public bool IsTrial => License?.IsTrial == true;

    public DateTime? TrialEndsAt => IsTrial ? License!.ExpiresAt : null;

    public LicensePlan Plan => License?.Plan ?? LicensePlan.Full;

    public PlanLimits? Limits => License?.EffectiveLimits;

    /// <summary>A free plan still inside its full-access period.</summary>
    public bool IsTrialFullStage => Limits?.IsFullAccess(EvaluatedAt ?? DateTime.UtcNow) == true;

    public bool HasModule(LicenseModule module) => Modules.Contains(module);

    /// <summary>Whole days from the evaluation time to <paramref name="at"/>, partial days rounded up, never negative.</summary>
    public int? DaysUntil(DateTime? at) => at is { } when
        ? Math.Max(0, (int)Math.Ceiling((when - (EvaluatedAt ?? DateTime.UtcNow)).TotalDays))
        : null;
}
