/*
 * Immutable record holding backup health, a message, an optional last-success time and an event
 * time.
 */
using System;

namespace Galvotec.Pos.Contracts.Realtime;

public sealed record BackupHealthEvent(
    bool Healthy,
    DateTimeOffset? LastSuccessAt,
    string Message,
    DateTimeOffset At);
