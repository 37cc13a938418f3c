using System.Net;

namespace Galvotec.Pos.Server.Services;

public sealed class CloudBackupUploadException : Exception
{
    public CloudBackupUploadException(string code, string message, HttpStatusCode? status = null)
        : base(message)
    {
        Code = code;
        Status = status;
    }

    /// <summary>
    /// Transient is also true when this equals CloudBackupClient.NetworkCode, whatever Status
    /// holds.
    /// </summary>
    public string Code { get; }
    /// <summary>
    /// Null when no HTTP response was received; Transient then treats the failure as retryable.
    /// </summary>
    public HttpStatusCode? Status { get; }

    /// <summary>
    /// Transient failures are worth retrying later: network errors (no HTTP status),
    /// 5xx and 429.
    /// </summary>
    public bool Transient => Status is null or >= HttpStatusCode.InternalServerError
        or HttpStatusCode.TooManyRequests || Code == CloudBackupClient.NetworkCode;
}

public sealed record CloudBackupUploadResult(Guid BackupId, bool AlreadyInCloud, int ChunksSent);

public sealed record CloudBackupListing(
    List<CloudBackupListItem> Backups,
    long UsedBytes,
    long QuotaBytes,
    string Plan,
    int? KeepDaily,
    int? KeepWeekly);

/// <summary>
/// Suspicious defaults to null, so it may be left out when building an item.
/// </summary>
public sealed record CloudBackupListItem(
    Guid Id,
    string FileName,
    long SizeBytes,
    string Sha256,
    string Kind,
    string KeyKind,
    DateTimeOffset CompletedAt,
    DateTimeOffset? ClientCreatedAt,
    bool? Suspicious = null);

/// <summary>The content summary sent with a cloud backup, so the cloud can show what it holds.</summary>
public sealed record CloudBackupSummaryDto(
    int Schema, DateTimeOffset TakenAt, BackupTableCounts Counts, long? DataBytes, bool Suspicious, IReadOnlyList<string> Reasons);
