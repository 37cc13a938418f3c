using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Auth;

/// <summary>
/// First-run setup of a new restaurant with its admin user.
/// </summary>
public sealed record SetupRequest
{
    /// <summary>
    /// Both bounds apply only to a non-null value; Required rejects null, empty and whitespace-only
    /// names before the length check runs.
    /// </summary>
    [Required, StringLength(100, MinimumLength = 1)]
    public string RestaurantName { get; init; } = string.Empty;

    /// <summary>
    /// StringLength counts UTF-16 code units, so some characters use two of the 60.
    /// </summary>
    [Required, StringLength(60, MinimumLength = 1)]
    public string AdminName { get; init; } = string.Empty;

    /// <summary>
    /// Pin is a custom attribute whose rule lives elsewhere; Required still rejects a missing or
    /// blank PIN first.
    /// </summary>
    [Required, Pin]
    public string AdminPin { get; init; } = string.Empty;

    /// <summary>Optional branch name.</summary>
    [StringLength(100)]
    public string? BranchName { get; init; }

    /// <summary>Three-letter currency code.</summary>
    [RegularExpression("^[A-Za-z]{3}$")]
    public string? CurrencyCode { get; init; }

    /// <summary>
    /// Selectable tax rates in percent, at most six entries.
    /// </summary>
    [MaxLength(6)]
    public List<decimal>? TaxRatePercents { get; init; }

    /// <summary>Default tax rate in percent.</summary>
    [Range(0, 100)]
    public decimal? DefaultTaxRatePercent { get; init; }

    /// <summary>Optional service charge in percent.</summary>
    [Range(0, 100)]
    public decimal? ServiceChargePercent { get; init; }

    /// <summary>
    /// Local hour (0-23) at which the business day starts.
    /// </summary>
    [Range(0, 23)]
    public int? BusinessDayStartHour { get; init; }

    /// <summary>Optional register name.</summary>
    [StringLength(40)]
    public string? RegisterName { get; init; }

    /// <summary>Optional text printed at the foot of customer receipts.</summary>
    [StringLength(500)]
    public string? ReceiptFooter { get; init; }

    /// <summary>
    /// Optional passphrase for backups.
    /// </summary>
    [StringLength(128)]
    public string? BackupPassphrase { get; init; }
}
