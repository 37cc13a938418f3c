/*
 * Defines a JSON webhook body whose Type field selects the kind of notification, and a handler
 * that can build, verify and parse such bodies for one channel kind. Build serializes the envelope
 * and signs the exact bytes with a timestamp, returning both headers. Verify rejects the request
 * if no secret is configured, the IP check fails or the body is too large, and only then checks
 * the signature and timestamp. Parse does no signature check itself; it deserializes the body and
 * turns each Type into a normalized event.
 */
using System.Text;
using System.Text.Json;
using Galvotec.Pos.Delivery.Model;
using Galvotec.Pos.Delivery.Security;

namespace Galvotec.Pos.Delivery.Channels.Webhooks;

/// <summary>Galvotec standart gövdesi.</summary>
public sealed class Kod16WebhookEnvelope
{
    /// <summary>
    /// A body that has no type field keeps this default, so Parse treats it as a new order.
    /// </summary>
    public string Type { get; set; } = "new-order";
    public DeliveryOrder? Order { get; set; }
    public string? ChannelStoreId { get; set; }
    public string? ChannelOrderId { get; set; }
    public string? Reason { get; set; }
    public bool? IsOpen { get; set; }
}

/// <summary>
/// Galvotec standart webhook dönüştürücüsü: <c>X-Galvotec-Signature: HMAC-SHA256(sırr, "{ts}.{gövde}")</c>.
/// </summary>
public sealed class Kod16SignedWebhookHandler : IChannelWebhookHandler
{
    public Kod16SignedWebhookHandler(DeliveryChannelKind kind) => Kind = kind;

    public DeliveryChannelKind Kind { get; }

    public static (byte[] Body, Dictionary<string, string> Headers) Build(Kod16WebhookEnvelope env,
        string secret, DateTimeOffset now)
    {
        // The same serialized bytes are signed and returned, so the signature covers exactly what
        // is sent.
        var body = JsonSerializer.SerializeToUtf8Bytes(env, DeliveryJson.Options);
        // The secret's UTF-8 bytes are the HMAC key, which is the same encoding Verify uses.
        var (ts, sig) = Kod16WebhookSignature.Create(Encoding.UTF8.GetBytes(secret), body, now);
        return (body, new Dictionary<string, string>
        {
            ["X-Galvotec-Timestamp"] = ts,
            ["X-Galvotec-Signature"] = sig,
        });
    }

    public WebhookVerification Verify(WebhookRequest request, WebhookSecrets secrets, DateTimeOffset now)
    {
        // A missing or empty secret rejects every request instead of checking signatures with an
        // empty key.
        if (string.IsNullOrEmpty(secrets.SigningSecret))
            return WebhookVerification.Invalid("İmza sırrı yapılandırılmamış.");
        var ip = WebhookGuards.CheckIp(request, secrets);
        if (!ip.IsValid) return ip;
        // The cap is 524288 bytes (512 KiB), and it is checked before any HMAC work is done.
        if (request.Body.Length > 524288)
            return WebhookVerification.Invalid("Gövde çok büyük.");
        // Missing headers reach the signature check as null.
        return Kod16WebhookSignature.Verify(Encoding.UTF8.GetBytes(secrets.SigningSecret!), request.Body,
                   request.Header("X-Galvotec-Timestamp"), request.Header("X-Galvotec-Signature"), now)
            ? WebhookVerification.Valid()
            : WebhookVerification.Invalid("İmza ya da zaman damgası geçersiz.");
    }

    public WebhookEvent Parse(WebhookRequest request, DateTimeOffset receivedAt)
    {
        Kod16WebhookEnvelope env;
        try
        {
            // A JSON literal null deserializes to null and becomes a FormatException; JSON errors
            // are wrapped so callers only see FormatException.
            env = JsonSerializer.Deserialize<Kod16WebhookEnvelope>(request.Body, DeliveryJson.Options)
                  ?? throw new FormatException("Boş gövde.");
        }
        catch (JsonException ex) { throw new FormatException("Geçersiz JSON.", ex); }

        switch (env.Type)
        {
            case "new-order":
                var order = env.Order ?? throw new FormatException("order yok.");
                if (string.IsNullOrWhiteSpace(order.ChannelOrderId) || string.IsNullOrWhiteSpace(order.ChannelStoreId))
                    throw new FormatException("Sipariş kimliği eksik.");
                // Channel, status, history, tenant and branch are overwritten or cleared, so
                // values supplied in the body are not kept.
                order.Channel = Kind;
                order.ReceivedAt = receivedAt;
                order.Status = DeliveryOrderStatus.Received;
                order.History.Clear();
                order.TenantId = null;
                order.BranchId = null;
                return new NewOrderEvent(order);
            case "cancel-order":
                return new OrderCancelledEvent(Kind, env.ChannelStoreId ?? throw new FormatException("channelStoreId yok."),
                    env.ChannelOrderId ?? throw new FormatException("channelOrderId yok."), env.Reason);
            case "store-status":
                return new StoreAvailabilityEvent(Kind, env.ChannelStoreId ?? throw new FormatException("channelStoreId yok."),
                    env.IsOpen ?? true, receivedAt);
            default:
                throw new FormatException($"Bilinmeyen tür: {env.Type}");
        }
    }
}
