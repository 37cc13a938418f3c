/*
 * Pairs a menu snapshot with the ETag string stored beside it.
 */
using Galvotec.Pos.Contracts.Menu;

namespace Galvotec.Pos.Server.Services;

public sealed record MenuSnapshotEntry(MenuSnapshotDto Snapshot, string ETag);
