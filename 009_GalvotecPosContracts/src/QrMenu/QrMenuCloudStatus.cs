/*
 * Immutable record of cloud menu state; every field except the integer image count may be null.
 */
namespace Galvotec.Pos.Contracts.QrMenu;

public sealed record QrMenuCloudStatus(
    string? Slug, string? Version, DateTimeOffset? PublishedAt, string? MenuUrl, int ImageCount);
