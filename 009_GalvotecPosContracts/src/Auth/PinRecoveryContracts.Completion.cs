using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Auth;

/// <summary>
/// Implements the PinRecoveryTicketDto data contract.
/// </summary>
/// <param name="Ticket">The Ticket value.</param>
/// <param name="ExpiresAt">The ExpiresAt value.</param>
/// <param name="Method">The Method value.</param>
/// <param name="Managers">The Managers value.</param>
public sealed record PinRecoveryTicketDto(
    string Ticket,
    DateTimeOffset ExpiresAt,
    string Method,
    IReadOnlyList<LoginUserDto> Managers);

/// <summary>
/// Implements the CloudPinRecoveryStatusDto data contract.
/// </summary>
/// <param name="Status">The Status value.</param>
/// <param name="Ticket">The Ticket value.</param>
public sealed record CloudPinRecoveryStatusDto(string Status, PinRecoveryTicketDto? Ticket);

/// <summary>
/// Implements the CompletePinRecoveryRequest data contract.
/// </summary>
public sealed record CompletePinRecoveryRequest : PinRecoveryDeviceRequest
{
    /// <summary>
    /// Validation fails when Ticket is null, empty or outside 20 to 100 characters. [Required] on a
    /// string also rejects whitespace-only values, so the string.Empty default never passes.
    /// </summary>
    [Required][StringLength(100, MinimumLength = 20)]
    public string Ticket { get; init; } = string.Empty;

    /// <summary>
    /// Guid has no null, so an omitted UserId binds as Guid.Empty. [Required] alone would accept
    /// that, which is why the empty-Guid check sits here.
    /// </summary>
    [NotEmptyGuid]
    public Guid UserId { get; init; }

    /// <summary>
    /// The string.Empty default fails [Required], so a request that leaves out NewPin is rejected
    /// before the Pin format rule matters.
    /// </summary>
    [Required][Pin]
    public string NewPin { get; init; } = string.Empty;
}

/// <summary>
/// Implements the PinRecoveryCompletedDto data contract.
/// </summary>
/// <param name="UserName">The UserName value.</param>
/// <param name="Method">The Method value.</param>
/// <param name="NewRecoveryCode">The NewRecoveryCode value.</param>
public sealed record PinRecoveryCompletedDto(string UserName, string Method, string? NewRecoveryCode);

/// <summary>
/// Implements the AdminRecoveryCodeStatusDto data contract.
/// </summary>
/// <param name="Exists">The Exists value.</param>
/// <param name="CreatedAt">The CreatedAt value.</param>
/// <param name="CreatedBy">The CreatedBy value.</param>
public sealed record AdminRecoveryCodeStatusDto(bool Exists, DateTimeOffset? CreatedAt, string? CreatedBy);

/// <summary>
/// Implements the AdminRecoveryCodeDto data contract.
/// </summary>
/// <param name="Code">The Code value.</param>
/// <param name="CreatedAt">The CreatedAt value.</param>
public sealed record AdminRecoveryCodeDto(string Code, DateTimeOffset CreatedAt);
