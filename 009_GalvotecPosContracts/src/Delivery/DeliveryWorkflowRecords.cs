/*
 * Defines the delivery contracts: a courier list request capped at 100 entries, a status snapshot
 * whose stuck-outbox fields are optional, and auto-accept settings bounded by data-annotation
 * validation. Omitted init properties keep their defaults.
 */
using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Delivery;

/// <summary>İdempotent kurye listesi yedeği.</summary>
public sealed record UpsertDeliveryCouriersRequest
{
    /// <summary>Gönderilen kuryeler.</summary>
    [Required]
    [MaxLength(100)]
    public List<DeliveryCourierRequest> Couriers { get; init; } = new();
}

/// <summary>Sistemin bulut / yönlendirici ile bağlı durumu.</summary>
public sealed record DeliveryStatusDto(
    bool Enabled,
    bool Licensed,
    bool Configured,
    string RelayState,
    int PendingOutbox,
    string CloudBaseUrl,
    int ActiveOrders,
    DateTimeOffset CheckedAt,
    DateTimeOffset? OldestPendingAt = null,
    DateTimeOffset? StuckSince = null,
    int? StuckMinutes = null);

/// <summary>Kural bazlı sipariş otomatik kabulü yapılandırması.</summary>
public sealed record DeliveryAutoAcceptDto
{
    public bool Enabled { get; init; }

    [CountRange(0, 4)]
    public List<DeliveryChannel> Channels { get; init; } = new();

    /// <summary>
    /// Range validation skips null, so null passes while the default is 2000.
    /// </summary>
    [Range(0, 1_000_000)]
    public decimal? MaxOrderTotal { get; init; } = 2000m;

    public bool RequireAllItemsMapped { get; init; } = true;

    public bool AllowCashOnDelivery { get; init; } = true;

    public bool AllowScheduledOrders { get; init; }

    /// <summary>
    /// As with the order total, null passes validation and the default is 15.
    /// </summary>
    [Range(1, 500)]
    public int? MaxActiveOrders { get; init; } = 15;

    /// <summary>
    /// Accepts 24-hour HH:mm such as "09:30" or "23:59"; "24:00" and "9:30" fail, and null passes.
    /// </summary>
    [RegularExpression(@"^([01][0-9]|2[0-3]):[0-5][0-9]$")]
    public string? ActiveFrom { get; init; }

    [RegularExpression(@"^([01][0-9]|2[0-3]):[0-5][0-9]$")]
    public string? ActiveTo { get; init; }

    /// <summary>
    /// Non-nullable, so 20 applies when omitted and 0 fails validation.
    /// </summary>
    [Range(1, 240)]
    public int DefaultPreparationMinutes { get; init; } = 20;

    public bool StoreOpen { get; init; } = true;
}
