/*
 * Rebuilds the menu board admin view from a server state snapshot and turns screen and group edits
 * into save requests. Apply replaces every option list and row collection from the state. It wires
 * each group row so its preview rebuilds on edits, then restores the earlier selections by id. The
 * Set commands fill the Edit fields, which EditRequest folds into the update that SaveScreenAsync
 * sends. SaveGroupAsync checks a group row, saves it and reloads the state.
 */
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.MenuBoard;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Menü panosu ekranı: ekran kartı, plan listeleri, medya ve gruplar.</summary>
public sealed partial class MenuBoardAdminSection : AdminSection
{
    /// <summary>
    /// Own plan fields apply only when no real group is chosen, so this flag is always the opposite
    /// of EditInGroup.
    /// </summary>
    public bool EditOwnPlan => !EditInGroup;

    /// <summary>
    /// The group option with a null Id is the "no group" entry, so choosing it counts as not being
    /// in a group.
    /// </summary>
    public bool EditInGroup => EditGroup?.Id is not null;

    /// <summary>
    /// Rotation is offered only in portrait, which matches EditRequest sending 0 for landscape.
    /// </summary>
    public bool EditRotationVisible => EditPortrait;

    private void Apply(MenuBoardStateDto state)
    {
        // The selected ids are read before the collections below are cleared, because clearing
        // drops the selected objects; they are matched again at the end of Apply.
        var selectedScreen = SelectedScreen?.Id;
        var selectedPlaylist = SelectedPlaylistItem?.Id;
        var selectedSchedule = SelectedScheduleItem?.Id;
        // Offset of the server clock from the local clock; a default ServerTime gives a zero
        // offset, so local time is used unchanged.
        _serverOffset = state.ServerTime == default ? TimeSpan.Zero : state.ServerTime - _now();
        State = state;
        LastSyncText = $"Son eşitleme {Now():HH:mm:ss}";

        // Each option list starts with a null-id entry, so the UI can express "none" as a choice.
        ScheduleOptions =
        [
            new BoardOption(null, "Plan yok (tek liste oynar)"),
            .. state.Schedules.Select(s => new BoardOption(s.Id, s.Name)),
        ];
        PlaylistOptions =
        [
            new BoardOption(null, "Seçilmedi (Tüm menü oynar)"),
            .. state.Playlists.Select(p => new BoardOption(p.Id, p.Name)),
        ];
        CategoryOptions = _menu?.Categories.Select(c => new BoardOption(c.Id, c.Name)).ToList() ?? [];
        ProductOptions = _menu is null
            ? []
            : _menu.Categories.SelectMany(c => _menu.ProductsOf(c.Id))
                .Select(p => new BoardOption(p.Id, p.Name)).ToList();
        // Kapak görseli olan medya, bir listede kullanılmıyorsa ayrıca gösterilmez.
        var posters = state.Media.Select(m => m.PosterId).OfType<string>().ToHashSet(StringComparer.Ordinal);
        // Media used as another item's poster is dropped unless a playlist scene uses it directly;
        // for example, a video with poster P hides P until P is placed in a scene.
        var mediaRows = state.Media
            .Where(m => !posters.Contains(m.Id)
                        || state.Playlists.Any(p => p.Scenes.Any(s => s.MediaId == m.Id)))
            .ToList();
        MediaOptions = mediaRows.Select(m => new BoardMediaOption(m)).ToList();
        GroupOptions =
        [
            new BoardOption(null, "Grup yok (kendi planı)"),
            .. state.Groups.Select(g => new BoardOption(g.Id, g.Name)),
        ];
        OnPropertyChanged(nameof(ScheduleOptions));
        OnPropertyChanged(nameof(PlaylistOptions));
        OnPropertyChanged(nameof(GroupOptions));
        OnPropertyChanged(nameof(QuotaText));
        OnPropertyChanged(nameof(MenuWarning));
        OnPropertyChanged(nameof(ScreenQuotaText));
        OnPropertyChanged(nameof(LongOfflineText));

        Screens.Clear();
        foreach (var s in state.Screens)
        {
            // Status text is computed against the server's time, not the local clock.
            Screens.Add(new MenuBoardScreenRow(s, MenuBoardRules.StatusText(s, state.ServerTime),
                MenuBoardRules.StatusTone(s)));
        }
        OnPropertyChanged(nameof(ScreenCount));
        OnPropertyChanged(nameof(HasScreens));

        PlaylistItems.Clear();
        foreach (var p in state.Playlists) PlaylistItems.Add(p);
        ScheduleItems.Clear();
        foreach (var s in state.Schedules) ScheduleItems.Add(s);
        MediaRows.Clear();
        foreach (var m in mediaRows)
        {
            // The usage count is the number of playlists with at least one scene using this media,
            // not the number of scenes.
            MediaRows.Add(new BoardMediaRow(m,
                state.Playlists.Count(p => p.Scenes.Any(s => s.MediaId == m.Id))));
        }
        GroupRows.Clear();
        foreach (var g in state.Groups)
        {
            var members = g.Order ?? [];
            // Members follow the group's saved Order; screens missing from it get int.MaxValue and
            // come last, sorted by pairing time, then Id. With Order [B, A] and screens A, B, C
            // the result is B, A, C.
            var screens = state.Screens
                .Where(x => x.GroupId == g.Id)
                .OrderBy(x => { var i = members.IndexOf(x.Id); return i < 0 ? int.MaxValue : i; })
                .ThenBy(x => x.PairedAt).ThenBy(x => x.Id).ToList();
            var row = new BoardGroupRow(g, ScheduleOptions, PlaylistOptions, screens, CategoryOptions);
            // Yayın türü / plan / liste / üye listesi değişince grup önizlemesi güncellenir.
            row.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(BoardGroupRow.Mode) or nameof(BoardGroupRow.Schedule)
                    or nameof(BoardGroupRow.Playlist) or nameof(BoardGroupRow.Members)) RebuildGroupPreview(row);
            };
            // Any property change on an assignment row also rebuilds the preview; rows are created
            // anew on each Apply, so the handlers attach to fresh objects.
            foreach (var a in row.Assignments) a.PropertyChanged += (_, _) => RebuildGroupPreview(row);
            GroupRows.Add(row);
            // The preview is built right away, so it is shown before any edit.
            RebuildGroupPreview(row);
        }
        OnPropertyChanged(nameof(HasGroups));
        // Thumbnails load without being awaited; the task is kept so it can be observed elsewhere.
        ThumbnailsTask = LoadThumbnailsAsync();

        // Bekleyen ekran listede varsa seçim ona geçer.
        if (_pendingScreen is { } pending && Screens.Any(s => s.Id == pending))
        {
            // A pending screen is consumed only once it appears in the list; until then it stays
            // pending for a later Apply.
            selectedScreen = pending;
            _pendingScreen = null;
        }
        // Falls back to the first screen when the earlier selection is gone, and to null when
        // there are no screens.
        SelectedScreen = Screens.FirstOrDefault(s => s.Id == selectedScreen) ?? Screens.FirstOrDefault();
        // While a new playlist is being edited, no fallback is picked, so the unsaved editor is
        // not replaced by an existing item.
        SelectedPlaylistItem = PlaylistItems.FirstOrDefault(p => p.Id == selectedPlaylist)
            ?? (Editor is null || !Editor.IsNew ? PlaylistItems.FirstOrDefault() : null);
        SelectedScheduleItem = ScheduleItems.FirstOrDefault(s => s.Id == selectedSchedule)
            ?? (ScheduleEditor is null || !ScheduleEditor.IsNew ? ScheduleItems.FirstOrDefault() : null);
        RebuildPreview();
    }

    [RelayCommand]
    private void SetTheme(string? key)
    {
        // Enum.TryParse also accepts numeric strings, so IsDefined rejects values such as "99";
        // every rejected key falls back to Terakota.
        EditTheme = Enum.TryParse<BoardTheme>(key, out var theme) && Enum.IsDefined(theme)
            ? theme
            : BoardTheme.Terakota;
    }

    private void RebuildScreenWeek()
    {
        ScreenWeekRows.Clear();
        // The week grid is filled only for a schedule that still exists in the current state;
        // otherwise it stays empty.
        if (EditSchedule?.Id is { } sid && State?.Schedules
                .FirstOrDefault(s => s.Id == sid) is { } schedule)
        {
            foreach (var row in Week(schedule)) ScreenWeekRows.Add(row);
        }
        OnPropertyChanged(nameof(HasScreenWeek));
    }

    /// <summary>Liste adlarıyla zenginleştirilmiş hafta ızgarası satırları.</summary>
    private IEnumerable<BoardWeekRowView> Week(MenuBoardScheduleDto schedule)
    {
        // The null placeholder is skipped, and the names are keyed by playlist id for the grid
        // lookup.
        var listNames = PlaylistOptions.Where(o => o.Id is not null)
            .ToDictionary(o => o.Id!.Value, o => o.Name);
        return MenuBoardRules.WeekGrid(schedule, listNames, Now(), 180).Select(r => new BoardWeekRowView(r));
    }

    [RelayCommand]
    private void SelectScreen(MenuBoardScreenRow? row)
    {
        if (row is not null) SelectedScreen = row;
    }

    [RelayCommand]
    private void SetLandscape() => EditPortrait = false;

    [RelayCommand]
    private void SetPortrait() => EditPortrait = true;

    [RelayCommand]
    private void SetRotation(string? degrees)
    {
        // Non-numeric degrees or values not in MenuBoardLimits.Rotations reset to 0.
        EditRotation = int.TryParse(degrees, out var d) && MenuBoardLimits.Rotations.Contains(d)
            ? d
            : 0;
    }

    [RelayCommand]
    private void SetHide() => EditStrike = false;

    [RelayCommand]
    private void SetStrike() => EditStrike = true;

    /// <summary>
    /// A schedule takes priority over a playlist: when a schedule is set, PlaylistId is sent as
    /// null.
    /// </summary>
    private MenuBoardScreenRequest EditRequest() => new()
    {
        Name = EditName,
        Orientation = EditPortrait ? ScreenOrientation.Portrait : ScreenOrientation.Landscape,
        Rotation = EditPortrait ? EditRotation : 0,
        SoldOut = EditStrike ? SoldOutDisplay.Strike : SoldOutDisplay.Hide,
        Theme = EditTheme,
        ScheduleId = EditSchedule?.Id,
        PlaylistId = EditSchedule?.Id is not null ? null : EditPlaylist?.Id,
        GroupId = EditGroup?.Id,
    };

    [RelayCommand]
    private async Task SaveScreenAsync()
    {
        // Seçili ekran baştan sabitlenir; kayıt sürerken seçim değişse de aynı ekrana yazılır.
        if (SelectedScreen is not { } row || !CanEdit) return;
        if (string.IsNullOrWhiteSpace(EditName))
        {
            Message = "Ekranın adı boş olamaz.";
            return;
        }
        var req = EditRequest();
        // The request goes to the id captured at the start, even if SelectedScreen changes during
        // the await.
        if (await Run(ct => _api.UpdateMenuBoardScreenAsync(row.Id, req, ct)))
        {
            Message = $"{req.Name} kaydedildi. Ekran en geç 15 saniye içinde güncellenir.";
        }
    }

    [RelayCommand]
    private async Task SaveGroupAsync(BoardGroupRow? row)
    {
        if (row is null || !CanEdit) return;
        var dto = row.ToDto();
        if (string.IsNullOrWhiteSpace(dto.Name))
        {
            Message = "Grup adı boş olamaz.";
            return;
        }
        // A group must drive its screens with either a schedule or a playlist.
        if (dto.ScheduleId is null && dto.PlaylistId is null)
        {
            Message = "Gruba bir yayın planı ya da liste seçin.";
            return;
        }
        // The state is reloaded inside the same Run, so the message appears only when Run returns
        // true after both steps.
        if (await Run(async ct =>
            {
                await _api.SaveMenuBoardGroupAsync(dto, ct);
                await ReloadStateAsync(ct);
            }))
        {
            Message = $"{dto.Name} kaydedildi ({MenuBoardSplit.ModeText(dto.EffectiveMode)}). Gruptaki ekranlar en geç 15 saniye içinde güncellenir.";
        }
    }
}
