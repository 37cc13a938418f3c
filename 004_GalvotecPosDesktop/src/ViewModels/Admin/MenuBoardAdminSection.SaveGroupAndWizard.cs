/*
 * Creates screen groups, sends the wizard's pending screen settings to the server, and finds or
 * creates a default playlist. Group saves and the wizard's content step pick a schedule or a
 * playlist, never both: a chosen schedule clears the playlist. A group save runs through Run and
 * reloads state afterwards. The wizard save sets its own error and busy state and rebuilds the
 * preview whether or not it succeeds.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.MenuBoard;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.ViewModels;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>
/// Dijital pano admin sekmesi: ekran/grup/oynatma listesi/takvim CRUD + sihirbaz durum
/// + canlı önizleme.
/// </summary>
public sealed partial class MenuBoardAdminSection : AdminSection
{
    // ============================================================
    // Grup kaydı
    // ============================================================

    [RelayCommand]
    private async Task SaveMenuBoardGroupAsync()
    {
        if (!CanEdit) return;
        // A blank name falls back to a numbered one; with three rows this gives "Ekran grubu 4".
        var name = string.IsNullOrWhiteSpace(NewGroupName)
            ? $"Ekran grubu {GroupRows.Count + 1}"
            : NewGroupName.Trim();
        var dto = new MenuBoardGroupDto
        {
            Id = Guid.NewGuid(),
            Name = name,
            ScheduleId = EditSchedule?.Id,
            PlaylistId = EditSchedule?.Id is not null ? null : EditPlaylist?.Id,
            Stagger = true
        };
        // With no schedule or playlist chosen, the first playlist is used; the id can still be
        // null if there are no playlists.
        if (dto.ScheduleId is null && dto.PlaylistId is null)
            dto = dto with { PlaylistId = PlaylistItems.FirstOrDefault()?.Id };

        // The reload runs only after the save succeeds, and the form is reset only when Run
        // returns true.
        var ok = await Run(async ct =>
        {
            await _api.SaveMenuBoardGroupAsync(dto, ct);
            await ReloadStateAsync(ct);
        });
        if (ok)
        {
            NewGroupName = "";
            Message = $"{name} oluşturuldu. Ekran ayarından ekranları bu gruba alın.";
        }
    }

    /// <summary>
    /// Sihirbaz tamamlandığında bekleyen ekran ayarlarını sunucuya aktar.
    /// Geri dönüş: başarı durumu.
    /// </summary>
    private async Task<bool> SaveWizardAsync(BoardWizard w)
    {
        w.Error = null;
        w.IsBusy = true;
        try
        {
            // Landscape always sends rotation 0. Outside the content step, the screen's current
            // schedule and playlist are sent again so they are not cleared.
            var updated = await _api.UpdateMenuBoardScreenAsync(w.Screen.Id, new MenuBoardScreenRequest
            {
                Name = w.Screen.Name,
                Orientation = w.IsPortrait ? ScreenOrientation.Portrait : ScreenOrientation.Landscape,
                Rotation = w.IsPortrait ? w.Rotation : 0,
                SoldOut = w.Screen.SoldOut,
                Theme = w.Screen.Theme,
                ScheduleId = w.Step == BoardWizardStep.Content ? w.Schedule?.Id : w.Screen.ScheduleId,
                PlaylistId = w.Step == BoardWizardStep.Content
                    ? (w.Schedule?.Id is null ? w.Playlist?.Id : null)
                    : w.Screen.PlaylistId,
                GroupId = w.Screen.GroupId
            });
            // The screen returned by the server replaces the local copy, so later wizard saves
            // start from it.
            w.Screen = updated;
            return true;
        }
        catch (ApiException ex) { w.Error = ex.Detail ?? "Kaydedilemedi."; return false; }
        catch (Exception ex) when (IsOfflineError(ex))
        { w.Error = "İnternet yok: ayar ekrana gönderilemedi."; return false; }
        finally { w.IsBusy = false; RebuildPreview(); }
    }

    /// <summary>Varsayılan oynatma listesi id'si; yoksa oluşturur.</summary>
    internal async Task<Guid?> EnsureDefaultPlaylistAsync(CancellationToken ct)
    {
        // Local playlist items are checked first, then the loaded state, so an existing default is
        // reused.
        var existing = PlaylistItems.FirstOrDefault(p => p.Name == DefaultPlaylistName)
                       ?? State?.Playlists.FirstOrDefault(p => p.Name == DefaultPlaylistName);
        if (existing is not null) return existing.Id;
        // At 50 playlists nothing is created and null is returned.
        if (PlaylistItems.Count >= 50) return null;
        var created = await _api.SaveMenuBoardPlaylistAsync(new MenuBoardPlaylistDto
        {
            Id = Guid.NewGuid(),
            Name = DefaultPlaylistName,
            Scenes =
            [
                new MenuBoardScene { Id = Guid.NewGuid(), Kind = SceneKind.Menu,
                    Template = BoardTemplate.Classic, DurationSeconds = 30, ShowImages = true }
            ]
        }, ct);
        // The new playlist is added locally so the next call finds it instead of creating another.
        PlaylistItems.Add(created);
        return created.Id;
    }
}
