/*
 * Defines the data contracts for sharing a central menu with branches: a validated branch profile,
 * a menu package envelope, an import request and the menu payload. The envelope holds the format
 * tag, a key id, the payload and a signature as plain strings. The import request wraps one
 * envelope and a dry-run flag. The payload carries target branch codes, the currency and the menu
 * lists.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galvotec.Pos.Contracts.MultiBranch;

public sealed record BranchProfileRequest
{
    [Required]
    [RegularExpression("^[A-Za-z0-9][A-Za-z0-9-]{1,19}$")]
    public string BranchCode { get; init; } = string.Empty;

    [Required]
    [StringLength(100, MinimumLength = 1)]
    public string BranchName { get; init; } = string.Empty;

    [StringLength(100)]
    public string? HeadOfficeName { get; init; }
}

public sealed record MenuPackageEnvelope
{
    /// <summary>
    /// Default value of Format when a new envelope is built.
    /// </summary>
    public const string FormatV1 = "GALVOTEC-MENU-1";

    [JsonPropertyName("format")]
    public string Format { get; init; } = FormatV1;

    [JsonPropertyName("kid")]
    public string Kid { get; init; } = string.Empty;

    [JsonPropertyName("payload")]
    public string Payload { get; init; } = string.Empty;

    [JsonPropertyName("sig")]
    public string Sig { get; init; } = string.Empty;
}

public sealed record ImportMenuPackageRequest
{
    [Required]
    public MenuPackageEnvelope Package { get; init; } = new();

    /// <summary>
    /// Defaults to false when omitted.
    /// </summary>
    public bool DryRun { get; init; }
}

public sealed record MenuPackagePayload
{
    /// <summary>
    /// Defaults to 1; Currency below defaults to "TRY" and each list starts empty.
    /// </summary>
    public int Schema { get; init; } = 1;
    public Guid PackageId { get; init; }
    public Guid TenantId { get; init; }
    public long Version { get; init; }
    public DateTime IssuedAt { get; init; }
    public string? Note { get; init; }

    public List<string> BranchCodes { get; init; } = new();
    public string Currency { get; init; } = "TRY";
    public List<CentralTaxRate> TaxRates { get; init; } = new();
    public List<CentralCategory> Categories { get; init; } = new();
    public List<CentralModifierGroup> ModifierGroups { get; init; } = new();
    public List<CentralProduct> Products { get; init; } = new();
    public List<CentralPriceOverride> PriceOverrides { get; init; } = new();
}

public sealed record CentralTaxRate
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public decimal RatePercent { get; init; }
}

public sealed record CentralCategory
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public int SortOrder { get; init; }
    public string? Color { get; init; }
    public string? KitchenStation { get; init; }

    /// <summary>
    /// Left out of the JSON output when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? ExtraStations { get; init; }
}
