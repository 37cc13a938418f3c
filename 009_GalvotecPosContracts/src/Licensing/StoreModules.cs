using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Licensing;

/// <summary>
/// One purchasable module as seen by a store's own backend. Compiled-in security model is preserved: the STORE
/// backend never sees a private key — the Galvotec license server issues a signed catalog PROJECTION (key-id, nonce,
/// prices, purchase URL) which the store backend verifies with the publisher public key and then projects to
/// this DTO for its UI. Prices show in the displayed gross currency (sales tax policy); absent prices =
/// <see cref="StoreModulesDto.PricesAvailable"/>=false (local/dev). Defined once here in the shared Contracts library
/// and consumed by the store backend, the license server and desktop — same "no forked public contracts" boundary as
/// the rest of the licensing DTOs.
/// </summary>
public sealed record StoreModuleDto(
    LicensedModule Module,
    string DisplayName,
    string? Description,
    decimal? AnnualPrice,
    string? Currency,
    bool Enabled,
    bool Purchasable,
    decimal? AnnualPriceGross = null);

/// <summary>
/// When PricesAvailable is false, the per-module prices are absent.
/// </summary>
public sealed record StoreModulesDto(
    IReadOnlyList<StoreModuleDto> Modules,
    bool PricesAvailable,
    bool IsTrial,
    string? PurchaseUrl,
    string? Message);

/// <summary>
/// Activate a store-purchased license on a desktop POS (activation assist, V2): the desktop sends its device
/// fingerprint + installation id with the key; the STORE backend forwards to the Galvotec license server (Authorization:
/// StoreBackend service token, <c>Kod16Licensing:ServiceToken</c>) which records the install as
/// <c>source:desktop-return</c>. Defined once here (shared contract) so the store backend, the license server and the
/// desktop agree — same boundary as the licensing DTOs.
/// </summary>
public sealed record ActivateLicenseRequest
{
    /// <summary>
    /// 25 to 40 characters, so both the plain raw key and the longer hardware-bound form pass.
    /// Anything shorter than 25 fails validation before any lookup runs.
    /// </summary>
    [Required]
    [StringLength(40, MinimumLength = 25)]    // Offline-repair may send the HARDWARE-BOUND raw key (AAAAA-BBBBB-CCCCC-DDDDD-EEEEE-Z4-HW)
    public string LicenseKey { get; init; } = string.Empty;
}

/// <summary>
/// In-app setup activation — the desktop has a key in hand and wants to add/repair/move the license WITHOUT
/// logging in. Fingerprint + installationId come from the authenticated install context (DesktopGetLicenseStatusEndpoint),
/// same as the logged-in import path.
/// </summary>
public sealed record SetupActivateRequest
{
    /// <summary>
    /// Keep these bounds in step with ActivateLicenseRequest, since both requests accept the same
    /// key shapes.
    /// </summary>
    [Required]
    [StringLength(40, MinimumLength = 25)]    // Z4 raw key, or a hardware-bound raw key
    public string LicenseKey { get; init; } = string.Empty;
}

/// <summary>
/// First-install activation by phone OTP — NO existing key needed, public endpoints. Step 1: send the phone;
/// the server resolves the paid install(s) and dispatches an OTP that names the BIZ(es). Never echoes a key.
/// </summary>
public sealed record SetupClaimOtpRequest
{
    /// <summary>
    /// Length is checked on the raw input, before any server-side normalization. Separators
    /// therefore count toward the 10 to 20 character limit.
    /// </summary>
    [Required]
    [StringLength(20, MinimumLength = 10)]    // E.164-ish; the server normalizes whitespace/separators
    public string Phone { get; init; } = string.Empty;
}

/// <summary>
/// Both timings are given in seconds.
/// </summary>
public sealed record SetupClaimOtpResultDto(Guid ClaimId, int ExpiresInSeconds, int ResendAfterSeconds, string Message);

public sealed record SetupClaimVerifyRequest
{
    /// <summary>
    /// This has no Required attribute. A missing ClaimId binds to Guid.Empty and still passes
    /// validation.
    /// </summary>
    public Guid ClaimId { get; init; }

    /// <summary>
    /// Exactly 6 characters, because minimum and maximum are equal. Only the length is checked
    /// here, so non-digit characters still pass.
    /// </summary>
    [Required]
    [StringLength(6, MinimumLength = 6)]
    public string Code { get; init; } = string.Empty;
}

/// <summary>
/// Online offline-renewal request: "give me a one-time offline token of N days so this PC can keep working offline
/// after the trial expires". Tenant + fingerprint come from the ITokenResolver (NEVER from the client body); the
/// server reads the LIVE license status to decide whether a token is admitted (ShowOfflinePath / trial / offline churn)
/// and refuses SUSPENDED/REVOKED/OFFLINE_GRACE/expired — the downloaded one-time token carries no device binding, so this
/// gate is what keeps trial→suspend honest. Empty body (server picks the default horizon) or RequestedDays 0..90 (the
/// client TTL selector; default 14 when 0/omitted). Over-cap is clamped server-side, never a hard reject.
/// </summary>
public sealed record OfflineChallengeRequest
{
    /// <summary>
    /// Range 0..90 is inclusive, so 90 passes validation and 91 fails it, and 0 also passes.
    /// Because the property is a plain int, an omitted field binds to 0 and looks the same as an
    /// explicit 0.
    /// </summary>
    [Range(0, 90)]
    public int RequestedDays { get; init; }
}
