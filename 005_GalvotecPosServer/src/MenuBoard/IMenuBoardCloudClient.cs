/*
 * Declares the asynchronous operations a menu board client must provide: reading the whole state,
 * claiming and updating screens, and putting or deleting playlists, schedules, media and groups,
 * plus previews. Each takes a cancellation token. Implementers must write the abstract calls,
 * while streamed upload, group changes and media file reads come with default bodies they may
 * override.
 */
using Galvotec.Pos.Contracts.MenuBoard;

namespace Galvotec.Pos.Server.MenuBoard;

/// <summary>MenuBoard cloud metoda çağrısı.</summary>
public interface IMenuBoardCloudClient {
    Task<MenuBoardStateDto> GetStateAsync(CancellationToken ct);
    Task<MenuBoardScreenDto> ClaimAsync(MenuBoardClaimRequest request, CancellationToken ct);
    Task<MenuBoardScreenDto> UpdateScreenAsync(Guid id, MenuBoardScreenRequest request, CancellationToken ct);
    Task DeleteScreenAsync(Guid id, CancellationToken ct);
    Task<MenuBoardPlaylistDto> PutPlaylistAsync(Guid id, MenuBoardPlaylistDto request, CancellationToken ct);
    Task DeletePlaylistAsync(Guid id, CancellationToken ct);
    Task<MenuBoardScheduleDto> PutScheduleAsync(Guid id, MenuBoardScheduleDto request, CancellationToken ct);
    Task DeleteScheduleAsync(Guid id, CancellationToken ct);
    Task<MenuBoardMediaDto> UploadMediaAsync(byte[] bytes, string contentType, string name, CancellationToken ct);
    Task DeleteMediaAsync(string id, CancellationToken ct);
    Task<MenuBoardPreviewDto> PreviewAsync(Guid? screenId, Guid? playlistId, CancellationToken ct);

    /// <summary>Akıştan medya yükleme. Varsayılan: akışı belleğe alıp UploadMediaAsync ile yükler.</summary>
    public async Task<MenuBoardMediaDto> UploadMediaStreamAsync(Stream content, string sha, string contentType, string name, string? posterId, CancellationToken ct) {
        // The whole stream is buffered in memory before upload, so memory use grows with the media
        // size, and ToArray makes a second full copy.
        using var ms = new MemoryStream();
        await content.CopyToAsync(ms, ct);
        return await UploadMediaAsync(ms.ToArray(), contentType, name, ct);
    }

    public Task<MenuBoardGroupDto> PutGroupAsync(Guid id, MenuBoardGroupDto request, CancellationToken ct) {
        // Group changes fail with NotSupportedException unless an implementation overrides them.
        throw new NotSupportedException();
    }

    public Task DeleteGroupAsync(Guid id, CancellationToken ct) {
        throw new NotSupportedException();
    }

    /// <summary>Medya dosyasını (bytes, contentType) olarak döndürür — yoksa null. Varsayılan: null.</summary>
    public Task<(byte[] Bytes, string ContentType)?> GetMediaFileAsync(string file, CancellationToken ct) {
        // Returns an already completed task holding null, meaning no file is available, instead of
        // throwing.
        return Task.FromResult<(byte[] Bytes, string ContentType)?>(null);
    }
}
