using Galvotec.Pos.Delivery.Model;

namespace Galvotec.Pos.Delivery.Channels.Webhooks;

/// <summary>
/// Bir kanalın webhook isteklerini doğrular ve olaylara ayrıştırır.
/// </summary>
public interface IChannelWebhookHandler
{
    /// <summary>Hattın servis ettiği kanal.</summary>
    DeliveryChannelKind Kind { get; }

    /// <summary>Yetki ve imza doğrulaması. Geçersizse neden ile birlikte döner.</summary>
    WebhookVerification Verify(WebhookRequest request, WebhookSecrets secrets, DateTimeOffset now);

    /// <summary>Doğrulanmış gövdeyi ayrıştırır. Biçim hatasında FormatException fırlatır.</summary>
    WebhookEvent Parse(WebhookRequest request, DateTimeOffset receivedAt);
}
