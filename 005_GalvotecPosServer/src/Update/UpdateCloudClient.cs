/*
 * Talks to an update cloud through the injected HttpClient. Each request uses a path with its
 * leading slash trimmed, so it resolves against the client's base address, and carries the device
 * header that the injected sign function produces from the route. Check sends query values; report
 * posts JSON; download checks the path and hands the transfer to HttpDownloader with the same kind
 * of header. Any non-success response becomes an UpdateCloudException.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Galvotec.Update;

namespace Galvotec.Pos.Server.Update;

public sealed class UpdateCloudClient : IUpdateCloudClient
{
    public const string CheckRoute = "/api/updates/check";
    public const string ReportRoute = "/api/updates/report";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private HttpClient httpClient;
    private Func<string, string> signHeaderFunc;
    private IUpdateLog updateLog;

    public UpdateCloudClient(HttpClient http, Func<string, string> signHeader, IUpdateLog log = null)
    {
        httpClient = http;
        signHeaderFunc = signHeader;
        updateLog = log;
    }

    public async Task<CloudCheckResponse> CheckAsync(IReadOnlyDictionary<string, string> query, CancellationToken ct)
    {
        // Entries with null or empty values are dropped, and keys and values are escaped, so
        // {channel:"stable", tag:""} yields "channel=stable".
        string queryString = string.Join("&", query.Where(q => !string.IsNullOrEmpty(q.Value)).Select(q => Uri.EscapeDataString(q.Key) + "=" + Uri.EscapeDataString(q.Value)));

        using var request = CreateRequest(HttpMethod.Get, CheckRoute, queryString);
        return await SendAsync<CloudCheckResponse>(request, ct);
    }

    public async Task ReportAsync(
        IReadOnlyList<CloudReportItem> reports,
        string localState,
        CancellationToken ct)
    {
        using var request = CreateRequest(HttpMethod.Post, ReportRoute, null);
        request.Content = JsonContent.Create(new { reports, localState }, options: JsonOptions);
        // The body is read as a JsonElement only so that failures throw, and the parsed value is
        // discarded.
        await SendAsync<JsonElement>(request, ct);
    }

    public Task DownloadAsync(
        string downloadPath,
        string target,
        long size,
        string sha256,
        CancellationToken ct)
    {
        // The prefix and ".." checks run before signing or sending anything.
        if (!downloadPath.StartsWith("/api/updates/", StringComparison.Ordinal) ||
            downloadPath.Contains(".."))
        {
            throw new UpdateCloudException(
                "DOWNLOAD_PATH_INVALID",
                "gecersiz download path");
        }

        // The header callback signs the untrimmed downloadPath, but the request uses the trimmed
        // relative form.
        return HttpDownloader.DownloadAsync(
            httpClient,
            downloadPath.TrimStart('/'),
            target,
            size,
            sha256,
            updateLog,
            ct,
            r => r.Headers.TryAddWithoutValidation(
                Galvotec.Pos.Licensing.Client.LicenseManager.DeviceRequestHeader, Sign(downloadPath)));
    }

    private string Sign(string path)
    {
        string signature = signHeaderFunc(path);
        // A null signature stops the call with CLOUD_SIGN_FAILED before any request goes out.
        if (signature == null)
            throw new UpdateCloudException(
                "CLOUD_SIGN_FAILED", "cihaz kimligi imzasi uretilemedi");
        return signature;
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, string route, string query)
    {
        var request = new HttpRequestMessage(method, route.TrimStart('/') + (string.IsNullOrEmpty(query) ? "" : "?" + query));
        // The signature covers only the route, never the query string.
        request.Headers.TryAddWithoutValidation(Galvotec.Pos.Licensing.Client.LicenseManager.DeviceRequestHeader, Sign(route));
        return request;
    }

    private async Task<T> SendAsync<T>(HttpRequestMessage request, CancellationToken ct)
    {
        using HttpResponseMessage httpResponseMessage = await httpClient.SendAsync(request, ct);
        if (httpResponseMessage.IsSuccessStatusCode)
            return await httpResponseMessage.Content.ReadFromJsonAsync<T>(JsonOptions, ct);

        // If the error body is not JSON, errorBody stays null and the code falls back to the
        // status, so a 503 gives "CLOUD_HTTP_503".
        ErrorBody errorBody;
        try
        {
            errorBody = await httpResponseMessage.Content.ReadFromJsonAsync<ErrorBody>(JsonOptions, ct);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            errorBody = null;
        }

        string code = errorBody?.Code ?? "CLOUD_HTTP_" + (int)httpResponseMessage.StatusCode;
        throw new UpdateCloudException(code, $"guncelleme bulutu hatasi: {(int)httpResponseMessage.StatusCode}{((errorBody?.Message != null) ? (": " + errorBody.Message) : "")}", (int)httpResponseMessage.StatusCode);
    }

    private sealed record ErrorBody(string Code, string Message);
}
