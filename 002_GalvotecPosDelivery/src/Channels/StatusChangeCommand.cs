using Galvotec.Pos.Delivery.Model;

namespace Galvotec.Pos.Delivery.Channels;

/// <summary>
/// Bir sipariş durum değişikliği talebi: yeni durum ile isteğe bağlı hazırlama süresi, ret nedeni
/// ve not.
/// </summary>
public sealed class StatusChangeCommand
{
    /// <summary>
    /// Only the status is always meaningful; the other members are optional and depend on which
    /// status is requested.
    /// </summary>
    public DeliveryOrderStatus Status { get; set; }

    /// <summary>Onay durumu için hazırlama süresi (dakika).</summary>
    public int? PreparationMinutes { get; set; }

    /// <summary>
    /// Used for rejections or cancellations; it stays null when the status needs no reason.
    /// </summary>
    public RejectReason? Reason { get; set; }

    public string? Note { get; set; }
}
