/*
 * Immutable record announcing a menu package by its id, version and issue time.
 */
using System;

namespace Galvotec.Pos.Contracts.Realtime;

public sealed record BranchMenuPackageAvailableEvent(
    Guid PackageId,
    long Version,
    DateTime IssuedAt,
    DateTimeOffset At);
