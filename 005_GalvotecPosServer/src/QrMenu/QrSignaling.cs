namespace Galvotec.Pos.Server.QrMenu;

/// <summary>Kampanya fiyatı ve etiketi — PortionPrices porsiyon başına
/// fiyat (null = porsiyon fiyatı yok).</summary>
public sealed record QrCampaignPrice(
    decimal Price,
    string Label,
    string? LabelEn = null,
    IReadOnlyDictionary<Guid, decimal>? PortionPrices = null);

/// <summary>Kampanya kaynağı yokken boş fiyat listesi döner.</summary>
public sealed class NoQrCampaigns : IQrMenuCampaignSource
{
    private static readonly IReadOnlyDictionary<Guid, QrCampaignPrice> Empty =
        new Dictionary<Guid, QrCampaignPrice>();

    /// <summary>
    /// The same empty instance is returned on every call.
    /// </summary>
    public Task<IReadOnlyDictionary<Guid, QrCampaignPrice>> GetActivePricesAsync(
        DateTimeOffset now, CancellationToken ct) => Task.FromResult(Empty);
}

/// <summary>Bulut yanıtı/erişimi — Code, UI diline eşleyen teknik anahtar
/// (qr.CloudUnregistered vb.), Status cevap geldiyse (ağ hatasında null)</summary>
public sealed class QrMenuCloudException(
    string code, string message, System.Net.HttpStatusCode? status = null)
    : Exception(message)
{
    public string Code { get; } = code;
    public System.Net.HttpStatusCode? Status { get; } = status;

    /// <summary>5xx / timeout / 429 / bağlantı — yeniden denenebilir;
    /// diğer 4xx kalıcı sayılır</summary>
    public bool Transient => Status is null
        || (int)Status.Value >= 500
        || Status is System.Net.HttpStatusCode.RequestTimeout
        or System.Net.HttpStatusCode.TooManyRequests;
}
