/*
 * Immutable data records for a QR menu: a restaurant profile whose init-only properties carry
 * display, contact and language settings with defaults, and a positional menu category holding
 * names, sort order and optional image ids.
 */
using System;
using System.Collections.Generic;

namespace Galvotec.Pos.Contracts.QrMenu;

/// <summary>
/// Restoran bilgisi — tema, dil, logo.
/// </summary>
public sealed record QrMenuProfile
{
    public string DisplayName { get; init; } = "";
    public string? Tagline { get; init; }
    public string? TaglineEn { get; init; }
    public string? LogoImageId { get; init; }
    public string Theme { get; init; } = "lokmo";
    public string? PrimaryColor { get; init; }
    /// <summary>
    /// Defaults to a one-entry list holding "tr", which matches the DefaultLanguage default.
    /// </summary>
    public IReadOnlyList<string> Languages { get; init; } = ["tr"];
    public string DefaultLanguage { get; init; } = "tr";
    public string? Address { get; init; }
    public string? City { get; init; }
    public string? Phone { get; init; }
    /// <summary>
    /// Prices are shown unless an initializer sets this to false.
    /// </summary>
    public bool ShowPrices { get; init; } = true;
}

/// <summary>
/// Menü kategorisi.
/// </summary>
public sealed record QrMenuCategory(
    Guid Id,
    string Name,
    string NameEn,
    int SortOrder,
    string? ImageId = null,
    string? ThumbImageId = null);
