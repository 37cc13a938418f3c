namespace Galvotec.Pos.Desktop.ViewModels.Admin;

using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Galvotec.Pos.Contracts.MenuBoard;

/// <summary>Menü Panosu yönetim paneli.</summary>
public sealed partial class MenuBoardAdminSection : AdminSection
{
    [ObservableProperty] public partial MenuBoardTab Tab { get; set; } = MenuBoardTab.Screens;

    // ── Ekranlar ─────────────────────────────────────────
    [ObservableProperty] public partial MenuBoardScreenRow? SelectedScreen { get; set; }

    [ObservableProperty] public partial string EditName { get; set; } = "";
    [ObservableProperty] public partial bool EditPortrait { get; set; }
    [ObservableProperty] public partial int EditRotation { get; set; }
    [ObservableProperty] public partial bool EditStrike { get; set; } = true;
    [ObservableProperty] public partial BoardTheme EditTheme { get; set; } = BoardTheme.Orbit;
    [ObservableProperty] public partial BoardOption EditSchedule { get; set; } = BoardOption.None;
    [ObservableProperty] public partial BoardOption EditPlaylist { get; set; } = BoardOption.None;
    [ObservableProperty] public partial BoardOption EditGroup { get; set; } = BoardOption.None;
    [ObservableProperty] public partial string NewGroupName { get; set; } = "";
    [ObservableProperty] public partial BoardWizard Wizard { get; set; } = BoardWizard.Idle;

    // ── Listeler ─────────────────────────────────────────
    [ObservableProperty] public partial MenuBoardPlaylistDto? SelectedPlaylistItem { get; set; }
    [ObservableProperty] public partial BoardPlaylistEditor? Editor { get; set; }
    [ObservableProperty] public partial string? PlaylistMessage { get; set; }
    [ObservableProperty] public partial bool PlaylistPreviewPortrait { get; set; }
    [ObservableProperty] public partial MenuBoardScheduleDto? SelectedScheduleItem { get; set; }
    [ObservableProperty] public partial BoardScheduleEditor? ScheduleEditor { get; set; }
    [ObservableProperty] public partial string? ScheduleMessage { get; set; }
    [ObservableProperty] public partial string? MediaMessage { get; set; }
    [ObservableProperty] public partial bool IsUploading { get; set; }

    // ── Önizleme ─────────────────────────────────────────
    [ObservableProperty] public partial BoardPreviewModel? Preview { get; set; }
    [ObservableProperty] public partial string PreviewTitle { get; set; } = "";
    [ObservableProperty] public partial string PreviewSceneText { get; set; } = "";
    [ObservableProperty] public partial string PreviewPlaylistName { get; set; } = "Öğle Akışı";
    [ObservableProperty] public partial string PreviewPlaylistSummary { get; set; } = "";
    [ObservableProperty] public partial int PreviewScene { get; set; }

    // ── Tab/ekran değişiminde önizleme + taslak formu güncelle ──────────

    partial void OnTabChanged(MenuBoardTab value) => RebuildPreview();

    partial void OnSelectedScreenChanged(MenuBoardScreenRow? value)
    {
        // Exactly one row is marked selected; passing null clears the mark on every row.
        foreach (var s in Screens) s.IsSelected = s == value;
        // The preview restarts at the first scene for every newly selected screen.
        PreviewScene = 0;
        if (value is not null)
        {
            var d = value.Dto;
            EditName = d.Name;
            EditPortrait = d.Orientation == ScreenOrientation.Portrait;
            EditRotation = d.Rotation;
            EditStrike = d.SoldOut == SoldOutDisplay.Strike;
            EditTheme = d.Theme;
            // When the screen's schedule id matches no option (e.g. the schedule was deleted),
            // fall back to the first option, which is BoardOption.None after a refresh; this
            // throws only if the option list is empty.
            EditSchedule = ScheduleOptions.FirstOrDefault(o => o.Id == d.ScheduleId) ?? ScheduleOptions.FirstOrDefault()!;
            EditPlaylist = PlaylistOptions.FirstOrDefault(o => o.Id == d.PlaylistId) ?? PlaylistOptions.FirstOrDefault()!;
            EditGroup = GroupOptions.FirstOrDefault(o => o.Id == d.GroupId) ?? GroupOptions.FirstOrDefault()!;
        }
        RebuildPreview();
    }

