namespace Galvotec.Update;

/// <summary>
/// Sunucunun <c>/health</c> ucunu süre dolana kadar yoklar. Yerel sunucunun sertifikası kendinden
/// imzalıdır; yalnız bu makinedeki adres yoklandığı için sertifika doğrulanmaz.
/// </summary>
public sealed class ServerHealthProbe(Uri serverUrl) : IHealthProbe
{
    public static readonly Uri LocalServer = new("https://localhost:5150");

    public async Task<HealthProbeResult> CheckAsync(string expectedVersion, TimeSpan timeout, CancellationToken ct)
    {
        using var http = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
        })
        {
            BaseAddress = serverUrl,
            Timeout = TimeSpan.FromSeconds(5),
        };
        var deadline = DateTime.UtcNow + timeout;
        var last = "yanıt yok";
        while (true)
        {
            try
            {
                using var response = await http.GetAsync("/health", ct);
                if (response.IsSuccessStatusCode)
                    return new HealthProbeResult(true, $"{expectedVersion}: /health {(int)response.StatusCode}");
                last = "/health " + (int)response.StatusCode;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !ct.IsCancellationRequested)
            {
                last = ex.Message;
            }
            if (DateTime.UtcNow >= deadline)
                return new HealthProbeResult(false, $"{expectedVersion}: sunucu {timeout.TotalSeconds:0} sn içinde hazır olmadı ({last})");
            await Task.Delay(TimeSpan.FromSeconds(2), ct);
        }
    }
}
