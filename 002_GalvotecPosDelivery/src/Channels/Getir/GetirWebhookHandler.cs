/*
 * Authenticates and decodes Getir webhook calls. Verify fails when no API key is configured, then
 * applies the shared IP check from WebhookGuards, then a body size limit, and only then compares
 * the x-api-key header with the configured key. Parse picks a WebhookEvent by request.Kind: new
 * orders go through GetirMapper, cancellations become OrderCancelledEvent and courier notices
 * become IgnoredEvent. Parse does no authentication of its own.
 */
using System.Text.Json;
using Galvotec.Pos.Delivery.Channels.Webhooks;
using Galvotec.Pos.Delivery.Model;
using Galvotec.Pos.Delivery.Security;

namespace Galvotec.Pos.Delivery.Channels.Getir;

/// <summary>
/// Getir webhook: IP kısıtı, gövde boyutu ve x-api-key başlığını doğrular
/// </summary>
public sealed class GetirWebhookHandler : IChannelWebhookHandler
{
    public const string ApiKeyHeader = "x-api-key";

    public DeliveryChannelKind Kind => DeliveryChannelKind.GetirYemek;

    public WebhookVerification Verify(WebhookRequest request, WebhookSecrets secrets, DateTimeOffset now)
    {
        if (string.IsNullOrEmpty(secrets.ApiKey))
            return WebhookVerification.Invalid("Getir webhook anahtarı yapılandırılmamış.");
        var ipCheck = WebhookGuards.CheckIp(request, secrets);
        if (!ipCheck.IsValid) return ipCheck;
        // 524288 bytes is 512 × 1024, so bodies over 512 KiB are refused before the key is
        // compared.
        if (request.Body.Length > 524288) return WebhookVerification.Invalid("Gövde çok büyük.");

        // A fixed-time comparison keeps the time taken independent of how many leading characters
        // match.
        return HmacSigner.FixedTimeEquals(request.Header(ApiKeyHeader), secrets.ApiKey)
            ? WebhookVerification.Valid()
            : WebhookVerification.Invalid("x-api-key geçersiz.");
    }

    public WebhookEvent Parse(WebhookRequest request, DateTimeOffset receivedAt)
    {
        using var document = ParseJson(request.Body);
        var root = document.RootElement;
        switch (request.Kind)
        {
            case "new-order":
                return new NewOrderEvent(GetirMapper.MapOrder(root, receivedAt));
            case "cancel-order":
                // restaurant.id and id are required and throw FormatException when absent; the
                // reason falls back from cancelReason.messages.tr to cancelNote and may end up
                // null.
                return new OrderCancelledEvent(
                    Kind, JsonX.Str(root, "restaurant", "id") ?? throw new FormatException("restaurant.id yok"),
                    JsonX.Str(root, "id") ?? throw new FormatException("id yok"),
                    JsonX.Str(root, "cancelReason", "messages", "tr") ?? JsonX.Str(root, "cancelNote"));
            case "courier":
                // Yalnız kurye varış aralığı; POS'un yapacağı bir şey yok — bilgi olarak not düşülür.
                return new IgnoredEvent(Kind, JsonX.Str(root, "restaurantId") ?? string.Empty,
                    $"Kurye varış aralığı: sipariş {JsonX.Str(root, "orderId")} {JsonX.Str(root, "pickup", "min")}–{JsonX.Str(root, "pickup", "max")}");
            default:
                throw new FormatException("Bilinmeyen Getir webhook türü: " + request.Kind);
        }
    }

    internal static JsonDocument ParseJson(byte[] body)
    {
        // JsonException is rewrapped as FormatException so malformed bodies surface as the one
        // error type the interface documents.
        try { return JsonDocument.Parse(body); } catch (JsonException ex) { throw new FormatException("Geçersiz JSON.", ex); }
    }

}
