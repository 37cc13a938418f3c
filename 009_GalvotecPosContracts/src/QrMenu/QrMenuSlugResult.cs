/*
 * Immutable record answering a slug check: an availability flag plus an optional reason and
 * suggestion.
 */
namespace Galvotec.Pos.Contracts.QrMenu;

public sealed record QrMenuSlugResult(string Slug, bool Available, string? Reason, string? Suggestion);
