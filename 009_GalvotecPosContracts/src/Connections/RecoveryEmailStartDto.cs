using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Connections;

/// <summary>
/// Шаг 1 восстановления доступа: email арендатора, на который отправляется код.
/// </summary>
public sealed record RecoveryEmailStartDto
{
    /// <summary>Email арендатора (тот же, что при входе).</summary>
    [Required]
    [StringLength(200)]
    public string Email { get; init; } = string.Empty;
}

/// <summary>Результат шага 1: id попытки, срок её действия и сообщение.</summary>
public sealed record RecoveryEmailStartResultDto(
    Guid ChallengeId,
    int ExpiresInSeconds,
    string Message);
