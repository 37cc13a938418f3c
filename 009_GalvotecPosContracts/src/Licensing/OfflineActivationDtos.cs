using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Licensing;

/// <summary>
/// Offline aktivasyon basamakları I/O DTO'ları.
/// </summary>
public sealed record OfflineChallengeDto(
    string QrText,
    string ShortCode,
    int RequestedDays,
    DateTime CreatedAt);

/// <summary>
/// Offline challenge ve ona verilen yanıtı birlikte taşıyan istek gövdesi.
/// </summary>
public sealed record ApplyOfflineResponseRequest
{
    /// <summary>
    /// Both fields must be non-empty, and their length is checked against the attribute bounds. A
    /// challenge must be 10 to 4096 characters long.
    /// </summary>
    [Required]
    [StringLength(4096, MinimumLength = 10)]
    public required string Challenge { get; init; } = string.Empty;

    /// <summary>
    /// A response shorter than 6 or longer than 4096 characters fails validation before it is
    /// applied.
    /// </summary>
    [Required]
    [StringLength(4096, MinimumLength = 6)]
    public required string Response { get; init; } = string.Empty;
}
