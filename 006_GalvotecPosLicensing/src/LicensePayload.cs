namespace Galvotec.Pos.Licensing;

/// <summary>
/// Immutable licence record with init-only properties; the members marked JsonIgnore are computed
/// from stored ones and are never serialized on their own.
/// </summary>
public sealed record LicensePayload
{
    /// <summary>
    /// Schema defaults to CurrentSchema, so a payload built without setting Schema reports 1;
    /// MaxSupportedSchema equals DirhexSchema.
    /// </summary>
    public const int CurrentSchema = 1;
    public const int DirhexSchema = 2;
    public const int MaxSupportedSchema = 2;

    /// <summary>
    /// Signed-document format of a licence: the value the manager installs and probes with, so the
    /// evaluator verifies against the same one.
    /// </summary>
    public static string DocumentKind => ht.jo.GH();

    public const string ProductLokmo = "lokmo";
    public const string ProductDirhex = "dirhex";

    /// <summary>
    /// Null, empty or whitespace-only input falls back to "lokmo"; anything else is trimmed and
    /// lowercased with the invariant culture, so " Dirhex " becomes "dirhex" and unknown names pass
    /// through unchanged.
    /// </summary>
    public static string NormalizeProduct(string? product) =>
        string.IsNullOrWhiteSpace(product) ? ProductLokmo : product.Trim().ToLowerInvariant();

    public int Schema { get; init; } = CurrentSchema;
    public string Product { get; init; } = ProductLokmo;

    [System.Text.Json.Serialization.JsonIgnore]
    public string EffectiveProduct => NormalizeProduct(Product);
    public int? IncludedTerminals { get; init; }
    public IReadOnlyList<ExtraTerminalRight>? ExtraTerminals { get; init; }
    public IReadOnlyDictionary<string, DateTime>? ModuleUntil { get; init; }

    public Guid LicenseId { get; init; }
    public string Serial { get; init; } = "";
    public Guid TenantId { get; init; }
    public string TenantName { get; init; } = "";
    public Guid? LocationId { get; init; }

    public Edition Edition { get; init; }
    public LicenseType Type { get; init; }
    public IReadOnlyList<LicenseModule> Modules { get; init; } = Array.Empty<LicenseModule>();
    public int MaxTerminals { get; init; }
    public DateTime ValidFrom { get; init; }
    public DateTime? ExpiresAt { get; init; }
    public DateTime? UpdatesUntil { get; init; }
    public ReleaseChannel Channel { get; init; } = ReleaseChannel.Stable;
    public LicenseRecordStatus Status { get; init; } = LicenseRecordStatus.Active;
    public string? StatusReason { get; init; }

    public Guid DeviceId { get; init; }
    public HardwareBinding Hardware { get; init; } = new();
    public UsbBinding? Usb { get; init; }

    public DateTime IssuedAt { get; init; }
    public DateTime RefreshAfter { get; init; }
    public DateTime LeaseExpiresAt { get; init; }
    public int LeaseDays { get; init; } = 30;
    public bool HardLockOnLeaseEnd { get; init; } = false;

    public int UsbExtraLeaseDays { get; init; } = 0;

    public bool OfflineCodeRenewalAllowed { get; init; } = true;
    public int OfflineCodeMaxDays { get; init; } = 30;
    public string? OfflineCodeSecret { get; init; }

    /// <summary>
    /// The getter ORs the stored flag with a serial check, so a payload whose Serial passes
    /// SubscriptionTerms.IsTrialSerial reads as a trial even if init set false. Because the
    /// serializer reads this getter, such a payload writes true, and only a false result is
    /// omitted.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsTrial
    {
        get => field || SubscriptionTerms.IsTrialSerial(Serial);
        init;
    }
    public DateTime? GraceEndsAt { get; init; }

    /// <summary>
    /// A payload without a plan field reads as paid, because the default is Full.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public LicensePlan Plan { get; init; } = LicensePlan.Full;
    public PlanLimits? Limits { get; init; }

    public FiscalServices FiscalServices { get; init; } = FiscalServices.None;

    public PackageRights? Rights { get; init; }

    public DateTime? ServicesUntil { get; init; }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsFree => Plan == LicensePlan.Free;

    [System.Text.Json.Serialization.JsonIgnore]
    public PlanLimits? EffectiveLimits => IsFree ? (Limits ?? PlanLimits.FreeDefaults) : null;

    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsPerpetual => Type == LicenseType.Perpetual;
}
