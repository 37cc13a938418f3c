/*
 * Declares immutable records for promotion data: a full promotion that wraps its definition with
 * audit names and times, a flatter summary, and a template carrying default settings and a list of
 * steps, with no logic.
 */
namespace Galvotec.Pos.Contracts.Promotions;

public sealed record PromotionDto(
    Guid Id,
    PromotionDefinitionDto Definition,
    PromotionSource Source,
    bool IsArchived,
    int Revision,
    DateTimeOffset CreatedAt,
    string CreatedByName,
    DateTimeOffset UpdatedAt,
    string UpdatedByName,
    string Summary,
    int CouponCount,
    bool IsRunningNow);

/// <summary>
/// IsArchived defaults to false, so callers may leave it out; it is the only parameter here with a
/// default.
/// </summary>
public sealed record PromotionSummaryDto(
    Guid Id,
    string Name,
    PromotionKind Kind,
    PromotionTemplate Template,
    bool IsActive,
    int Priority,
    PromotionStacking Stacking,
    DateOnly? StartDate,
    DateOnly? EndDate,
    PromotionSource Source,
    string Summary,
    bool IsRunningNow,
    DateTimeOffset UpdatedAt,
    bool IsArchived = false);

/// <summary>
/// Defaults uses the same definition type that PromotionDto wraps as Definition.
/// </summary>
public sealed record PromotionTemplateDto(
    PromotionTemplate Template,
    PromotionKind Kind,
    string Title,
    string Description,
    string Example,
    PromotionDefinitionDto Defaults,
    IReadOnlyList<string> Steps);
