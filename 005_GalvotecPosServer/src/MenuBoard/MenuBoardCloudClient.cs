using System.Net.Http.Json;
using Galvotec.Pos.Contracts.MenuBoard;
using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Server.QrMenu;
using Galvotec.Pos.Server.Security;

namespace Galvotec.Pos.Server.MenuBoard;

/// <summary>
/// The menu board's cloud API, on the same cloud and device signature as the QR menu
/// (<see cref="QrMenuOptions.CloudUrl"/>, <see cref="Branch.IBranchCloudSigner"/>). A missing or
/// refused address, a network failure and a refusing answer come back as
/// <see cref="QrMenuCloudException"/> with a menu board code.
/// </summary>
public sealed class MenuBoardCloudClient(
    IHttpClientFactory http,
    Branch.IBranchCloudSigner signer,
    CloudTlsHandlerFactory tls,
    IOptionsMonitor<QrMenuOptions> options) : IMenuBoardCloudClient
{
    private const string Base = "/api/menu-board";
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);

    public async Task<MenuBoardStateDto> GetStateAsync(CancellationToken ct)
        => (await SendAsync<MenuBoardStateDto>(HttpMethod.Get, Base + "/state", null, ct))!;

    public async Task<MenuBoardScreenDto> ClaimAsync(MenuBoardClaimRequest request, CancellationToken ct)
        => (await SendAsync<MenuBoardScreenDto>(HttpMethod.Post, Base + "/screens/claim", JsonContent.Create(request, options: Json), ct))!;

    public async Task<MenuBoardScreenDto> UpdateScreenAsync(Guid id, MenuBoardScreenRequest request, CancellationToken ct)
        => (await SendAsync<MenuBoardScreenDto>(HttpMethod.Put, $"{Base}/screens/{id}", JsonContent.Create(request, options: Json), ct))!;

    public Task DeleteScreenAsync(Guid id, CancellationToken ct)
        => SendAsync<System.Text.Json.JsonElement>(HttpMethod.Delete, $"{Base}/screens/{id}", null, ct);

    public async Task<MenuBoardPlaylistDto> PutPlaylistAsync(Guid id, MenuBoardPlaylistDto request, CancellationToken ct)
        => (await SendAsync<MenuBoardPlaylistDto>(HttpMethod.Put, $"{Base}/playlists/{id}", JsonContent.Create(request, options: Json), ct))!;

    public Task DeletePlaylistAsync(Guid id, CancellationToken ct)
        => SendAsync<System.Text.Json.JsonElement>(HttpMethod.Delete, $"{Base}/playlists/{id}", null, ct);

    public async Task<MenuBoardScheduleDto> PutScheduleAsync(Guid id, MenuBoardScheduleDto request, CancellationToken ct)
        => (await SendAsync<MenuBoardScheduleDto>(HttpMethod.Put, $"{Base}/schedules/{id}", JsonContent.Create(request, options: Json), ct))!;

    public Task DeleteScheduleAsync(Guid id, CancellationToken ct)
        => SendAsync<System.Text.Json.JsonElement>(HttpMethod.Delete, $"{Base}/schedules/{id}", null, ct);

    public async Task<MenuBoardGroupDto> PutGroupAsync(Guid id, MenuBoardGroupDto request, CancellationToken ct)
        => (await SendAsync<MenuBoardGroupDto>(HttpMethod.Put, $"{Base}/groups/{id}", JsonContent.Create(request, options: Json), ct))!;

    public Task DeleteGroupAsync(Guid id, CancellationToken ct)
        => SendAsync<System.Text.Json.JsonElement>(HttpMethod.Delete, $"{Base}/groups/{id}", null, ct);

    /// <summary>The stored media file by its hash name; a file the cloud does not have gives null.</summary>
    public async Task<(byte[] Bytes, string ContentType)?> GetMediaFileAsync(string file, CancellationToken ct)
    {
        using var response = await SendRawAsync(HttpMethod.Get, $"{Base}/media/{Uri.EscapeDataString(file)}", null, ct,
            allowNotFound: true);
        if (response is null) return null;
        var bytes = await response.Content.ReadAsByteArrayAsync(ct);
        var type = response.Content.Headers.ContentType?.ToString() ?? "application/octet-stream";
        return (bytes, type);
    }

    public async Task<MenuBoardMediaDto> UploadMediaAsync(byte[] bytes, string contentType, string name, CancellationToken ct)
    {
        var content = new ByteArrayContent(bytes);
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
        // The body hash is part of the signed path, as with the QR menu images.
        var path = QrMenuRoutes.WithSha(Base + "/media", bytes) + "?name=" + Uri.EscapeDataString(name);
        return (await SendAsync<MenuBoardMediaDto>(HttpMethod.Post, path, content, ct))!;
    }

    public Task DeleteMediaAsync(string id, CancellationToken ct)
        => SendAsync<System.Text.Json.JsonElement>(HttpMethod.Delete, $"{Base}/media/{Uri.EscapeDataString(id)}", null, ct);

    public async Task<MenuBoardPreviewDto> PreviewAsync(Guid? screenId, Guid? playlistId, CancellationToken ct)
        => (await SendAsync<MenuBoardPreviewDto>(HttpMethod.Get,
            $"{Base}/preview?screenId={screenId}&playlistId={playlistId}", null, ct))!;

    private async Task<T?> SendAsync<T>(HttpMethod method, string pathAndQuery, HttpContent? content, CancellationToken ct)
    {
        using var response = (await SendRawAsync(method, pathAndQuery, content, ct, allowNotFound: false))!;
        if (typeof(T) == typeof(System.Text.Json.JsonElement) && response.Content.Headers.ContentLength is 0 or null)
            return default;
        return await response.Content.ReadFromJsonAsync<T>(Json, ct);
    }

    /// <summary>
    /// Sends one signed request and returns the successful answer for the caller to read and
    /// dispose; with <paramref name="allowNotFound"/> a 404 comes back as null.
    /// </summary>
    private async Task<HttpResponseMessage?> SendRawAsync(HttpMethod method, string pathAndQuery, HttpContent? content,
        CancellationToken ct, bool allowNotFound)
    {
        var url = options.CurrentValue.CloudUrl;
        if (url is not { Length: > 0 } || !tls.IsAllowedUrl(url))
            throw new QrMenuCloudException("menuboard_cloud_not_configured", "Menü ekranı bulut adresi ayarlanmamış.",
                System.Net.HttpStatusCode.ServiceUnavailable);
        var header = signer.CreateHeader(pathAndQuery)
            ?? throw new QrMenuCloudException("menuboard_cloud_not_configured", "Şube bulut oturumu yok ya da süresi geçmiş.",
                System.Net.HttpStatusCode.Forbidden);
        using var request = new HttpRequestMessage(method, url.TrimEnd('/') + pathAndQuery) { Content = content };
        request.Headers.TryAddWithoutValidation("Authorization", header);
        using var client = http.CreateClient(QrMenuCloudClient.HttpClientName);
        client.Timeout = TimeSpan.FromSeconds(Math.Clamp(options.CurrentValue.TimeoutSeconds, 5, 120));
        HttpResponseMessage response;
        try { response = await client.SendAsync(request, ct); }
        catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            throw new QrMenuCloudException("menuboard_cloud_unreachable", "Menü ekranı bulutuna erişilemiyor: " + ex.Message);
        }
        if (response.IsSuccessStatusCode)
            return response;
        response.Dispose();
        if (allowNotFound && response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null;
        throw new QrMenuCloudException("menuboard_cloud_unreachable", $"Menü ekranı bulutu isteği reddetti (HTTP {(int)response.StatusCode}).",
            response.StatusCode);
    }
}
