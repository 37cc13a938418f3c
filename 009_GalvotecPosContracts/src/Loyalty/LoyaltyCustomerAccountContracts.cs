/*
 * Request and response records for loyalty operations: member lookup by QR token, charging,
 * earning, voiding and reward redemption. The records hold no logic; their DataAnnotations limits
 * apply only when a validator runs over them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Loyalty;

public sealed record LoyaltyMemberLookupRequest
{
    /// <summary>
    /// The empty-string default fails Required, so a token must be supplied, and it must be 8 to
    /// 512 characters long.
    /// </summary>
    [Required, StringLength(512, MinimumLength = 8)]
    public string QrToken { get; init; } = string.Empty;
}

public sealed record LoyaltyStampDto(string CampaignName, int Stamps, int Required);

public sealed record LoyaltyMemberDto(
    string DisplayName,
    string MaskedPhone,
    decimal Balance,
    decimal Points,
    decimal ApprovalThreshold,
    IReadOnlyList<LoyaltyStampDto> Stamps,
    int AvailableRewards,
    DateTimeOffset TokenExpiresAt);

public sealed record LoyaltyChargeRequest
{
    [Required, StringLength(512, MinimumLength = 8)]
    public string QrToken { get; init; } = string.Empty;

    /// <summary>
    /// Range skips null, so a missing amount passes validation; a supplied amount must be at least
    /// 0.01, which rejects zero and negatives.
    /// </summary>
    [Range(0.01, 1000000)]
    public decimal? Amount { get; init; }

    public Guid? AttemptId { get; init; }
    /// <summary>
    /// Stays true unless the caller sets it explicitly.
    /// </summary>
    public bool CloseWhenPaid { get; init; } = true;
}

public sealed record LoyaltyEarnRequest
{
    [Required, StringLength(512, MinimumLength = 8)]
    public string QrToken { get; init; } = string.Empty;
}

public sealed record LoyaltyVoidRequest
{
    [Required, StringLength(300, MinimumLength = 2)]
    public string Reason { get; init; } = string.Empty;

    /// <summary>
    /// The PIN must be 4 to 12 characters; the empty default fails Required.
    /// </summary>
    [Required, StringLength(12, MinimumLength = 4)]
    public string ManagerPin { get; init; } = string.Empty;
}

public sealed record LoyaltyRedeemRewardRequest
{
    [Required, StringLength(16, MinimumLength = 4)]
    public string Code { get; init; } = string.Empty;
}
