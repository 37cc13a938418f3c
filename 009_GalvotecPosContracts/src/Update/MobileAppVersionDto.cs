namespace Galvotec.Pos.Contracts.Update;

/// <summary>
/// Read-only snapshot of the newest mobile APK published on the server.
///
/// <para>
/// <see cref="App"/> identifies which app the snapshot belongs to, so that
/// another APK variant can be tracked separately.
/// </para>
/// </summary>
public sealed record MobileAppVersionDto(
    /// <summary>App key, e.g. "mobile".</summary>
    string App,
    /// <summary>Latest published version name, e.g. "9.5.0+115".</summary>
    string LatestVersion,
    /// <summary>Numeric Android <c>versionCode</c> of the latest version.</summary>
    int VersionCode,
    /// <summary>Minimum supported version name.</summary>
    string MinVersion,
    /// <summary>URL the mobile APK is downloaded from.</summary>
    string ApkUrl,
    /// <summary>SHA-256 hex of the APK bytes.</summary>
    string Sha256,
    /// <summary>APK size in bytes.</summary>
    long Size,
    /// <summary>Operator-facing release notes.</summary>
    string Notes,
    /// <summary>Time the published APK was last updated.</summary>
    DateTime UpdatedAt,
    /// <summary>Time the snapshot was fetched, if known.</summary>
    DateTimeOffset? FetchedAt);
