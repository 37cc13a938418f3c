using Galvotec.Pos.Delivery.Model;

namespace Galvotec.Pos.Delivery.Channels.Webhooks;

/// <summary>
/// Bir kanaldan gelen webhook'un normalize edilmiş hâli. Kanal kendi imza/format işini yapar
/// (<see cref="IDeliveryChannelAdapter.ParseWebhookAsync"/>); ortak katman yalnız yürütme tarafına odaklanır.
/// </summary>
public abstract partial record WebhookEvent
{
    /// <summary>Uygulama tarafında "şu webhook kind'ı host'a aktarılmalı mı?" filtresi. Örn. <c>"orderNoteChanged"</c>.</summary>
    public virtual string? Kind => null;
}
