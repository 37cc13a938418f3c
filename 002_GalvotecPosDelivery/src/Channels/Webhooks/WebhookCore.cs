using System.Net;

namespace Galvotec.Pos.Delivery.Channels.Webhooks;

/// <summary>
/// Bir POST gövdesinin çerçevelenmesinden bağımsız gelen istek modeli.
/// Yol parametreleri <see cref="RouteValues"/> içinde verilir.
/// </summary>
public sealed class WebhookRequest
{
    public required string Kind { get; init; }
    public IPAddress? RemoteIp { get; init; }
    /// <summary>
    /// Header and route lookups ignore case only for these default dictionaries; a dictionary
    /// supplied at init keeps its own comparer.
    /// </summary>
    public IReadOnlyDictionary<string, string> Headers { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string, string> RouteValues { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Defaults to an empty array so size checks and parsing never see null.
    /// </summary>
    public byte[] Body { get; init; } = Array.Empty<byte>();

    public string? Header(string name) => Headers.TryGetValue(name, out var v) ? v : null;
    public string? Route(string name) => RouteValues.TryGetValue(name, out var v) ? v : null;
}

/// <summary>Bir kanal webhook çağrısını doğrulamak için gereken bağlantı bilgileri.</summary>
public sealed class WebhookSecrets
{
    public string? ApiKey { get; init; }
    public string? SigningSecret { get; init; }
    public IReadOnlyList<string> AllowedCidrs { get; init; } = Array.Empty<string>();

    /// <summary>Jetonda <c>exp</c> iddiası zorunlu mu.</summary>
    public bool RequireJwtExp { get; init; } = true;
}

public readonly record struct WebhookVerification(bool IsValid, string? Reason)
{
    public static WebhookVerification Valid() => new(true, null);
    public static WebhookVerification Invalid(string reason) => new(false, reason);
}
