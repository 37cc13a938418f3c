/*
 * Sends signed HTTP requests to the configured cloud service to publish menus, upload and delete
 * images, check slugs, long-poll incoming requests, acknowledge them and read stats. Each public
 * method first builds a request with CreateSigned, which joins the allow-listed base URL to a
 * signer header over the path and query. It then hands the request to SendAsync, which creates a
 * named client, applies a timeout, and turns transport failures and non-success responses into
 * QrMenuCloudException. Options are read through CurrentValue on every call, so URL and timeout
 * changes apply to the next request. Bodies are bound to the signature by putting their hash into
 * the query with WithSha before signing.
 */
using System.Net.Http.Json;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Contracts.QrMenu;

namespace Galvotec.Pos.Server.QrMenu;

public sealed class QrMenuCloudClient(
    IHttpClientFactory http,
    Branch.IBranchCloudSigner signer,
    CloudTlsHandlerFactory tls,
    Microsoft.Extensions.Options.IOptionsMonitor<QrMenuOptions> options) : IQrMenuCloudClient, IQrRequestCloudClient
{
    public const string HttpClientName = "galvotec-qrmenu";
    public const string TlsService = "QrMenu";

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching when reading and
    /// writing bodies.
    /// </summary>
    static readonly System.Text.Json.JsonSerializerOptions Json =
        new(System.Text.Json.JsonSerializerDefaults.Web);

    private string? BaseUrl
    {
        get
        {
            // An empty URL, or one whose host fails the TLS allow-list, yields null. Trailing
            // slashes are trimmed so joining the base with the route does not double them.
            var url = options.CurrentValue.CloudUrl;
            // Yabancı host sessizce devre dışı (Tls allow-list ile aynı
            // beyaz liste).
            return url is { Length: > 0 } u && tls.IsAllowedUrl(u) ? u.TrimEnd('/') : null;
        }
    }

    /// <summary>
    /// Signing "/" only probes whether the signer has a usable session. Nothing is sent.
    /// </summary>
    public bool IsReady => BaseUrl is not null && signer.CreateHeader("/") is not null;

    /// <summary>İmzalı istek kurar — yol imzalanır, imza başlıkta
    /// gönderilir.</summary>
    private HttpRequestMessage CreateSigned(
        HttpMethod method, string pathAndQuery)
    {
        // A missing URL maps to 503 and a missing signer session to 403, both thrown before any
        // network call, so callers handle them like cloud rejections.
        var baseUrl = BaseUrl
            ?? throw new QrMenuCloudException("qr.CloudNotConfigured",
                "Bulut sunucu adresi ayarlanmamış",
                System.Net.HttpStatusCode.ServiceUnavailable);
        var header = signer.CreateHeader(pathAndQuery)
            ?? throw new QrMenuCloudException("qr.CloudUnregistered",
                "Galvotec.Branch oturumu yok ya da süresi geçmiş",
                System.Net.HttpStatusCode.Forbidden);
        // The header covers pathAndQuery exactly as appended here, so the query must not change
        // after signing.
        var req = new HttpRequestMessage(method, baseUrl + pathAndQuery);
        req.Headers.TryAddWithoutValidation("Authorization", header);
        return req;
    }

    /// <summary>İsteği gönderir — ağ hatası ve başarısız yanıt
    /// QrMenuCloudException olarak döner.</summary>
    private async Task<T?> SendAsync<T>(HttpRequestMessage request,
        CancellationToken ct, TimeSpan? timeout = null)
    {
        // A client is created and disposed per call. The timeout is clamped, e.g. TimeoutSeconds 2
        // gives 5 s and 300 gives 120 s, unless an explicit timeout is passed.
        using var client = http.CreateClient(HttpClientName);
        client.Timeout = timeout ?? TimeSpan.FromSeconds(
            Math.Clamp(options.CurrentValue.TimeoutSeconds, 5, 120));
        HttpResponseMessage response;
        // A TaskCanceledException while the caller's token is not cancelled means the client
        // timeout fired, so it becomes qr.CloudUnreachable with a null Status, which counts as
        // transient. Caller cancellation propagates unchanged.
        try
        {
            response = await client.SendAsync(request, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException
            || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            // Telden el kesme (timeout dahil)
            throw new QrMenuCloudException(
                "qr.CloudUnreachable", "Bulut sunucuya erişilemiyor: " + ex.Message);
        }
        // Disposes the response on both the success and error paths.
        using var _ = response;
        if (response.IsSuccessStatusCode)
        {
            // Gövdesiz yanıt JsonElement beklenirken default döner
            if (typeof(T) == typeof(System.Text.Json.JsonElement)
                && response.Content.Headers.ContentLength == 0)
                return default;
            // Callers apply ! to the result, so a JSON null body reaches them as null.
            return await response.Content.ReadFromJsonAsync<T>(Json, ct);
        }
        // Reads "code", and takes "message" or else "title". Non-JSON bodies leave both null.
        string? code = null, message = null;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(
                await response.Content.ReadAsStringAsync(ct));
            code = doc.RootElement.TryGetProperty("code", out var c) ? c.GetString() : null;
            message = doc.RootElement.TryGetProperty("message", out var m)
                ? m.GetString()
                : doc.RootElement.TryGetProperty("title", out var t)
                    ? t.GetString()
                    : null;
        }
        catch (System.Text.Json.JsonException)
        {
            // ProblemDetails değil (ör. ağ geçidindeki düz metin hata) —
            // durum koduyla yetinilir
        }
        // E.g. a 502 with a plain-text body gives the message "HTTP 502" and a code carrying 502.
        // Longer messages are cut to their first 300 characters.
        var desc = message ?? $"HTTP {(int)response.StatusCode}";
        throw new QrMenuCloudException(
            code ?? "qr.CloudRejected(" + (int)response.StatusCode,
            desc.Length > 300 ? desc[..300] : desc,
            response.StatusCode);
    }

    public async Task<QrMenuPublishResult> PublishAsync(byte[] body, CancellationToken ct)
    {
        // ?sha= → gövde hash'i imza kapsamında
        using var request = CreateSigned(HttpMethod.Post, QrMenuRoutes.WithSha(QrMenuRoutes.CloudPublish, body));
        // The exact hashed bytes are sent. An empty CharSet drops the charset parameter from the
        // header.
        request.Content = new ByteArrayContent(body);
        request.Content.Headers.ContentType =
            new System.Net.Http.Headers.MediaTypeHeaderValue("application/json") { CharSet = "" };
        return (await SendAsync<QrMenuPublishResult>(request, ct))!;
    }

    public async Task<QrMenuImageResult> UploadImageAsync(
        byte[] bytes, string contentType, CancellationToken ct)
    {
        using var request = CreateSigned(HttpMethod.Post, QrMenuRoutes.WithSha(QrMenuRoutes.CloudImages, bytes));
        request.Content = new ByteArrayContent(bytes);
        request.Content.Headers.ContentType =
            new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
        return (await SendAsync<QrMenuImageResult>(request, ct))!;
    }

    /// <summary>Resim silme — bulunamayan resim sessizce geçilir.</summary>
    public async Task DeleteImageAsync(string id, CancellationToken ct)
    {
        // Kimlik biçimi doğrulanır — yola yalnız harf/rakam girer
        if (id.Length is < 8 or > 64 || !id.All(char.IsAsciiLetterOrDigit)) return;
        // Ids that are not 8–64 ASCII letters or digits return before any request. Only 404 is
        // swallowed, so repeated deletes succeed, and a JsonElement target lets an empty success
        // body return default.
        try
        {
            using var request = CreateSigned(HttpMethod.Delete, QrMenuRoutes.CloudImages + "/" + id);
            await SendAsync<System.Text.Json.JsonElement>(request, ct);
        }
        catch (QrMenuCloudException ex)
            when (ex.Status is System.Net.HttpStatusCode.NotFound)
        {
            // Zaten yok
        }
    }

    public async Task<QrMenuSlugResult> CheckSlugAsync(string slug, CancellationToken ct)
    {
        using var request = CreateSigned(HttpMethod.Get, QrMenuRoutes.CloudSlug + "/" + slug);
        return (await SendAsync<QrMenuSlugResult>(request, ct))!;
    }

    public async Task<QrCloudRequestBatch> WaitRequestsAsync(CancellationToken ct)
    {
        // Bulut uzun-bekleme süresini kapsayan zaman aşımı
        using var request = CreateSigned(HttpMethod.Get, QrMenuRoutes.CloudDevicePrefix + "requests");
        // The fixed 60 s replaces the clamped setting, so a TimeoutSeconds of 5 cannot cut the
        // wait short.
        return (await SendAsync<QrCloudRequestBatch>(request, ct,
            TimeSpan.FromSeconds(60)))!;
    }

    public async Task<QrCloudAckResult> AckRequestsAsync(
        IReadOnlyList<QrCloudRequestUpdate> updates, CancellationToken ct)
    {
        // Serialized once, so the hashed bytes and the sent bytes are identical.
        var body = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
            new QrCloudAckRequest { Updates = [.. updates] }, Json);
        // Gövde hash'i yolla birlikte imzalanır
        using var request = CreateSigned(HttpMethod.Post,
            QrMenuRoutes.WithSha(QrMenuRoutes.CloudDevicePrefix + "requests/ack", body));
        request.Content = new ByteArrayContent(body);
        request.Content.Headers.ContentType =
            new System.Net.Http.Headers.MediaTypeHeaderValue("application/json") { CharSet = "" };
        return (await SendAsync<QrCloudAckResult>(request, ct))!;
    }

    public async Task<QrCloudStats> GetStatsAsync(DateOnly from, CancellationToken ct)
    {
        using var request = CreateSigned(HttpMethod.Get,
            $"{QrMenuRoutes.CloudDevicePrefix}stats?from={from:yyyy-MM-dd}");
        return (await SendAsync<QrCloudStats>(request, ct))!;
    }
}
