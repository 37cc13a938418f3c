using Microsoft.AspNetCore.Http.Connections;

namespace Galvotec.Pos.Delivery.Relay;

/// <summary><see cref="DeliveryRelayClient"/> ve <see cref="DeviceRelayTokenProvider"/> ayarları.</summary>
public sealed class RelayClientOptions
{
    /// <summary>Bulutun kök adresi; hub <see cref="RelayHubContract.Path"/>, token <see cref="RelayHubContract.TokenPath"/> altında.</summary>
    public Uri CloudBaseUrl { get; set; } = new("https://localhost/");
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceSecret { get; set; } = string.Empty;
    /// <summary>Verilirse bulut bağlantıları (hub ve token) bu işleyiciyle kurulur.</summary>
    public Func<HttpMessageHandler>? HttpMessageHandlerFactory { get; set; }
    public HttpTransportType Transports { get; set; } =
        HttpTransportType.WebSockets | HttpTransportType.ServerSentEvents | HttpTransportType.LongPolling;
    public TimeSpan InitialReconnectDelay { get; set; } = TimeSpan.FromSeconds(1);
    public TimeSpan MaxReconnectDelay { get; set; } = TimeSpan.FromMinutes(1);
    /// <summary>Hub çağrısı başına süre sınırı.</summary>
    public TimeSpan InvokeTimeout { get; set; } = TimeSpan.FromSeconds(15);
    /// <summary>Outbox'ta bekleyebilecek en fazla güncelleme.</summary>
    public int OutboxCapacity { get; set; } = 10_000;
}
