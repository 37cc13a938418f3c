/*
 * Request for starting a trial that carries the challenge id, contact and business details, the
 * OTP code, and consent flags, with length bounds declared by attributes.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Licensing;

public sealed record TrialStartRequestDto
{
    public Guid ChallengeId { get; init; }

    [Required, StringLength(100, MinimumLength = 3)]
    public string FullName { get; init; } = string.Empty;

    [Required, StringLength(100, MinimumLength = 2)]
    public string BusinessName { get; init; } = string.Empty;

    [Required, StringLength(20, MinimumLength = 10)]
    public string Phone { get; init; } = string.Empty;

    [Required, StringLength(8, MinimumLength = 4)]
    public string OtpCode { get; init; } = string.Empty;

    /// <summary>
    /// Email may be null; when it is given, StringLength caps it at 150 characters.
    /// </summary>
    [OptionalEmail, StringLength(150)]
    public string? Email { get; init; }

    [StringLength(40)]
    public string? City { get; init; }

    [StringLength(60)]
    public string? District { get; init; }

    /// <summary>
    /// An omitted business type falls back to Restaurant.
    /// </summary>
    public TrialBusinessType BusinessType { get; init; } = TrialBusinessType.Restaurant;

    public bool KvkkAccepted { get; init; }

    public bool MarketingAccepted { get; init; }

    /// <summary>
    /// Being nullable, this lets "not sent" be told apart from an explicit false.
    /// </summary>
    public bool? AgreementAccepted { get; init; }

    /// <summary>
    /// The key is optional and limited to 100 characters.
    /// </summary>
    [StringLength(100)]
    public string? IdempotencyKey { get; init; }
}
