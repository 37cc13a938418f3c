using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Promotions;

/// <summary>
/// Wejście do generowania kodów kuponów. Generuje N kodów kuponów dla promocji.
/// Limit batcha: 5000 kodów.
/// </summary>
public sealed record GenerateCouponsRequest
{
    /// <summary>
    /// The default of 1 produces a single code when Count is omitted.
    /// </summary>
    [Range(1, 5000)]
    public int Count { get; init; } = 1;

    /// <summary>
    /// Prefix is optional, up to 10 characters, added before the suffix whose length Length sets.
    /// </summary>
    [StringLength(10)]
    public string? Prefix { get; init; }

    /// <summary>Długość suffiksu (bez prefiksu i bez myślników). 5-16 sensownie.</summary>
    [Range(5, 16)]
    public int Length { get; init; } = 8;

    /// <summary>
    /// Null means no use limit; when set, the value must be 1 to 1,000,000, since Range skips null
    /// values.
    /// </summary>
    [Range(1, 1_000_000)]
    public int? MaxUses { get; init; } = 1;

    public DateOnly? ValidFrom { get; init; }
    public DateOnly? ValidTo { get; init; }

    [StringLength(60)]
    public string? BatchLabel { get; init; }

    /// <summary>Explicit codes — alternatywa dla Count + Prefix + Length.</summary>
    [MaxLength(500)]
    public List<string>? Codes { get; init; }
}

/// <summary>Pojedynczy wygenerowany kupon zwracany w response.</summary>
public sealed record CouponDto(
    Guid Id,
    Guid PromotionId,
    string Code,
    int? MaxUses,
    int UsedCount,
    int? RemainingUses,
    DateOnly? ValidFrom,
    DateOnly? ValidTo,
    bool IsActive,
    string? BatchLabel,
    DateTimeOffset CreatedAt);

/// <summary>
/// Wejście do walidacji kodu kuponu.
/// </summary>
public sealed record CouponValidateRequest
{
    /// <summary>
    /// Code is required and must be 4 to 32 characters; the default empty string is rejected by
    /// Required, so a missing code fails validation instead of being checked.
    /// </summary>
    [Required, StringLength(32, MinimumLength = 4)]
    public string Code { get; init; } = string.Empty;
}
