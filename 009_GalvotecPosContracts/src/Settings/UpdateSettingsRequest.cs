/*
 * Carries a full settings update whose DataAnnotations attributes bound each field, while property
 * initializers supply defaults for values a caller omits.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Settings;

public sealed record UpdateSettingsRequest
{
    /// <summary>
    /// Must hold 1 to 100 characters; an empty string fails Required.
    /// </summary>
    [Required, StringLength(100, MinimumLength = 1)]
    public string RestaurantName { get; init; } = string.Empty;

    /// <summary>
    /// Accepts exactly three ASCII letters in either case, so "try" passes too.
    /// </summary>
    [Required, RegularExpression("^[A-Za-z]{3}$")]
    public string CurrencyCode { get; init; } = "TRY";

    public bool ServiceChargeEnabled { get; init; }

    /// <summary>
    /// Inclusive bounds: 0, 12.5 and 100 pass, while 100.01 fails.
    /// </summary>
    [Range(0, 100)]
    public decimal DefaultServiceChargePercent { get; init; }

    [Range(0, 23)]
    public int BusinessDayStartHour { get; init; } = 5;

    public bool RequireOpenCashSessionForPayment { get; init; } = true;

    [Required, StringLength(40, MinimumLength = 1)]
    public string DefaultRegisterName { get; init; } = "Kasa 1";

    /// <summary>
    /// Null passes validation; only length over 500 fails.
    /// </summary>
    [StringLength(500)]
    public string? ReceiptHeader { get; init; }

    [StringLength(500)]
    public string? ReceiptFooter { get; init; }

    /// <summary>PIN'lerin en fazla gecerlilik suresi (gun); varsayilan 90.</summary>
    [Range(0, 3650)]
    public int PinMaxAgeDays { get; init; } = 90;

    /// <summary>
    /// Starts empty rather than null; no attribute rejects duplicate entries.
    /// </summary>
    public List<Permission> ApprovalRequiredPermissions { get; init; } = new();

    /// <summary>Gun kapanis saati (HH:mm).</summary>
    [RegularExpression(@"^([01][0-9]|2[0-3]):[0-5][0-9]$")]
    public string? ClosingTime { get; init; }

    /// <summary>Stok duzeltme onay zorunlulugu.</summary>
    public bool? StockAdjustNeedsApproval { get; init; }
}
