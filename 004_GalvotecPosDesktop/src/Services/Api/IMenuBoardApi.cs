using Galvotec.Pos.Contracts.MenuBoard;

namespace Galvotec.Pos.Desktop.Services.Api;

/// <summary>The server's menu board (TV screens) endpoints.</summary>
public interface IMenuBoardApi
{
    Task<MenuBoardStateDto> GetMenuBoardStateAsync(CancellationToken ct = default);

    Task<MenuBoardScreenDto> ClaimMenuBoardScreenAsync(MenuBoardClaimRequest r, CancellationToken ct = default);

    Task<MenuBoardScreenDto> UpdateMenuBoardScreenAsync(Guid id, MenuBoardScreenRequest r, CancellationToken ct = default);

    Task DeleteMenuBoardScreenAsync(Guid id, CancellationToken ct = default);

    Task<MenuBoardPlaylistDto> SaveMenuBoardPlaylistAsync(MenuBoardPlaylistDto p, CancellationToken ct = default);

    Task DeleteMenuBoardPlaylistAsync(Guid id, CancellationToken ct = default);

    Task<MenuBoardScheduleDto> SaveMenuBoardScheduleAsync(MenuBoardScheduleDto s, CancellationToken ct = default);

    Task DeleteMenuBoardScheduleAsync(Guid id, CancellationToken ct = default);

    Task<MenuBoardGroupDto> SaveMenuBoardGroupAsync(MenuBoardGroupDto g, CancellationToken ct = default);

    Task DeleteMenuBoardGroupAsync(Guid id, CancellationToken ct = default);

    Task<MenuBoardMediaDto> UploadMenuBoardMediaAsync(byte[] bytes, string fileName, string contentType, CancellationToken ct = default);

    Task<MenuBoardMediaDto> UploadMenuBoardFileAsync(string path, string fileName, string contentType, string? posterId, CancellationToken ct = default);

    Task<byte[]?> GetMenuBoardMediaFileAsync(string file, CancellationToken ct = default);

    Task DeleteMenuBoardMediaAsync(string id, CancellationToken ct = default);

    Task<MenuBoardPreviewDto> CreateMenuBoardPreviewAsync(Guid? screenId, Guid? playlistId, CancellationToken ct = default);
}
