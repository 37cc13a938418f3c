/*
 * Holds the shared contract between an update requester and the applier: outcome strings, the
 * request record, the per-step record and the result record. The records are init-only data
 * shapes, and the 30-minute MaxAge is only declared here, not checked.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galvotec.Update;

/// <summary>
/// Sonuç dosyasındaki sonuç sınıfları.
/// </summary>
public static class UpdateOutcome
{
    public const string Downloaded = "downloaded";
    public const string Deferred = "deferred";
    public const string Installed = "installed";
    public const string Failed = "failed";
    public const string RolledBack = "rolled_back";
    public const string Rejected = "rejected";

    /// <summary>
    /// Only failed and rolled_back count as failures; rejected, deferred, downloaded, installed and
    /// any unknown string return false.
    /// </summary>
    public static bool IsFailure(string outcome) => outcome is Failed or RolledBack;
}

/// <summary>
/// Uygulayıcıya verilen uygulama isteği.
/// </summary>
public sealed record ApplyRequest
{
    /// <summary>
    /// İstek bayat sayılmadan geçebilecek en uzun süre.
    /// </summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Defaults to server, one of the three names UpdatePaths.ComponentFolder accepts.
    /// </summary>
    public string Component { get; init; } = "server";
    public string Version { get; init; } = "";
    public string ManifestFile { get; init; } = "";
    public string PackageFile { get; init; } = "";
    public string? DeltaBaseVersion { get; init; }
    public string? BackupFile { get; init; }
    public DateTimeOffset RequestedAt { get; init; }
    public string? Reason { get; init; }
    public bool RevertToPrevious { get; init; }
}

/// <summary>Uygulama boru hattının bir adımı.</summary>
public sealed record ApplyStep(string Name, DateTimeOffset At, string? Detail = null);

/// <summary>Uygulayıcının sonucu.</summary>
public sealed record ApplyResult
{
    public string Component { get; init; } = "";
    public string? FromVersion { get; init; }
    public string ToVersion { get; init; } = "";
    /// <summary>
    /// A result that never sets Outcome reads as failed.
    /// </summary>
    public string Outcome { get; init; } = UpdateOutcome.Failed;
    public string? Code { get; init; }
    public string? Detail { get; init; }
    public string? BackupFile { get; init; }
    public bool DatabaseRestored { get; init; }
    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset FinishedAt { get; init; }
    /// <summary>
    /// Each instance gets its own empty list, so steps added to one result never appear in another.
    /// </summary>
    public List<ApplyStep> Steps { get; init; } = [];
}
