using Galvotec.Pos.Delivery.Menu;
using Galvotec.Pos.Delivery.Model;

namespace Galvotec.Pos.Delivery.Relay;

/// <summary>POS'tan buluta giden durum güncellemesi (<c>UpdateStatus</c>); outbox'ta aynı <see cref="UpdateId"/> ile tekrar gönderilir.</summary>
public sealed class RelayStatusUpdate
{
    public Guid UpdateId { get; set; }
    public Guid OrderId { get; set; }
    public DeliveryOrderStatus Status { get; set; }
    public int? PreparationMinutes { get; set; }
    public RejectReason? Reason { get; set; }
    public string? Note { get; set; }
    public DateTimeOffset RequestedAt { get; set; }
    /// <summary>İstemci geçici ret (<see cref="RelayStatusResult.Retryable"/>) yanıtını anlar.</summary>
    public bool AcceptsRetryable { get; set; }
}

/// <summary>Bulutun <c>UpdateStatus</c> yanıtı.</summary>
public sealed class RelayStatusResult
{
    public bool Accepted { get; set; }
    /// <summary>Güncelleme sırada bekliyor (outbox ya da bulut kuyruğu).</summary>
    public bool Queued { get; set; }
    /// <summary>Aynı UpdateId daha önce işlenmiş.</summary>
    public bool Duplicate { get; set; }
    /// <summary>Ret geçici; aynı güncelleme sonra yeniden gönderilmeli.</summary>
    public bool Retryable { get; set; }
    public string? Error { get; set; }
    /// <summary>Ret anında siparişin buluttaki durumu.</summary>
    public DeliveryOrderStatus? CurrentStatus { get; set; }

    public static RelayStatusResult Transient(string error) => new() { Retryable = true, Error = error };

    public bool ShouldRetry() => !Accepted && !Queued && !Duplicate && Retryable;

    public bool IsPermanentRejection() => !Accepted && !Queued && !Duplicate && !Retryable;
}

/// <summary>Outbox'tan kalıcı olarak reddedilip düşürülen güncelleme.</summary>
public sealed class RelayStatusRejection
{
    public RelayStatusUpdate Update { get; set; } = new();
    public string? Error { get; set; }
    public DeliveryOrderStatus? CurrentStatus { get; set; }
    public DateTimeOffset RejectedAt { get; set; }
}

/// <summary>Menü, ürün durumu ve mağaza durumu işlemlerinin bulut yanıtı.</summary>
public sealed class RelayOperationResult
{
    public bool Accepted { get; set; }
    public string? Error { get; set; }
    public List<RelayChannelOperationResult> Channels { get; set; } = new();
}

/// <summary>Bir işlemin tek kanal üzerindeki sonucu.</summary>
public sealed class RelayChannelOperationResult
{
    public DeliveryChannelKind Channel { get; set; }
    /// <summary>Kanala gönderilmek üzere sıraya alındı.</summary>
    public bool Queued { get; set; }
    public string? Error { get; set; }
    /// <summary>Kanalda eşlemesi olmayan POS kodları.</summary>
    public List<string> UnmappedItems { get; set; } = new();
}

/// <summary>Kanalın reddettiği ürün durumu değişikliği (<c>ItemAvailabilityFailed</c> olayı).</summary>
public sealed class RelayItemAvailabilityFailedEnvelope
{
    public DeliveryChannelKind Channel { get; set; }
    public List<RelayItemAvailabilityFailedItem> Items { get; set; } = new();
    public string? Reason { get; set; }
    public string? Message { get; set; }
    public DateTimeOffset At { get; set; }
}

public sealed class RelayItemAvailabilityFailedItem
{
    /// <summary>POS ürün/seçenek kodu.</summary>
    public string Code { get; set; } = string.Empty;
    public bool IsOption { get; set; }
    /// <summary>İstenen durum: true = satışta.</summary>
    public bool WantedAvailable { get; set; }
}

/// <summary><c>SyncMenu</c> isteği; boş kanal listesi bağlı tüm kanallar demektir.</summary>
public sealed class MenuSyncRequest
{
    public MenuSnapshot Menu { get; set; } = new();
    public List<DeliveryChannelKind> Channels { get; set; } = new();
}

/// <summary><c>SetItemAvailability</c> isteği.</summary>
public sealed class ItemAvailabilityRequest
{
    public List<ItemAvailabilityChange> Changes { get; set; } = new();
    public List<DeliveryChannelKind> Channels { get; set; } = new();
}

/// <summary><c>SetStoreStatus</c> isteği; kapatma süresi verilmezse süresiz kapatır.</summary>
public sealed class StoreStatusRequest
{
    public bool IsOpen { get; set; }
    public int? CloseForMinutes { get; set; }
    public List<DeliveryChannelKind> Channels { get; set; } = new();
}
