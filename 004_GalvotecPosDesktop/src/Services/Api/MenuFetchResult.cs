/*
 * Holds a menu fetch outcome: the not-modified flag, optional snapshot and ETag.
 */
using Galvotec.Pos.Contracts.Menu;

namespace Galvotec.Pos.Desktop.Services.Api;

public sealed record MenuFetchResult(bool NotModified, MenuSnapshotDto? Snapshot, string? ETag);
