/*
 * Immutable outcome of an updater self-update, with versions, detail and optional code.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Galvotec.Update;

public sealed record UpdaterSelfUpdateResult(
    UpdaterSelfUpdateOutcome Outcome,
    string? FromVersion,
    string? ToVersion,
    string Detail,
    string? Code = null);
