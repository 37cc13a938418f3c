/*
 * Update cloud client: it checks for updates with query parameters, reports results with the local
 * state, and downloads a file given its expected size and SHA-256 hash.
 */
namespace Galvotec.Pos.Server.Update;

public interface IUpdateCloudClient
{
    Task<CloudCheckResponse> CheckAsync(IReadOnlyDictionary<string, string> query, CancellationToken ct);

    Task ReportAsync(IReadOnlyList<CloudReportItem> reports, string localState, CancellationToken ct);

    Task DownloadAsync(string downloadPath, string target, long size, string sha256, CancellationToken ct);
}
