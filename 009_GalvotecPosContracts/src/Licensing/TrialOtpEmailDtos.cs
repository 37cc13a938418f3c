/*
 * Records for sending the trial OTP by e-mail, reporting the result, and listing pending legal
 * agreements. The request's annotations declare Phone as required with 10 to 20 characters, and
 * Email as a required, well-formed address of at most 150 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Licensing;

/// <summary>
/// Deneme akışı OTP'sini e-posta kanalından göndermek için istek.
/// </summary>
public sealed record TrialOtpEmailRequestDto
{
    public Guid ChallengeId { get; init; }

    [Required, StringLength(20, MinimumLength = 10)]
    public string Phone { get; init; } = string.Empty;

    [Required, EmailAddress, StringLength(150)]
    public string Email { get; init; } = string.Empty;
}

/// <summary>
/// OTP e-posta talebinin sonucu.
/// </summary>
public sealed record TrialOtpEmailResultDto(bool Sent, string? EmailHint, string Message);

/// <summary>
/// Holds the agreement's current Version and its Sha256 text next to the AcceptedVersion, which is
/// nullable, so the two can be compared.
/// </summary>
public sealed record LegalAgreementDto(
    string Code,
    string Title,
    string Version,
    string Sha256,
    string? Url,
    DateTime GraceEndsAt,
    bool GraceOver,
    string? AcceptedVersion);

public sealed record LegalAgreementsDto(IReadOnlyList<LegalAgreementDto> Pending, string? Message);
