/*
 * Normalizes fiscal device serial numbers and checks them against per-vendor format rules.
 * Normalize reduces input to uppercase ASCII letters and digits, Same compares two values in that
 * form, and IsValid expects input that is already normalized.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galvotec.Pos.Licensing;

public static class FiscalDeviceSerials
{
    public const int MaxLength = 20;

    public static IReadOnlyList<string> Vendors { get; } = new[] { "PAVO", "BEKO", "VERIfone", "INGENICO", "SINBO", "DIEBOLD" };

    public static string Normalize(string? value) => new((value ?? string.Empty)
        .Trim()
        .ToUpperInvariant()
        .Replace("İ", "I", StringComparison.Ordinal)
        .Where(char.IsAsciiLetterOrDigit)
        .ToArray());

    /// <summary>
    /// Returns the list's own spelling, e.g. "pavo " gives "PAVO"; vendors not in the list give
    /// null.
    /// </summary>
    public static string? CanonicalVendor(string? vendor) =>
        vendor is null ? null : Vendors.FirstOrDefault(v => string.Equals(v, vendor.Trim(), StringComparison.OrdinalIgnoreCase));

    public static bool IsPavo(string? vendor) => string.Equals(vendor?.Trim(), "PAVO", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// With MFD and a length of 9 to 20, at least six digits must follow.
    /// </summary>
    public static bool IsValidPavo(string normalized) =>
        normalized.Length is >= 9 and <= MaxLength
        && normalized.StartsWith("MFD", StringComparison.Ordinal)
        && normalized[3..].All(char.IsAsciiDigit);

    public static bool IsValid(string? vendor, string normalized)
    {
        if (IsPavo(vendor))
        {
            return IsValidPavo(normalized);
        }

        // The length test runs first, so normalized[0] is always in range.
        return normalized.Length is >= 6 and <= MaxLength
            && char.IsAsciiLetter(normalized[0])
            && normalized.Count(char.IsAsciiDigit) >= 4;
    }

    public static string InvalidMessage(string? vendor) => IsPavo(vendor)
        ? "PAVO seri numarası MFD ile başlamalı, sonrasında en az 6 rakam içermelidir."
        : "Seri numarası uzun, harf/rakam içeren tek bir cihaz kodu olmalıdır.";

    /// <summary>
    /// An empty normalized first value never matches, so two blank serials are not Same.
    /// </summary>
    public static bool Same(string? a, string? b)
    {
        var normalized = Normalize(a);
        return normalized.Length > 0 && normalized == Normalize(b);
    }
}
