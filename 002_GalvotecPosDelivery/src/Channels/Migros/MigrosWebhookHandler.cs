using Galvotec.Pos.Delivery.Channels.Webhooks;
using Galvotec.Pos.Delivery.Model;

namespace Galvotec.Pos.Delivery.Channels.Migros;

/// <summary>
/// Migros Yemek sipariş bildirimi webhook'u — <b>sözleşme yok</b>.
/// <see cref="IChannelWebhookHandler"/> sözleşmesini uygular; sözleşme gelene kadar
/// her istek reddedilir ve ayrıştırma <see cref="ChannelContractPendingException"/> fırlatır.
/// </summary>
public sealed class MigrosWebhookHandler : IChannelWebhookHandler
{
    public DeliveryChannelKind Kind => DeliveryChannelKind.MigrosYemek;

    /// <summary>
    /// Every request fails verification whatever the secrets, so Parse should never be reached
    /// through the normal verify-then-parse path.
    /// </summary>
    public WebhookVerification Verify(WebhookRequest request, WebhookSecrets secrets, DateTimeOffset now) =>
        WebhookVerification.Invalid("Migros Yemek webhook sözleşmesi henüz yok; istek reddedildi.");

    /// <summary>
    /// Throws synchronously instead of returning an event, so a caller that skips verification
    /// still cannot turn a request into an order.
    /// </summary>
    public WebhookEvent Parse(WebhookRequest request, DateTimeOffset receivedAt) =>
        throw new ChannelContractPendingException(DeliveryChannelKind.MigrosYemek, "webhook ayrıştırma");
}
