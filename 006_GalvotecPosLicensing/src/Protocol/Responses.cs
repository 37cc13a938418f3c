/*
 * Declares init-only record shapes for license API replies: a detailed status reply, a plain
 * acknowledgement and an error reply, each able to carry a server timestamp.
 */
namespace Galvotec.Pos.Licensing.Protocol;

/// <summary>Response shapes of the license API.</summary>
public sealed record StatusResponse
{
    public LicenseRecordStatus Status { get; init; }
    public string? Reason { get; init; }
    public DateTime? ExpiresAt { get; init; }
    public bool DeviceActive { get; init; }
    /// <summary>
    /// Defaults to an empty array, so omitting it yields an empty list rather than null.
    /// </summary>
    public IReadOnlyList<LicenseModule> Modules { get; init; } = Array.Empty<LicenseModule>();
    public int MaxTerminals { get; init; }
    public int ActiveDevices { get; init; }
    public DateTime ServerTime { get; init; }
    public string? LicenseState { get; init; }
    public DateTime? RenewalUntil { get; init; }
    public DateTime? PaymentDueAt { get; init; }
    public bool Locked { get; init; }
    public string? LockReason { get; init; }
    public string? DealerName { get; init; }
    public string? DealerPhone { get; init; }
}

public sealed record OkResponse
{
    public string Message { get; init; } = "ok";
    public DateTime ServerTime { get; init; }
}

public sealed record ErrorResponse
{
    /// <summary>
    /// Code and Message both default to "error", so an unset error reply still has text.
    /// </summary>
    public string Code { get; init; } = "error";
    public string Message { get; init; } = "error";
    /// <summary>
    /// Nullable here, unlike the other replies, so an error can omit server time.
    /// </summary>
    public DateTime? ServerTime { get; init; }
}
