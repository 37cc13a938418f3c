/*
 * Immutable records that carry delivery-test, loyalty-connection and recovery-status results, plus
 * one validated request for changing the loyalty connection.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Connections;

public sealed record DeliveryTestResultDto(bool Success, string Message, string RelayState);

/// <summary>
/// The key itself is not carried here; HasApiKey only reports whether one is set.
/// </summary>
public sealed record LoyaltyConnectionDto(
    bool ModuleEnabled,
    string ModuleName,
    bool Enabled,
    bool HasApiKey,
    string CloudBaseUrl,
    bool Online,
    DateTimeOffset? LastContactAt,
    string Message);

public sealed record UpdateLoyaltyConnectionRequest
{
    public bool Enabled { get; init; }

    /// <summary>
    /// Data-annotation validation rejects keys longer than 200 characters; a null key passes this
    /// check.
    /// </summary>
    [StringLength(200)]
    public string? ApiKey { get; init; }
}

public sealed record LoyaltyTestResultDto(bool Success, string Message);

public sealed record RecoveryStatusDto(
    string? EmailMasked,
    bool EmailVerified,
    DateTimeOffset? LastKitSentAt,
    DateTimeOffset? PassphraseVerifiedAt,
    bool ReminderDue,
    string ReminderText);
