using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

using Galvotec.Pos.Licensing;
using Galvotec.Pos.Licensing.Client;
using Galvotec.Pos.Server.Integration.Licensing;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Services;

/// <summary>Name of the cloud server's TLS pin set, which the backup client uses.</summary>
public sealed class CloudServerOptions
{
    public const string SectionName = "CloudServer";
}

/// <summary>Wire of the central backup store: routes and the failure codes the uploader reports.</summary>
public static class CloudBackupClient
{
    /// <summary>Code of a failure with no HTTP answer: DNS, refused connection, timeout.</summary>
    public const string NetworkCode = "network";

    /// <summary>Code of a call this terminal cannot sign, because it is not paired with the licence server.</summary>
    public const string NotPairedCode = "not_paired";

    /// <summary>Code of a download whose bytes do not match the catalogue's checksum.</summary>
    public const string ChecksumCode = "checksum";

    public const string Route = "/api/v1/backups";

    public static string ChunkRoute(Guid id, int index) => $"{Route}/{id:D}/chunks/{index}";

    public static string CompleteRoute(Guid id) => $"{Route}/{id:D}/complete";

    public static string ContentRoute(Guid id) => $"{Route}/{id:D}/content";
}

/// <summary>
/// Sends backup copies to the central store in chunks, signed with this terminal's licence, lists
/// and downloads them again. What happened last is kept in a small state file beside the backups,
/// so status screens, health and the retry of pending uploads read it without a network call.
/// </summary>
public sealed class CloudBackupUploader(
    IHttpClientFactory http,
    IOptionsMonitor<CloudBackupClientOptions> options,
    ServerLicense license,
    TimeProvider time,
    ILogger<CloudBackupUploader> logger) : IBackupUploader, ICloudBackupSource
{
    public const string HttpClientName = "galvotec-cloud-backup";

    public const string StateFileName = "cloud-upload-state.json";

    /// <summary>A failed last attempt is reported as failing once the last success is this old.</summary>
    public static readonly TimeSpan FailingAfter = TimeSpan.FromHours(24);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private static readonly SemaphoreSlim StateGate = new(1, 1);

    /// <summary>Last upload facts of one backup folder.</summary>
    public sealed class UploadState
    {
        public DateTimeOffset? LastSuccessAt { get; set; }

        public DateTimeOffset? LastAttemptAt { get; set; }

        public string? LastUploadedFile { get; set; }

        public string? LastError { get; set; }

        /// <summary>File names, oldest first, whose upload failed transiently and waits for a retry.</summary>
        public List<string> Pending { get; set; } = [];
    }

    private sealed record BeginUpload(
        string FileName, long SizeBytes, string Sha256, string Kind, string KeyKind,
        DateTimeOffset? ClientCreatedAt, int ChunkSizeBytes, CloudBackupSummaryDto? Summary);

    private sealed record BeginUploadResult(Guid BackupId, bool AlreadyInCloud, int NextChunk);

    public bool IsPaired => license.CreateSignedDeviceRequest(CloudBackupClient.Route) is not null;

    public CloudBackupReadiness Readiness =>
        !license.Has(LicenseModule.CloudBackup) ? CloudBackupReadiness.NoLicenseModule
        : !IsPaired ? CloudBackupReadiness.NotPaired
        : CloudBackupReadiness.Ready;

    public bool IsAvailable => Readiness == CloudBackupReadiness.Ready;

    /// <summary>The state of a folder; a missing or unreadable file reads as nothing uploaded yet.</summary>
    public static UploadState LoadState(string directory)
    {
        var path = Path.Combine(directory, StateFileName);
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<UploadState>(File.ReadAllText(path), Json) ?? new UploadState()
                : new UploadState();
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            return new UploadState();
        }
    }

    /// <summary>
    /// The cloud state shown on status screens and in health: no_license_module, not_paired, off
    /// (no address), failing, pending or ok.
    /// </summary>
    public static string HealthState(CloudBackupReadiness readiness, bool hasUrl, UploadState state, DateTimeOffset now)
    {
        if (readiness == CloudBackupReadiness.NoLicenseModule) return "no_license_module";
        if (readiness == CloudBackupReadiness.NotPaired) return "not_paired";
        if (!hasUrl) return "off";
        var lastFailed = state.LastError is not null
                         && (state.LastSuccessAt is null || state.LastAttemptAt > state.LastSuccessAt);
        if (lastFailed && (state.LastSuccessAt is not { } success || now - success > FailingAfter))
            return "failing";
        return state.Pending.Count > 0 || state.LastSuccessAt is null ? "pending" : "ok";
    }

    /// <summary>Background retry of the pending uploads; failures are only logged.</summary>
    public static async Task Retry(string directory, string url, IBackupUploader uploader, ILogger logger)
    {
        try
        {
            await uploader.RetryPendingAsync(directory, url, CancellationToken.None);
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "Retrying pending cloud backup uploads failed");
        }
    }

    public async Task UploadAsync(string path, string fileName, string url, CancellationToken ct)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        var attemptAt = time.GetUtcNow();
        await UpdateStateAsync(directory, s => s.LastAttemptAt = attemptAt, ct);
        try
        {
            var result = await SendAsync(path, fileName, url, directory, ct);
            await UpdateStateAsync(directory, s =>
            {
                s.LastSuccessAt = time.GetUtcNow();
                s.LastUploadedFile = fileName;
                s.LastError = null;
                s.Pending.RemoveAll(p => string.Equals(p, fileName, StringComparison.OrdinalIgnoreCase));
            }, ct);
            logger.LogInformation("Cloud backup {File} uploaded ({Chunks} chunks, already in cloud: {Already})",
                fileName, result.ChunksSent, result.AlreadyInCloud);
        }
        catch (Exception exception) when (exception is CloudBackupUploadException or HttpRequestException or IOException
                                              || exception is TaskCanceledException && !ct.IsCancellationRequested)
        {
            var failure = exception as CloudBackupUploadException
                          ?? new CloudBackupUploadException(CloudBackupClient.NetworkCode, exception.Message);
            var maxPending = Math.Max(1, options.CurrentValue.MaxPending);
            await UpdateStateAsync(directory, s =>
            {
                s.LastError = failure.Message;
                s.Pending.RemoveAll(p => string.Equals(p, fileName, StringComparison.OrdinalIgnoreCase));
                // Only a failure worth retrying waits; the oldest waiting copies give way first.
                if (failure.Transient)
                {
                    s.Pending.Add(fileName);
                    if (s.Pending.Count > maxPending)
                        s.Pending.RemoveRange(0, s.Pending.Count - maxPending);
                }
            }, CancellationToken.None);
            logger.LogWarning("Cloud backup {File} not uploaded ({Code}): {Reason}", fileName, failure.Code, failure.Message);
            throw failure;
        }
    }

    /// <summary>
    /// Uploads the waiting copies, oldest first. A copy that is gone is dropped; the first
    /// transient failure ends the round, since the others would fail the same way.
    /// </summary>
    public async Task RetryPendingAsync(string directory, string url, CancellationToken ct)
    {
        foreach (var name in LoadState(directory).Pending.ToList())
        {
            var path = Path.Combine(directory, name);
            if (!File.Exists(path))
            {
                await UpdateStateAsync(directory,
                    s => s.Pending.RemoveAll(p => string.Equals(p, name, StringComparison.OrdinalIgnoreCase)), ct);
                continue;
            }

            try
            {
                await UploadAsync(path, name, url, ct);
            }
            catch (CloudBackupUploadException exception) when (exception.Transient)
            {
                return;
            }
            catch (CloudBackupUploadException)
            {
                // Not retryable: UploadAsync already took it off the list.
            }
        }
    }

    public async Task<CloudBackupListing> ListAsync(string url, CancellationToken ct)
    {
        using var response = await SendSignedAsync(HttpMethod.Get, url, CloudBackupClient.Route, null, ct);
        return await response.Content.ReadFromJsonAsync<CloudBackupListing>(Json, ct)
               ?? throw new InvalidOperationException("The backup catalogue answer is empty.");
    }

    /// <summary>Downloads the copy into the folder under its own name and returns the local path.</summary>
    public async Task<string> DownloadAsync(string url, CloudBackupListItem item, string directory, CancellationToken ct)
    {
        var name = Path.GetFileName(item.FileName);
        if (name != item.FileName || BackupManager.ParseName(name) is null)
            throw new InvalidOperationException($"The cloud backup name '{item.FileName}' is not a backup file name.");

        Directory.CreateDirectory(directory);
        var target = Path.Combine(directory, name);
        var partial = target + BackupService.PartialSuffix;
        try
        {
            using (var response = await SendSignedAsync(HttpMethod.Get, url, CloudBackupClient.ContentRoute(item.Id), null, ct))
            await using (var source = await response.Content.ReadAsStreamAsync(ct))
            await using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
            {
                await source.CopyToAsync(output, ct);
            }

            var sha = await HashAsync(partial, ct);
            if (!string.Equals(sha, item.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new CloudBackupUploadException(CloudBackupClient.ChecksumCode,
                    $"The downloaded copy of {name} does not match its checksum.", HttpStatusCode.OK);
            File.Move(partial, target, overwrite: true);
            return target;
        }
        finally
        {
            if (File.Exists(partial))
                File.Delete(partial);
        }
    }

    private async Task<CloudBackupUploadResult> SendAsync(string path, string fileName, string url, string directory, CancellationToken ct)
    {
        var opts = options.CurrentValue;
        var chunkSize = Math.Max(64 * 1024, opts.ChunkSizeBytes);
        var info = new FileInfo(path);
        var parsed = BackupManager.ParseName(fileName);
        var summary = BackupGuard.TryLoad(directory, fileName) is { } s ? BackupGuard.CloudMetadata(s) : null;
        var begin = new BeginUpload(fileName, info.Length, await HashAsync(path, ct),
            parsed?.Kind.ToString() ?? string.Empty, parsed?.Key.ToString() ?? string.Empty,
            parsed is { } p ? new DateTimeOffset(p.Timestamp, time.LocalTimeZone.GetUtcOffset(p.Timestamp)) : null,
            chunkSize, summary);

        BeginUploadResult started;
        using (var response = await SendSignedAsync(HttpMethod.Post, url, CloudBackupClient.Route, JsonContent.Create(begin, options: Json), ct))
        {
            started = await response.Content.ReadFromJsonAsync<BeginUploadResult>(Json, ct)
                      ?? throw new CloudBackupUploadException("empty", "The backup store gave no upload id.", response.StatusCode);
        }

        if (started.AlreadyInCloud)
            return new CloudBackupUploadResult(started.BackupId, true, 0);

        // An interrupted upload of the same copy resumes at the chunk the store asks for.
        var chunks = (int)((info.Length + chunkSize - 1) / chunkSize);
        var buffer = new byte[chunkSize];
        var sent = 0;
        await using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true))
        {
            for (var index = Math.Max(0, started.NextChunk); index < chunks; index++)
            {
                input.Position = (long)index * chunkSize;
                var length = await input.ReadAtLeastAsync(buffer, chunkSize, throwOnEndOfStream: false, ct);
                await SendChunkAsync(url, started.BackupId, index, buffer.AsMemory(0, length), opts.ChunkRetries, ct);
                sent++;
            }
        }

        using (await SendSignedAsync(HttpMethod.Post, url, CloudBackupClient.CompleteRoute(started.BackupId), null, ct))
        {
        }

        return new CloudBackupUploadResult(started.BackupId, false, sent);
    }

    private async Task SendChunkAsync(string url, Guid id, int index, ReadOnlyMemory<byte> bytes, int retries, CancellationToken ct)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                var content = new ReadOnlyMemoryContent(bytes);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                using var response = await SendSignedAsync(HttpMethod.Put, url, CloudBackupClient.ChunkRoute(id, index), content, ct);
                return;
            }
            catch (CloudBackupUploadException exception) when (exception.Transient && attempt < Math.Max(0, retries))
            {
                logger.LogDebug("Cloud backup chunk {Index} failed ({Code}); retrying", index, exception.Code);
                await Task.Delay(TimeSpan.FromSeconds(1 << Math.Min(attempt, 5)), time, ct);
            }
        }
    }

    /// <summary>
    /// One signed call. The signature covers the route, so each call signs its own. Anything but a
    /// success answer becomes a <see cref="CloudBackupUploadException"/>; the caller disposes the answer.
    /// </summary>
    private async Task<HttpResponseMessage> SendSignedAsync(HttpMethod method, string url, string route, HttpContent? content, CancellationToken ct)
    {
        var signed = license.CreateSignedDeviceRequest(route)
                     ?? throw new CloudBackupUploadException(CloudBackupClient.NotPairedCode,
                         "This terminal is not paired with the licence server.");
        using var request = new HttpRequestMessage(method, url.TrimEnd('/') + route) { Content = content };
        request.Headers.TryAddWithoutValidation(LicenseManager.DeviceRequestHeader, LicenseManager.EncodeDeviceRequestHeader(signed));

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(Math.Max(1, options.CurrentValue.TimeoutSeconds)));
        HttpResponseMessage response;
        try
        {
            response = await http.CreateClient(HttpClientName)
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        }
        catch (Exception exception) when (exception is HttpRequestException
                                              || exception is OperationCanceledException && !ct.IsCancellationRequested)
        {
            throw new CloudBackupUploadException(CloudBackupClient.NetworkCode, exception.Message);
        }

        if (response.IsSuccessStatusCode)
            return response;

        using (response)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            if (body.Length > 200) body = body[..200];
            throw new CloudBackupUploadException("http_" + (int)response.StatusCode,
                $"{(int)response.StatusCode} {response.ReasonPhrase}: {body}".TrimEnd(' ', ':'), response.StatusCode);
        }
    }

    private static async Task<string> HashAsync(string path, CancellationToken ct)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, ct)).ToLowerInvariant();
    }

    private async Task UpdateStateAsync(string directory, Action<UploadState> change, CancellationToken ct)
    {
        await StateGate.WaitAsync(ct);
        try
        {
            var state = LoadState(directory);
            change(state);
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, StateFileName);
            var temporary = path + ".tmp";
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(state, Json), ct);
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            StateGate.Release();
        }
    }
}
