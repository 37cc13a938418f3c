using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Connections;

/// <summary>
/// Запрос с паролем Единственной Двери, чтобы получить бумажную копию набора восстановления.
/// </summary>
public sealed record RecoveryKitRequest
{
    /// <summary>Пароль Единственной Двери.</summary>
    [Required]
    [StringLength(128, MinimumLength = 1)]
    public string Passphrase { get; init; } = string.Empty;
}

/// <summary>Result of sending the recovery kit to the owner by email.</summary>
public sealed record RecoveryKitEmailResultDto(
    bool Sent,
    string Message,
    string? EmailMasked,
    DateTimeOffset At);

/// <summary>Печатный документ набора восстановления: заголовок, текст и время проверки.</summary>
public sealed record RecoveryKitDocumentDto(
    string Title,
    string Text,
    DateTimeOffset VerifiedAt);
