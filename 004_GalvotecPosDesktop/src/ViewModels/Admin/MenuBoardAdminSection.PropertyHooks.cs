/*
 * Reacts to property changes in the menu board admin panel. Selecting a screen copies its stored
 * settings into the draft edit fields, and nearly every tab, draft or editor change ends by
 * rebuilding the preview. Selecting a playlist or schedule item builds a new editor for it;
 * clearing the selection keeps an editor only while it is still marked new. These hooks run from
 * the generated property setters, so a hook that assigns another property also runs that
 * property's hook.
 */
namespace Galvotec.Pos.Desktop.ViewModels.Admin;

using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Galvotec.Pos.Contracts.MenuBoard;

/// <summary>Menü Panosu yönetim paneli.</summary>
public sealed partial class MenuBoardAdminSection : AdminSection
{
    // ── Tab/ekran değişiminde önizleme + taslak formu güncelle ──────────

    partial void OnTabChanged(MenuBoardTab value) => RebuildPreview();

    partial void OnSelectedScreenChanged(MenuBoardScreenRow? value)
    {
        // Only the row equal to the new selection is marked selected; a null selection unmarks
        // every row.
        foreach (var s in Screens) s.IsSelected = s == value;
        PreviewScene = 0;
        if (value is not null)
        {
            var d = value.Dto;
            EditName = d.Name;
            EditPortrait = d.Orientation == ScreenOrientation.Portrait;
            EditRotation = d.Rotation;
            EditStrike = d.SoldOut == SoldOutDisplay.Strike;
            EditTheme = d.Theme;
            // If no option matches the stored id, the first option in the list is used.
            EditSchedule = ScheduleOptions.FirstOrDefault(o => o.Id == d.ScheduleId) ?? ScheduleOptions.FirstOrDefault()!;
            EditPlaylist = PlaylistOptions.FirstOrDefault(o => o.Id == d.PlaylistId) ?? PlaylistOptions.FirstOrDefault()!;
            EditGroup = GroupOptions.FirstOrDefault(o => o.Id == d.GroupId) ?? GroupOptions.FirstOrDefault()!;
        }
        RebuildPreview();
    }

    partial void OnEditPortraitChanged(bool value)
    {
        // Leaving portrait resets rotation to 0. That assignment runs the rotation hook, which
        // triggers one more preview rebuild.
        if (!value) EditRotation = 0;
        RebuildPreview();
    }

    partial void OnEditRotationChanged(int value) => RebuildPreview();

    partial void OnEditStrikeChanged(bool value) => RebuildPreview();

    partial void OnEditThemeChanged(BoardTheme value)
    {
        foreach (var t in ThemeOptions) t.IsSelected = t.Theme == value;
        RebuildPreview();
    }

    partial void OnEditScheduleChanged(BoardOption value)
    {
        RebuildScreenWeek();
        RebuildPreview();
    }

    partial void OnEditPlaylistChanged(BoardOption value) => RebuildPreview();

    partial void OnEditGroupChanged(BoardOption value) => RebuildPreview();

    partial void OnSelectedPlaylistItemChanged(MenuBoardPlaylistDto? value)
    {
        // Clearing the selection keeps an editor whose IsNew is true, so an unsaved new playlist
        // stays open; any other editor is dropped.
        Editor = value is not null ? new BoardPlaylistEditor(value, false, Row) : (Editor?.IsNew == true ? Editor : null);
        PlaylistMessage = null;
    }

    partial void OnEditorChanged(BoardPlaylistEditor? value)
    {
        // Changing the selected scene inside the editor also refreshes the preview.
        if (value is not null) value.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(BoardPlaylistEditor.SelectedScene)) RebuildPreview(); };
        RebuildPreview();
    }

    partial void OnPlaylistPreviewPortraitChanged(bool value) => RebuildPreview();

    partial void OnSelectedScheduleItemChanged(MenuBoardScheduleDto? value)
    {
        // The editor receives every playlist option except the first.
        ScheduleEditor = value is not null
            ? new BoardScheduleEditor(value, false, PlaylistOptions.Skip(1).ToList())
            : (ScheduleEditor?.IsNew == true ? ScheduleEditor : null);
        ScheduleMessage = null;
        RebuildWeek();
    }
}
