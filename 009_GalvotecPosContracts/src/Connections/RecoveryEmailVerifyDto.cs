using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Connections;

/// <summary>Шаг 2: <c>ChallengeId</c> из шага 1, email и 6-значный код.</summary>
public sealed record RecoveryEmailVerifyDto
{
    /// <summary>Идентификатор попытки из start.</summary>
    public Guid ChallengeId { get; init; }

    /// <summary>Email (совпадает с шагом 1).</summary>
    [Required]
    [StringLength(200)]
    public string Email { get; init; } = string.Empty;

    /// <summary>Код из письма.</summary>
    [Required]
    [StringLength(6, MinimumLength = 6)]
    public string Code { get; init; } = string.Empty;
}
