/*
 * Lists cloud backups at a URL and downloads a chosen item into a directory, returning a string.
 * It also defines readiness states and exposes pairing.
 */
namespace Galvotec.Pos.Server.Services;

public enum CloudBackupReadiness
{
    Ready,
    NoLicenseModule,
    NotPaired
}

public interface ICloudBackupSource
{
    bool IsPaired { get; }
    Task<CloudBackupListing> ListAsync(string url, CancellationToken ct);
    Task<string> DownloadAsync(string url, CloudBackupListItem item, string directory, CancellationToken ct);
}
