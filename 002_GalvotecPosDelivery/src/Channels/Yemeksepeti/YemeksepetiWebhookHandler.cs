/*
 * Checks Yemeksepeti (Delivery Hero) webhooks with an HS512 bearer token and maps them to
 * normalized events according to the request's Kind. Verify applies the checks in this order: a
 * secret must be configured, the IP check must pass, the body must be within the size cap, a
 * Bearer header must be present, and the JWT must carry service=middleware. Parse needs a remoteId
 * route value for every kind. It turns dispatch into a new order, status into a channel status or
 * an ignored event, and availability into an open/closed state. Menu import triggers are ignored.
 */
using System.Text;
using System.Text.Json;
using Galvotec.Pos.Delivery.Channels.Getir;
using Galvotec.Pos.Delivery.Channels.Webhooks;
using Galvotec.Pos.Delivery.Model;
using Galvotec.Pos.Delivery.Security;

namespace Galvotec.Pos.Delivery.Channels.Yemeksepeti;

/// <summary>
/// Yemeksepeti (Delivery Hero Middleware) webhook gelenini doğrular ve normalize eder. DH, her isteği paylaşılan
/// bir <c>Authorization: Bearer</c> jetonuyla gönderir (HS512, paylaşılan sırla; <c>service=middleware</c> vb. iddialar).
/// </summary>
public sealed class YemeksepetiWebhookHandler : IChannelWebhookHandler
{
    /// <summary>
    /// Every token must carry the claim service with the value middleware.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> RequiredClaims =
        new Dictionary<string, string> { ["service"] = "middleware" };

    public DeliveryChannelKind Kind => DeliveryChannelKind.Yemeksepeti;

    public WebhookVerification Verify(WebhookRequest request, WebhookSecrets secrets, DateTimeOffset now)
    {
        if (string.IsNullOrEmpty(secrets.SigningSecret))
            return WebhookVerification.Invalid("DH plugin sırrı yapılandırılmamış.");

        var ip = WebhookGuards.CheckIp(request, secrets);
        if (!ip.IsValid) return ip;

        if (request.Body.Length > 524288)
            return WebhookVerification.Invalid("Gövde çok büyük.");

        var auth = request.Header("Authorization");
        // The Bearer prefix is matched case-insensitively.
        if (auth is null || !auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return WebhookVerification.Invalid("Bearer jeton yok.");

        string? err;
        // The token is the header text after the prefix, with whitespace trimmed. Whether exp is
        // required comes from the secrets, and the default clock skew applies.
        if (!HsJwt.TryValidate(
                auth["Bearer ".Length..].Trim(), Encoding.UTF8.GetBytes(secrets.SigningSecret!),
                HsJwt.Algorithm.HS512, now, RequiredClaims,
                secrets.RequireJwtExp, HsJwt.DefaultClockSkew, out err))
            return WebhookVerification.Invalid(err ?? "Jeton geçersiz.");

        return WebhookVerification.Valid();
    }

    public WebhookEvent Parse(WebhookRequest request, DateTimeOffset receivedAt)
    {
        // This is checked before the body is parsed, so a missing remoteId fails even when the
        // body is invalid.
        var remoteId = request.Route("remoteId") ?? throw new FormatException("remoteId yok.");
        switch (request.Kind)
        {
            case "dispatch":
            {
                // The JsonDocument is disposed when this block ends, so the mapped order must not
                // keep JsonElement references into it.
                using var doc = GetirWebhookHandler.ParseJson(request.Body);
                return new NewOrderEvent(DeliveryHeroMapper.MapDispatch(doc.RootElement, remoteId, receivedAt));
            }
            case "status":
            {
                using var doc = GetirWebhookHandler.ParseJson(request.Body);
                var remoteOrderId = request.Route("remoteOrderId") ?? throw new FormatException("remoteOrderId yok.");
                var raw = JsonX.Str(doc.RootElement, "status");
                // A status that the mapper does not recognize yields null and becomes an
                // IgnoredEvent that records the raw status and message.
                var mapped = DeliveryHeroMapper.MapIncomingStatus(raw);
                return mapped is { } ms
                    ? new ChannelStatusEvent(Kind, remoteId, remoteOrderId, ms, JsonX.Str(doc.RootElement, "message"))
                    : new IgnoredEvent(Kind, remoteId, $"DH bildirimi: {raw} {JsonX.Str(doc.RootElement, "message")}");
            }
            case "availability":
            {
                using var doc = GetirWebhookHandler.ParseJson(request.Body);
                // If timestamp is missing, the time of receipt is used instead.
                var ts = JsonX.Date(doc.RootElement, "timestamp") ?? receivedAt;
                // The store is closed if any closure covers receivedAt, not ts. Start is inclusive
                // and end is exclusive, and a missing bound is unbounded. For example, a closure
                // from 10:00 to 12:00 makes the store closed at 11:00 and open at 12:00.
                var open = !JsonX.Arr(doc.RootElement, "closures").Any(c =>
                {
                    var s = JsonX.Date(c, "start");
                    var e = JsonX.Date(c, "end");
                    return (s is null || s <= receivedAt) && (e is null || e > receivedAt);
                });
                return new StoreAvailabilityEvent(Kind, remoteId, open, ts);
            }
            case "menuimport":
                // The menu import trigger is acknowledged but produces no order or status change.
                return new IgnoredEvent(Kind, remoteId, "DH menü içe aktarma tetiği (POS menü senkronu ile karşılanır).");
            default:
                // Unknown kinds throw, as Parse does for malformed bodies.
                throw new FormatException($"Bilinmeyen DH webhook türü: {request.Kind}");
        }
    }
}
