/*
 * Holds the settings for an updater self-update and the journal record that tracks a file swap's
 * progress. The journal's Phase moves among staging, staged and switching, and its two lists keep
 * the new and old file entries.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Galvotec.Update;

public sealed class UpdaterSelfUpdateOptions
{
    public required UpdateKeyRing Ring { get; init; }
    public required IInstallFolderGuard Guard { get; init; }
    public Action<string>? Log { get; init; }
    public Func<bool>? BeforeSwitch { get; init; }
    public Action<string>? Step { get; init; }
    /// <summary>
    /// Defaults to two seconds when not set.
    /// </summary>
    public TimeSpan RetryInterval { get; init; } = TimeSpan.FromSeconds(2);
}

public sealed record UpdaterSwapJournal
{
    public const string PhaseStaging = "staging";
    public const string PhaseStaged = "staged";
    public const string PhaseSwitching = "switching";

    public string Phase { get; init; } = PhaseStaging;
    public string? FromVersion { get; init; }
    public string? ToVersion { get; init; }
    public List<UpdateFileEntry> Files { get; init; } = [];
    public List<UpdateFileEntry> OldFiles { get; init; } = [];
    public string? OldPath { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
}
