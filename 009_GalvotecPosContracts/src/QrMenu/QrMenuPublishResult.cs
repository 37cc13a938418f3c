/*
 * Immutable record of a publish outcome; only Slug may be null, and Unchanged is a plain flag.
 */
namespace Galvotec.Pos.Contracts.QrMenu;

public sealed record QrMenuPublishResult(
    string Version, DateTimeOffset PublishedAt, string? Slug, string MenuUrl, bool Unchanged);
