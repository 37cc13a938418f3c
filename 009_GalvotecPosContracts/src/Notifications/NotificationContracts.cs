namespace Galvotec.Pos.Contracts.Notifications;

/// <summary>
/// Bildirim özetinin bir kalemi: tür bazında sayım, önem derecesi ve en son zaman.
/// </summary>
public sealed record NotificationCountDto(
    string Kind,
    int Count,
    string Severity,
    DateTimeOffset? LatestAt,
    string? Detail = null);

/// <summary>
/// Bildirim özeti: kalemler, aksiyon gerektiren toplam ve `At` zaman damgası.
/// </summary>
public sealed record NotificationSummaryDto(
    IReadOnlyList<NotificationCountDto> Items,
    int ActionableTotal,
    DateTimeOffset At);
