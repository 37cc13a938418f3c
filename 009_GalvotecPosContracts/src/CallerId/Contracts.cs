/*
 * Declares the request and response records for caller-ID handling: an order draft for an incoming
 * call, requests to block, add or review blocked callers, a blocked-caller list with a review-due
 * count, and test and bridged call requests. The records hold data only, and data annotations set
 * their validation limits.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.CallerId;

// Order draft for an incoming call.
public sealed record IncomingCallOrderDraftDto(
    Guid CallId,
    Guid CustomerId,
    string CustomerName,
    Guid? CustomerAddressId,
    string DeliveryAddress,
    bool CustomerCreated);

public sealed record BlockCallerRequest
{
    /// <summary>
    /// Reason may be left out, but a given value longer than 120 characters fails validation.
    /// </summary>
    [StringLength(120)]
    public string? Reason { get; init; }
}

public sealed record BlockedCallerDto
{
    public Guid Id { get; init; }

    public string Reason { get; init; }

    public DateTimeOffset CreatedAt { get; init; }

    public string? CreatedBy { get; init; }

    public DateTimeOffset? ReviewedAt { get; init; }

    public string? ReviewedBy { get; init; }

    public DateTimeOffset ReviewDueAt { get; init; }

    public bool ReviewDue { get; init; }
}

public sealed record BlockedCallerListDto(
    IReadOnlyList<BlockedCallerDto> Items,
    int ReviewDueCount);

public sealed record AddBlockedCallerRequest
{
    /// <summary>
    /// Required rejects null, empty and whitespace-only phone values by default, and StringLength
    /// caps the phone at 20 characters.
    /// </summary>
    [Required]
    [StringLength(20)]
    public string Phone { get; init; } = string.Empty;

    [StringLength(120)]
    public string? Reason { get; init; }
}

public sealed record ReviewBlockedCallerRequest
{
    [StringLength(120)]
    public string? Reason { get; init; }
}

public sealed record TestCallRequest
{
    public string Phone { get; init; }

    /// <summary>
    /// Line is 1 whenever it is not set.
    /// </summary>
    public int Line { get; init; } = 1;
}

public sealed record BridgeCallRequest
{
    public Guid CallKey { get; init; }

    public string Number { get; init; }

    public DateTimeOffset ReceivedAt { get; init; }
}
