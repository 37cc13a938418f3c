/*
 * Immutable record for one queued print job: payload bytes, target printer, ordering sequence,
 * retry counters and retention fields, all init-only.
 */
using System.Text.Json.Serialization;

namespace Galvotec.Pos.Printing.Queue;

/// <summary>One printable unit queued for a named printer, with its retry
/// and retention state.</summary>
public sealed record PrintJob
{
    public required Guid Id { get; init; }
    public required long Sequence { get; init; }
    public required string PrinterName { get; init; }
    public required byte[] Data { get; init; }
    public string? Description { get; init; }
    public DateTimeOffset CreatedAt { get; init; }

    public PrintJobStatus Status { get; init; }
    public int Attempts { get; init; }
    public DateTimeOffset NextAttemptAt { get; init; }
    public string? LastError { get; init; }

    public DateTimeOffset? PrintedAt { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
    public bool DeleteWhenPrinted { get; init; }

    /// <summary>
    /// Kept out of JSON, so stores save only its inputs; ExpiresAt null with DeleteWhenPrinted true
    /// gives false, and any set ExpiresAt gives true.
    /// </summary>
    [JsonIgnore]
    public bool IsDroppable => ExpiresAt is not null || !DeleteWhenPrinted;
}
