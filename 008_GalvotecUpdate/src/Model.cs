using System.Text.Json.Serialization;

namespace Galvotec.Update;

// UpdateFormat, UpdateFileEntry and UpdateManifest stand twice; the copies built are in UpdateFormat.cs
// (its Json options also take AllowOutOfOrderMetadataProperties from here). This UpdateManifest is a
// manifest form that no code reads; the built one is the signed envelope.
#if false
/// <summary>
/// Shared JSON settings for manifests, journals and installed-state files; Web defaults give
/// camelCase names and case-insensitive reading.
/// </summary>
public static class UpdateFormat
{
    /// <summary>
    /// Out-of-order metadata lets polymorphic type markers appear anywhere in the object rather
    /// than only first.
    /// </summary>
    public static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        AllowOutOfOrderMetadataProperties = true
    };

    /// <summary>
    /// Copies every setting of Json and only adds indentation, so reading and writing stay
    /// consistent.
    /// </summary>
    public static readonly System.Text.Json.JsonSerializerOptions JsonIndented = new(Json) { WriteIndented = true };
}

/// <summary>
/// Path is relative to the scanned root with '/' separators; Sha256 is compared case-insensitively.
/// </summary>
public sealed record UpdateFileEntry(string Path, long Size, string Sha256);

public sealed record UpdateManifest(
    int ManifestVersion,
    string Kind,
    string Component,
    string Version,
    string MinUpdaterVersion,
    UpdatePackage Package,
    UpdatePackage? Full,
    UpdateTarget Target,
    string? TargetDirectory,
    string? BaseVersion,
    UpdatePackage? Delta,
    int ChangedFiles,
    string? MinimumFromVersion = null);
#endif

public sealed record UpdatePackage(string FileName, string Url, long Size, string Sha256);

public sealed record UpdateTarget(string Mode, string Directory, string? Service);

/// <summary>
/// PayloadJson is kept as a string so the signature covers the exact bytes, not a re-serialized
/// form.
/// </summary>
public sealed record UpdateEnvelope(
    int PayloadVersion,
    string PayloadJson,
    string KeyId,
    string Signature);

public sealed record UpdateCapability(int EnvelopeVersion, int ManifestVersion, string[] Actions, string? UpdaterId, string? UpdaterPublicKey);

// Updater lifecycle journal.
public enum ApplyPhase
{
    /// <summary>
    /// Values are persisted in journals; renumbering would misread existing files.
    /// </summary>
    Prepared = 0,
    DatabaseBackedUp = 1,
    SchemaMigrated = 2,
    CodeCopied = 3,
    ValidationVerified = 4,
    Committed = 5,
    /// <summary>
    /// Phases from here on describe recovery after a failed apply.
    /// </summary>
    SchemaCompensated = 6,
    CodeRolledBack = 7,
    RolledBack = 8,
    RollbackQuarantined = 9,
    /// <summary>
    /// Server rollback under way; not terminal, so an interrupted rollback is taken up again.
    /// </summary>
    RollingBack = 10,
    /// <summary>
    /// Rollback stopped because the schema changed in a way the previous version cannot run on.
    /// </summary>
    RollbackHalted = 11
}

public sealed record ApplyJournal
{
    public string Component { get; init; } = "";
    public string FromVersion { get; init; } = "";
    public string ToVersion { get; init; } = "";
    public ApplyPhase Phase { get; init; }
    public string? BackupFile { get; init; }
    public bool DatabaseTouched { get; init; }
    // Schema snapshot rendering reported by the executed package.
    public bool SchemaReported { get; init; }
    public string? SchemaBefore { get; init; }
    public string? SchemaAfter { get; init; }
    public bool SchemaExpandOnly { get; init; }

    // Snapshot did not change.
    [JsonIgnore]
    public bool SchemaUnchanged => SchemaReported && SchemaBefore is not null &&
        string.Equals(SchemaBefore, SchemaAfter, StringComparison.Ordinal);

    // Snapshot changed and the change was expand-only.
    [JsonIgnore]
    public bool SchemaChangedExpandOnly => SchemaReported && SchemaBefore is not null && SchemaAfter is not null
        && !SchemaUnchanged && SchemaExpandOnly;
    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }

    [JsonIgnore]
    public bool IsTerminal => Phase is ApplyPhase.Committed or ApplyPhase.RolledBack or ApplyPhase.RollbackQuarantined;
}

// Installed-version record per component.
public sealed record InstalledState
{
    /// <summary>
    /// Component names match case-insensitively, e.g. "Api" and "api" share one entry.
    /// </summary>
    public Dictionary<string, InstalledComponent> Components { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);
}

public sealed record InstalledComponent
{
    public string Version { get; init; } = "";
    public string? Label { get; init; }
    public string? PreviousVersion { get; init; }
    public bool RollbackSafe { get; init; }
    // Highest version seen, marks downgrades.
    public string HighestSeen { get; init; } = "";
    public DateTimeOffset At { get; init; }
}