    partial void OnEditPortraitChanged(bool value)
    {
        // Landscape screens never keep a rotation, so switching back to landscape resets it to 0
        // before the preview is rebuilt.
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
        // A new, unsaved playlist draft survives the selection being cleared, so deselecting the
        // list does not discard what the user is typing.
        Editor = value is not null ? new BoardPlaylistEditor(value, false, Row) : (Editor?.IsNew == true ? Editor : null);
        PlaylistMessage = null;
    }

    partial void OnEditorChanged(BoardPlaylistEditor? value)
    {
        // The handler is attached to each new editor and never removed; replaced editors keep
        // firing only if something else still holds them.
        if (value is not null) value.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(BoardPlaylistEditor.SelectedScene)) RebuildPreview(); };
        RebuildPreview();
    }

    partial void OnPlaylistPreviewPortraitChanged(bool value) => RebuildPreview();

    partial void OnSelectedScheduleItemChanged(MenuBoardScheduleDto? value)
    {
        // Skip(1) drops the leading None option, since a schedule entry must point at a real
        // playlist.
        ScheduleEditor = value is not null
            ? new BoardScheduleEditor(value, false, PlaylistOptions.Skip(1).ToList())
            : (ScheduleEditor?.IsNew == true ? ScheduleEditor : null);
        ScheduleMessage = null;
        RebuildWeek();
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Any half-finished wizard is closed before lists are reloaded, so it cannot act on rows
        // that are about to be replaced.
        Wizard = BoardWizard.Idle;
        // Without a session every list is emptied, and each option list keeps only None so the
        // Edit pickers always have an entry to fall back to.
        if (Admin.Session is null)
        {
            Screens.Clear();
            GroupRows.Clear();
            PlaylistRows.Clear();
            ScheduleRows.Clear();
            ReplaceOptions(PlaylistOptions, new[] { BoardOption.None });
            ReplaceOptions(ScheduleOptions, new[] { BoardOption.None });
            ReplaceOptions(GroupOptions, new[] { BoardOption.None });
            ReplaceDays();
            ReplaceWeek();
            RebuildPreview();
            return;
        }

        try
        {
            // The calls run one after another, and a null body is read as an empty list rather
            // than a failure.
            var screens = await Admin.Session.Api.GetAsync<List<ScreenDto>>(ApiRoutes.MenuBoardScreens) ?? new();
            var media = await Admin.Session.Api.GetAsync<List<ScreenMediaDto>>(ApiRoutes.MenuBoardMedia) ?? new();
            var playlists = await Admin.Session.Api.GetAsync<List<MenuBoardPlaylistDto>>(ApiRoutes.MenuBoardPlaylists) ?? new();
            var schedules = await Admin.Session.Api.GetAsync<List<MenuBoardScheduleDto>>(ApiRoutes.MenuBoardSchedules) ?? new();
            var groups = await Admin.Session.Api.GetAsync<List<BoardGroup>>(ApiRoutes.MenuBoardGroups) ?? new();
            var products = await Admin.Session.Api.GetAsync<List<ProductResponseDto>>(ApiRoutes.Products) ?? new();

            // The raw DTO list is kept alongside the rows so saves can replace the stored copy by
            // id.
            _screenDtos = screens;
            Screens.Clear();
            foreach (var s in screens) Screens.Add(new MenuBoardScreenRow(s));

            GroupRows.Clear();
            // An empty draft row comes first so a new group can be typed in place above the
            // existing ones.
            GroupRows.Add(new BoardGroupRow(BoardGroup.EmptyDraft()));
            foreach (var g in groups) GroupRows.Add(new BoardGroupRow(g));
            ReplaceOptions(GroupOptions, new[] { BoardOption.None }.Concat(groups.Select(g => new BoardOption(g.Id, g.Name))));

            PlaylistRows.Clear();
            foreach (var p in playlists) PlaylistRows.Add(p);
            ReplaceOptions(PlaylistOptions, new[] { BoardOption.None }.Concat(playlists.Select(p => new BoardOption(p.Id, p.Name))));

            ScheduleRows.Clear();
            foreach (var s in schedules) ScheduleRows.Add(s);
            ReplaceOptions(ScheduleOptions, new[] { BoardOption.None }.Concat(schedules.Select(s => new BoardOption(s.Id, s.Name))));

            Products.Clear();
            var access = MenuBoardAccess.None;
            // Only active products are offered on the boards, but the access check below is given
            // the count of all products, inactive ones included.
            foreach (var p in products.Where(p => p.IsActive))
                Products.Add(new BoardProduct { Id = p.Id, Name = p.Name, CategoryId = p.CategoryId, Price = p.Price });
            access = await Admin.Session.Api.GetMenuBoardAccessAsync(products.Count);
            MenuBoardPlanLocked = access == MenuBoardAccess.PlanLimit;

            _media = media.Select(m => new BoardMedia { Id = m.Id, FileName = m.FileName, Url = m.Url, Bytes = m.SizeBytes }).ToList();
            var ok = await Admin.Session.Api.GetAsync<MenuBoardMediaLoad>(ApiRoutes.MenuBoardMedia);
            MediaRows.Clear();
            foreach (var m in _media) MediaRows.Add(new BoardMediaRow(m));
            // Media is shown as locked only when the server refused it with 402 or 403; other
            // refusals leave it unlocked.
            MenuBoardMediaLocked = !ok.Allowed && ok.Status is 402 or 403;

            RefreshBoards();
            ReplaceDays();
            ReplaceWeek();
            RebuildPreview();
        }
        catch (Exception ex)
        {
            MediaMessage = ex.Message;
        }
    }

    [RelayCommand]
    private void SetTheme(string? theme) => ApplyTheme(theme);

    [RelayCommand]
    private void SelectScreen(MenuBoardScreenRow? row) => SelectedScreen = row;

    [RelayCommand]
    private void SetLandscape() => SetOrientation(BoardOrientation.Landscape);

    [RelayCommand]
    private void SetPortrait() => SetOrientation(BoardOrientation.Portrait);

    [RelayCommand]
    private void SetRotation(string? rotationText)
    {
        // Text that is not a number, or a rotation outside PortraitContract.Rotations, is ignored
        // and the current rotation stays.
        if (!int.TryParse(rotationText, out var rotation)) return;
        if (!PortraitContract.Rotations.Contains(rotation)) return;
        EditRotation = rotation;
    }

    [RelayCommand]
    private void SetHide() => EditStrike = false;

    [RelayCommand]
    private void SetStrike() => EditStrike = true;

    [RelayCommand]
    private async Task SaveScreenAsync()
    {
        // Validation runs before any request is built, so an invalid form never reaches the
        // server.
        if (SelectedScreen is null || Admin.Session is null) return;
        var err = Validate();
        if (err is not null)
        {
            MessageBox.Show(err, "Menü Panosu", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The name is trimmed before sending; a None option sends its own id for schedule,
        // playlist or group.
        var request = new ScreenUpsertRequest(EditName.Trim(),
            EditPortrait ? ScreenOrientation.Portrait : ScreenOrientation.Landscape, EditRotation,
            EditStrike ? SoldOutDisplay.Strike : SoldOutDisplay.Hide, EditTheme,
            EditSchedule.Id, EditPlaylist.Id, EditGroup.Id);
        try
        {
            var saved = await Admin.Session.Api.PutAsync<ScreenDto>($"{ApiRoutes.MenuBoardScreens}/{SelectedScreen.ScreenId}", request);
            // A null reply leaves the form and lists unchanged and shows no status.
            if (saved is null) return;
            // The cached DTO is replaced only if a screen with the saved id is already in the
            // list.
            var i = _screenDtos.FindIndex(s => s.Id == saved.Id);
            if (i >= 0) _screenDtos[i] = saved;
            SelectedScreen.Replace(saved);
            RebuildPreview();
            Admin.SetStatus($"\"{saved.Name}\" ekranı güncellendi ve Örnek Mekân'a gönderildi.");
        }
        catch (HttpRequestException ex)
        {
            // Only HTTP errors are caught here; the status code is cast to int and shows 0 when
            // the exception carries none.
            MessageBox.Show($"Ekran kaydedilemedi (HTTP {(int)ex.StatusCode}).", "Menü Panosu",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ── Gruplar ──────────────────────────────────────────

    [RelayCommand]
    private async Task AddGroupAsync()
    {
        // A blank or whitespace-only name does nothing and sends no request.
        if (Admin.Session is null || string.IsNullOrWhiteSpace(NewGroupName)) return;
        try
        {
            var saved = await Admin.Session.Api.PostAsync<BoardGroup>(ApiRoutes.MenuBoardGroups, new GroupUpsert(NewGroupName.Trim()));
            if (saved is null) return;
            GroupRows.Add(new BoardGroupRow(saved));
            // The new group is appended to the options so screen pickers can choose it without a
            // refresh.
            GroupOptions.Add(new BoardOption(saved.Id, saved.Name));
            NewGroupName = "";
            SyncAssignments();
            Admin.SetStatus($"\"{saved.Name}\" grubu eklendi ve Örnek Mekân'a gönderildi.");
        }
        catch (HttpRequestException ex)
        {
            MessageBox.Show($"Grup eklenemedi (HTTP {(int)ex.StatusCode}).", "Menü Panosu",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task SaveGroupAsync(BoardGroupRow? row)
    {
        if (row is null || Admin.Session is null || string.IsNullOrWhiteSpace(row.Name)) return;
        try
        {
            var saved = await Admin.Session.Api.PutAsync<BoardGroup>($"{ApiRoutes.MenuBoardGroups}/{row.Id}", new GroupUpsert(row.Name.Trim()));
            if (saved is null) return;
            row.Replace(saved);
            // The option is renamed in place so screens already using this group keep their
            // selection.
            var option = GroupOptions.FirstOrDefault(o => o.Id == saved.Id);
            if (option is not null) option.Name = saved.Name;
            RebuildScreenWeek();
            RebuildPreview();
            Admin.SetStatus($"\"{saved.Name}\" grubu güncellendi.");
        }
        catch (HttpRequestException ex)
        {
            MessageBox.Show($"Grup kaydedilemedi (HTTP {(int)ex.StatusCode}).", "Menü Panosu",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task DeleteGroupAsync(BoardGroupRow? row)
    {
        if (row is null || Admin.Session is null) return;
        try
        {
            await Admin.Session.Api.DeleteAsync($"{ApiRoutes.MenuBoardGroups}/{row.Id}");
            GroupRows.Remove(row);
            var option = GroupOptions.FirstOrDefault(o => o.Id == row.Id);
            if (option is not null) GroupOptions.Remove(option);
            SyncAssignments();
            RebuildPreview();
        }
        catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            MessageBox.Show("Bu grup bir ekrana atanmış. Önce ekranın grubunu değiştirin.", "Menü Panosu",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    private async Task RemoveScreenAsync()
    {
        if (SelectedScreen is null || Admin.Session is null) return;
        if (MessageBox.Show("Bu ekran silinsin mi?", "Menü Panosu", MessageBoxButton.OKCancel, MessageBoxImage.Question)
            != MessageBoxResult.OK) return;
        try
        {
            await Admin.Session.Api.DeleteAsync($"{ApiRoutes.MenuBoardScreens}/{SelectedScreen.ScreenId}");
            // The full reload runs before reselecting, so the first remaining screen comes from
            // fresh server data.
            await RefreshAsync();
            SelectedScreen = Screens.FirstOrDefault();
        }
        catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            MessageBox.Show("Son ekran silinemez; en az bir ekran kalmalı.", "Menü Panosu",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
