namespace Galvotec.Pos.Contracts.Common;

/// <summary>
/// The error body of every API response (RFC 7807 problem details) with the POS fields: the
/// domain code, the trace id, field errors and the PIN, maintenance and quota details.
/// </summary>
public sealed class PosProblemDetails
{
    public string? Type { get; set; }
    public string? Title { get; set; }
    public int? Status { get; set; }
    public string? Detail { get; set; }
    public string? Instance { get; set; }
    public string? Code { get; set; }
    public string? TraceId { get; set; }
    public Dictionary<string, string[]>? Errors { get; set; }
    public int? RemainingAttempts { get; set; }
    public DateTimeOffset? LockedUntil { get; set; }
    public int? RetryAfterSeconds { get; set; }
    public string? MaintenanceKind { get; set; }
    public string? UpdateVersion { get; set; }
    public int? QuotaLimit { get; set; }
    public string? QuotaKind { get; set; }
}
