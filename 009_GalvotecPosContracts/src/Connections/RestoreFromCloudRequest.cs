using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Connections;

/// <summary>
/// Запрос на восстановление из облачного бэкапа. <c>Password</c> обязателен если
/// бэкап шифрован (iv не null); для несшифрованного игнорируется. <c>Confirm=true</c> —
/// обязательное подтверждение пользователя — снижает шанс случайного запуска.
/// </summary>
public sealed record RestoreFromCloudRequest
{
    /// <summary>Восстановить из выбранного облачного ref.</summary>
    public Guid BackupId { get; init; }

    /// <summary>Пароль расшифровки, если бэкап был создан на кассе клиента.</summary>
    [StringLength(128)]
    public string? Password { get; init; }

    /// <summary>Подтверждение перезаписи текущих данных (2-й шаг защиты от случайного restore).</summary>
    public bool Confirm { get; init; }
}
