/*
 * Two immutable records carry QR menu data: one holds module, cloud, publish and product-count
 * status, and the other holds the restaurant details shown to customers.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.QrMenu;

public sealed record QrMenuStatusDto
{
    public bool ModuleEnabled { get; init; }
    public bool Enabled { get; init; }
    public bool CloudReady { get; init; }
    /// <summary>
    /// Publish state and its timestamps sit beside LastError, so a failed attempt can be reported
    /// together with the last successful version.
    /// </summary>
    public QrMenuPublishState State { get; init; }
    public string? Slug { get; init; }
    public string? MenuUrl { get; init; }
    /// <summary>
    /// Defaults to an empty string rather than null, unlike the optional MenuUrl and Slug.
    /// </summary>
    public string PublicBaseUrl { get; init; } = "";
    public string? PublishedVersion { get; init; }
    public DateTimeOffset? LastPublishedAt { get; init; }
    public DateTimeOffset? LastAttemptAt { get; init; }
    public string? LastError { get; init; }
    public int PendingImages { get; init; }
    public int ProductCount { get; init; }
    public int ProductsWithPhoto { get; init; }
    public int SoldOutCount { get; init; }
}

/// <summary>Müşteriye gösterilen restoran bilgileri.</summary>
public sealed record QrMenuSettingsDto
{
    public bool Enabled { get; init; }
    public string Slug { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string? Tagline { get; init; }
    public string? TaglineEn { get; init; }
    /// <summary>
    /// Theme and DefaultLanguage start from QrMenuConstants values when an initializer leaves them
    /// unset.
    /// </summary>
    public string Theme { get; init; } = QrMenuConstants.DefaultTheme;
    public string? PrimaryColor { get; init; }
    public bool EnglishEnabled { get; init; }
    public string DefaultLanguage { get; init; } = QrMenuConstants.DefaultLanguage;
    public string? Address { get; init; }
    public string? City { get; init; }
    public string? Phone { get; init; }
    /// <summary>
    /// True unless an initializer sets it false.
    /// </summary>
    public bool ShowPrices { get; init; } = true;
    public bool HasLogo { get; init; }
}
