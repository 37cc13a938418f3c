/*
 * Defines a trial code request and its result, which reports expiry and resend delays in seconds.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Licensing;

public sealed record TrialOtpRequestDto
{
    /// <summary>
    /// Required rejects the empty default, and the length must be 10 to 20 characters.
    /// </summary>
    [Required]
    [StringLength(20, MinimumLength = 10)]
    public string Phone { get; init; } = string.Empty;

    public bool? WhatsAppTransferConsent { get; init; }
}

public sealed record TrialOtpResultDto(
    bool Sent,
    int ExpiresInSeconds,
    int ResendAfterSeconds,
    string Message,
    System.Guid ChallengeId = default);
