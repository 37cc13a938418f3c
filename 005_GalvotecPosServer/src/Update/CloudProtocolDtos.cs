/*
 * Immutable records that model a cloud update check reply, nesting each offer's full package and
 * delta list inside the response alongside directives.
 */
namespace Galvotec.Pos.Server.Update;

/// <summary>
/// MobileApps is null unless supplied, so readers must check for null as well as for an empty list.
/// </summary>
public sealed record CloudCheckResponse(
    DateTime ServerTime,
    int CheckAfterSeconds,
    string Channel,
    List<CloudOffer> Offers,
    List<CloudDirective> Directives,
    List<CloudMobileApp>? MobileApps = null);

public sealed record CloudOffer(
    Guid ReleaseId,
    string Component,
    string Version,
    string Label,
    string Channel,
    string Manifest,
    bool Mandatory,
    bool RequiresFullInstall,
    string MinClientVersion,
    string MinServerVersion,
    CloudPackage Package,
    List<CloudDelta> Deltas);

public sealed record CloudPackage(string FileName, long Size, string Sha256, string DownloadPath);

public sealed record CloudMobileApp(
    string App,
    string LatestVersion,
    int VersionCode,
    string MinVersion,
    string ApkUrl,
    string Sha256,
    long Size,
    string Notes,
    DateTime UpdatedAt);
