using Galvotec.Pos.Delivery.Security;

namespace Galvotec.Pos.Delivery.Channels.Webhooks;

/// <summary>
/// Webhook katmanı doğrulamaları — opsiyonel IP izin listesi
/// (<see cref="WebhookSecrets.AllowedCidrs"/>). Tüm kanal handler'ları aynı kuralı kullanır.
/// </summary>
public static class WebhookGuards
{
    /// <summary>Bir webhook isteğinin en büyük gövde boyutu (bayt). Yemeksepeti/Trendyol/Getir hepsi <c>application/json</c>;
    /// gelen tipik gövdeler birkaç KB. Aşırı büyük istekleri (saldırı / yanlış istemci) baştan eleriz.</summary>
    public const int MaxBodyBytes = 512 * 1024;

    /// <summary>
    /// Opsiyonel IP allowlist denetimi — <paramref name="request"/>'in gerçek istemci IP'si
    /// (<see cref="WebhookRequest.RemoteIp"/>), <paramref name="secrets"/>'ın <see cref="WebhookSecrets.AllowedCidrs"/>
    /// listesinde mi? Engelli IP <see cref="WebhookVerification.Invalid(string)"/> döner.
    /// </summary>
    public static WebhookVerification CheckIp(WebhookRequest request, WebhookSecrets secrets)
    {
        // The allow list is rebuilt from the secrets on every call, so a change to AllowedCidrs
        // applies to the next request without any cached state.
        var allow = new IpAllowList(secrets.AllowedCidrs);
        // Only the remote IP of the request is checked. A rejection returns Invalid with the
        // address in the message rather than throwing.
        return allow.IsAllowed(request.RemoteIp)
            ? WebhookVerification.Valid()
            : WebhookVerification.Invalid($"IP izin listesinde değil: {request.RemoteIp}");
    }
}
