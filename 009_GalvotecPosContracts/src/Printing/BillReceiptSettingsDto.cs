using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Printing;

// The receipt design: an optional uploaded logo plus the little extras printed on the
// bill. Every field is optional, so a blank restaurant still ships a plain receipt.
public sealed record BillReceiptSettingsDto
{
    // The widest / tallest logo we accept, in printer dots.
    public const int MaxLogoWidth = 384;

    /// <summary>
    /// Caps the logo height in printer dots; the Range check on LogoHeight reads this constant, so
    /// changing it moves the validation bound too.
    /// </summary>
    public const int MaxLogoHeight = 240;

    /// <summary>
    /// Zero is allowed because a receipt without a logo carries zero dimensions; HasLogo treats
    /// zero as "no logo".
    /// </summary>
    [Range(0, MaxLogoWidth)]
    public int LogoWidth { get; init; }

    [Range(0, MaxLogoHeight)]
    public int LogoHeight { get; init; }

    // The logo image inline as a data URL. Empty/null means "no logo". Capped so a
    // bad client can't bloat the settings blob.
    [StringLength(16_000)]
    public string? LogoData { get; init; }

    // A "thank you" / promo line printed on the receipt.
    [StringLength(120)]
    public string? ThankYouNote { get; init; }

    // ─── Wifi nudge ──────────────────────────────────────────────────────────
    [StringLength(60)]
    public string? WifiName { get; init; }

    /// <summary>
    /// Validated only for length here; any format check happens outside this record.
    /// </summary>
    [StringLength(60)]
    public string? WifiPassword { get; init; }

    // ─── Google review nudge ─────────────────────────────────────────────────
    // The URL behind the receipt's review prompt.
    [StringLength(300)]
    public string? GoogleReviewUrl { get; init; }

    // ─── Rewards ─────────────────────────────────────────────────────────────
    // Print a loyalty programme QR block on the receipt.
    public bool ShowLoyaltyQr { get; init; } = true;

    /// <summary>
    /// Only length is checked here, so an empty or missing URL passes even while ShowLoyaltyQr is
    /// true.
    /// </summary>
    [StringLength(300)]
    public string? LoyaltyQrUrl { get; init; }

    // ─── Misc ────────────────────────────────────────────────────────────────
    // Show a per-person share of the bill total on the receipt.
    public bool ShowPerPerson { get; init; } = true;

    // Print the bill the moment a table asks for it.
    public bool AutoPrintOnBillRequest { get; init; } = true;

    // Whether a fully-formed logo was uploaded — a stray data string without
    // dimensions (or vice versa) counts as "no logo".
    public bool HasLogo =>
        LogoWidth > 0 && LogoHeight > 0 && !string.IsNullOrEmpty(LogoData);
}
