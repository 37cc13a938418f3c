/*
 * Handles the admin side of a menu board: previews for screen groups, deleting groups and screens,
 * media thumbnails, the browser player preview, the add-screen wizard, and new playlists and
 * scenes. For a group preview, a copy of the group's first member is run through the plan rules to
 * pick the active playlist. Each member then gets either a whole scene or a share of the visible
 * menu categories. Thumbnails are fetched and decoded once per file name into _thumbs, which
 * ThumbOf only reads. The wizard moves through the Orientation, Rotation, Group and Content steps
 * and saves orientation changes through SaveWizardAsync. Deletions ask for confirmation, then call
 * the API and reload state inside Run.
 */
namespace Galvotec.Pos.Desktop.ViewModels.Admin;

using System.IO;
using System.Net.Http;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.MenuBoard;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;

public sealed partial class MenuBoardAdminSection : AdminSection
{
    /// <summary>Gruptaki her ekranın önizlemesini grubun planına göre yeniden kurar.</summary>
    internal void RebuildGroupPreview(BoardGroupRow row)
    {
        // Clearing first means an empty group still ends with an empty list and a change notice
        // from RaisePreviews.
        row.Previews.Clear();
        var groupOrder = row.Members.Select(m => m.Id).ToList();
        if (groupOrder.Count == 0)
        {
            row.RaisePreviews();
            return;
        }
        // The whole group is evaluated against one clock value, so every member is planned for the
        // same moment.
        var clock = MenuBoardRules.LocalTime.From(Now(), 180);
        var schedules = State?.Schedules ?? [];
        // İlk üyenin kopyası grup dışı bir ekran gibi plana sokulur; kayıtlı ekran değişmez.
        var forPlan = row.Members[0] with
        {
            GroupId = null,
            ScheduleId = row.Schedule?.Id,
            PlaylistId = row.Schedule?.Id is not null ? null : row.Playlist?.Id,
        };
        // Since forPlan drops its playlist id whenever the group has a schedule, the schedule
        // wins; a null result leaves playlist null and scenes empty.
        var activeId = MenuBoardRules.ActivePlaylistId(forPlan, schedules, clock);
        var playlist = State?.Playlists.FirstOrDefault(p => p.Id == activeId);
        var scenes = playlist?.Scenes ?? [];
        // Sahne listesi boşsa tek bir menü sahnesi varsayılır.
        IReadOnlyList<SceneKind> kinds = scenes.Count > 0 ? scenes.Select(s => s.Kind).ToList() : [SceneKind.Menu];
        // IndexOf gives -1 when no Menu scene exists and Math.Max clamps it, so kinds [Image,
        // Menu, Video] give 1 and [Image, Video] give 0.
        var menuSlot = Math.Max(0, kinds.ToList().IndexOf(SceneKind.Menu));
        // The group's stored assignment is used only when the categories are shared across every
        // member.
        var balance = row.AssignmentList();

        for (var index = 0; index < row.Members.Count; index++)
        {
            var member = row.Members[index];
            // GroupSlot decides from the group mode whether this member shows a fixed scene
            // (Scene) or a share of the menu (MenuScene, Share, Of).
            var target = MenuBoardSplit.GroupSlot(row.Mode, kinds, menuSlot, index, row.Members.Count);

            // A scene index outside the playlist falls through to the menu split, which is what
            // happens with the fallback [Menu] kinds and no real scenes.
            if (target.Scene is { } sceneIndex && scenes.Count > sceneIndex)
            {
                var scene = scenes[sceneIndex];
                // The member's own theme replaces the one built from the scene.
                row.Previews.Add(new BoardMemberPreview(
                    $"{index + 1}. {member.Name}",
                    SceneText(scene),
                    Build(member.Orientation, 0, member.SoldOut, scene, playlist, null) with { Theme = member.Theme },
                    member.Id));
                continue;
            }

            // A valid MenuScene index is used, otherwise the first Menu scene, which may be null
            // and then yields no category ids.
            var menuScene = target.MenuScene is { } menuIndex && scenes.Count > menuIndex
                ? scenes[menuIndex]
                : scenes.FirstOrDefault(s => s.Kind == SceneKind.Menu);
            // Categories are filtered with the member's sold-out setting and a lookup into the
            // _soldOut set.
            var categories = MenuBoardRules.VisibleCategories(
                _menu,
                menuScene?.CategoryIds ?? [],
                member.SoldOut,
                id => _soldOut.Contains(id));
            // When Of equals the member count, Share distributes by group order and balance;
            // otherwise Partition makes max(1, Of) parts and the share index is clamped, so Of 3
            // with Share 5 picks part 2.
            var cats = target.Of == row.Members.Count ? MenuBoardSplit.Share(categories, groupOrder, balance, member.Id)
                : MenuBoardSplit.Partition(categories, Math.Max(1, target.Of))[Math.Min(target.Share, Math.Max(0, target.Of - 1))];
            // Zero items across the chosen categories turns this member into a branding screen.
            var items = cats.Sum(c => c.Items.Count);
            // Distinct keeps a category name from appearing twice in the summary text.
            var text = items > 0 ? $"{string.Join(", ", cats.Select(c => c.Name).Distinct())} · {items} ürün"
                : "Marka ekranı (bu ekrana ürün düşmedi)";
            // The column count comes from ListColumns for the member's orientation, and Balance
            // then lays the categories into those columns.
            row.Previews.Add(new BoardMemberPreview($"{index + 1}. {member.Name}", text, new BoardPreviewModel(
                member.Orientation, 0, member.SoldOut, member.Theme, _businessName, menuScene?.Title ?? playlist?.Name,
                null, playlist?.Ticker, SceneKind.Menu, false, MenuBoardRules.Balance(cats, MenuBoardRules.ListColumns(cats, member.Orientation, false)), [], null, null, false, items == 0 ? "Marka ekranı" : null), member.Id));
        }
        // A single notice is raised after all previews are added, not one per member.
        row.RaisePreviews();
    }

    [RelayCommand]
    private async Task DeleteGroupAsync(BoardGroupRow row)
    {
        // A null row or missing edit rights exits before any dialog is shown.
        if (row is null || !CanEdit) return;
        if (!await Ctx.Dialogs.ConfirmAsync("Grubu sil", $"\"{row.Name}\" silinsin mi? Gruptaki ekranlar kendi plan ayarlarına döner.", "Sil", "Vazgeç", true)) return;
        // State is reloaded inside the same Run, and Message is set only when Run reports success.
        if (await Run(async ct => { await _api.DeleteMenuBoardGroupAsync(row.Id, ct); await ReloadStateAsync(ct); }))
            Message = row.Name + " silindi.";
    }

    internal async Task LoadThumbnailsAsync()
    {
        // The snapshot keeps enumeration valid if MediaRows changes while downloads are awaited.
        foreach (var row in MediaRows.ToList())
        {
            if (row.ThumbnailFile is not { } fileName) continue;
            // Failures are cached as null, so each file name is requested at most once while it
            // stays in _thumbs.
            if (!_thumbs.TryGetValue(fileName, out var image))
            {
                // Only API, HTTP and cancellation errors are absorbed; any other exception
                // propagates out of the loop.
                try { image = Decode(await _api.GetMenuBoardMediaFileAsync(fileName)); }
                catch (Exception exception) when (exception is ApiException or HttpRequestException or TaskCanceledException)
                { image = null; }
                _thumbs[fileName] = image; // hatalı dosya boş olarak saklanır, tekrar denenmez
            }
            row.Thumbnail = image;
        }
        // Görsel/video önizlemesi küçük resimler yüklendikten sonra yeniden çizilir.
        if (Preview?.Kind is SceneKind.Image or SceneKind.Video) RebuildPreview();
    }

    internal static ImageSource? Decode(byte[] bytes)
    {
        // Null or empty input returns null without creating a bitmap.
        if (bytes is not { Length: > 0 }) return null;
        try
        {
            var image = new BitmapImage();
            using var stream = new MemoryStream(bytes, false);
            image.BeginInit();
            // OnLoad reads the whole stream during EndInit, so disposing the stream when the
            // method returns does not affect the image.
            image.CacheOption = BitmapCacheOption.OnLoad;
            // Only the width is set, so WPF scales the height to keep the aspect ratio.
            image.DecodePixelWidth = 960;
            image.StreamSource = stream;
            image.EndInit();
            // Freezing makes the image immutable and usable from threads other than the one that
            // created it.
            image.Freeze();
            return image;
        }
        catch (Exception exception) when (exception is NotSupportedException or FileFormatException or ArgumentException or InvalidOperationException)
        { return null; } // çözülemeyen dosya küçük resimsiz gösterilir
    }

    /// <summary>
    /// Never downloads; it returns null for missing media, media without a thumbnail file, files
    /// not loaded yet and files that failed.
    /// </summary>
    private ImageSource? ThumbOf(MenuBoardMediaDto? media) => media is not null
        && MenuBoardThumbnails.FileOf(media) is { } file
        && _thumbs.TryGetValue(file, out var thumb) ? thumb : null;

    [RelayCommand]
    private async Task RemoveScreenAsync()
    {
        // Needs a selected screen as well as edit rights.
        if (SelectedScreen is not { } row || !CanEdit) return;
        if (!await Ctx.Dialogs.ConfirmAsync("Ekranı kaldır", $"\"{row.Name}\" kaldırılsın mı? TV kod ekranına döner; yeniden eklemek için yeni kod gerekir.", "Kaldır", "Vazgeç", true)) return;
        // The rebalance note is added only when the removed screen belonged to a group.
        if (await Run(async ct => { await _api.DeleteMenuBoardScreenAsync(row.Id, ct); await ReloadStateAsync(ct); }))
            Message = row.Name + " kaldırıldı. TV en geç 30 saniye içinde kod ekranına döner"
                      + (row.Dto.GroupId is null ? "." : "; gruptaki diğer ekranlar yeniden dengelenir.");
    }

    [RelayCommand]
    private async Task OpenPlayerPreviewAsync()
    {
        // No preview token is requested while offline.
        if (IsOffline) return;
        var screen = SelectedScreen?.Dto;
        // Seçili ekran yoksa düzenlenen listenin önizlemesi istenir.
        MenuBoardPreviewDto? token = null;
        // The token is assigned inside the lambda, and either a failed Run or a null token stops
        // here; the playlist id is sent only when no screen is selected.
        if (!await Run(async ct => token = await _api.CreateMenuBoardPreviewAsync(screen?.Id, screen is null ? Editor?.Id : null, ct))
            || token is null) return;
        // Fiziksel TV dikey idiyse önizleme de tarayıcıda yatay açılmaz.
        var orient = EditPortrait ? ScreenOrientation.Portrait : ScreenOrientation.Landscape;
        // Without a shell there is no browser to open, so only a message is shown.
        if (_shell is null) { Message = "Önizleme adresi hazır; tarayıcı açılamadı."; return; }
        // A rotation is passed only for portrait; landscape always sends 0.
        _shell.Open(MenuBoardUrls.Preview(token.Token, orient, EditPortrait ? EditRotation : 0));
    }

    // =====================================================================
    // "Ekran ekle" sihirbazı
    // =====================================================================

    [RelayCommand]
    private void OpenWizard()
    {
        if (!CanEdit) return;
        // The playlist named DefaultPlaylistName is preferred, then the second option, then the
        // first.
        var tumMenu = PlaylistOptions.FirstOrDefault(o => o.Name == DefaultPlaylistName);
        // The default name counts the existing screens, so with 3 screens it is "Menü ekranı 4".
        Wizard = new BoardWizard
        {
            Name = $"Menü ekranı {Screens.Count + 1}",
            Schedule = ScheduleOptions.Skip(1).FirstOrDefault() ?? ScheduleOptions.FirstOrDefault(),
            Playlist = tumMenu ?? PlaylistOptions.Skip(1).FirstOrDefault() ?? PlaylistOptions.FirstOrDefault(),
            DefaultContentText = PlaylistItems.Count == 0
                ? "Henüz yayın listesi yok: bu ekran “Tüm menü” listesini oynar (menünün tamamı). Liste ve planı sonra Yayın listeleri sekmesinden ekleyebilirsiniz."
                : null,
        };
        RebuildPreview();
    }

    [RelayCommand]
    private async Task CloseWizardAsync()
    {
        var w = Wizard;
        // Wizard is cleared before any await, so the dialog closes at once.
        Wizard = null;
        var created = w?.Screen;
        // Reloading and the success message happen only when a screen was created and the wizard
        // did not end on Done.
        if (created is not null && w!.Step != BoardWizardStep.Done)
        {
            await Run(ct => ReloadStateAsync(ct));
            // The new screen is selected by id when the reload contains it; otherwise the previous
            // selection stays.
            SelectedScreen = Screens.FirstOrDefault(s => s.Id == created.Id) ?? SelectedScreen;
            Message = created.Name + " eklendi ve yayında. Ayarlarını aşağıdaki Ekran ayarından değiştirebilirsiniz.";
        }
        RebuildPreview();
    }

    [RelayCommand]
    private async Task WizardOrientationAsync(string which)
    {
        var w = Wizard;
        // Orientation is saved to the created screen, so nothing happens before one exists.
        if (w?.Screen is null) return;
        // Only "dikey" means portrait with a starting rotation of 90; any other value gives
        // landscape at 0.
        w.IsPortrait = which == "dikey";
        w.Rotation = w.IsPortrait ? 90 : 0;
        // The step advances only after a successful save; portrait goes to the Rotation step
        // first.
        if (await SaveWizardAsync(w)) w.Step = w.IsPortrait ? BoardWizardStep.Rotation : AfterOrientation(w);
    }

    [RelayCommand]
    private async Task WizardTryRotationAsync(string degrees)
    {
        var w = Wizard;
        if (w?.Screen is null) return;
        // Text that does not parse, or degrees not in MenuBoardLimits.Rotations, become 0, so "45"
        // or "abc" give 0.
        w.Rotation = int.TryParse(degrees, out var d) && MenuBoardLimits.Rotations.Contains(d) ? d : 0;
        // The step stays on Rotation whatever the save result; only WizardRotationOk moves on.
        await SaveWizardAsync(w);
    }

    [RelayCommand]
    private void WizardRotationOk()
    {
        var w = Wizard;
        if (w is not null) w.Step = AfterOrientation(w);
    }

    /// <summary>Başka ekran varsa komşu seçimi (grup adımı) hazırlanır; yoksa doğrudan içerik adımına geçilir.</summary>
    private BoardWizardStep AfterOrientation(BoardWizard w)
    {
        // With no screens other than the wizard's own, the neighbour question is skipped.
        var others = State?.Screens.Where(s => s.Id != w.Screen?.Id).ToList() ?? [];
        if (others.Count == 0) return BoardWizardStep.Content;
        // The first option has a null id, meaning standalone, and is preselected; groups come
        // next, then ungrouped screens.
        var options = new List<BoardOption> { new(null, "Hayır, ayrı bir yerde (bağımsız ekran)") };
        foreach (var group in State!.Groups)
            options.Add(new BoardOption(group.Id, $"Evet, “{group.Name}” grubundaki ekranların yanında"));
        foreach (var screen in others.Where(s => s.GroupId is null))
            options.Add(new BoardOption(screen.Id, $"Evet, “{screen.Name}” ekranının yanında"));
        w.NeighborOptions = options;
        w.Neighbor = options[0];
        // The wizard's playlist is used, otherwise the playlist of the first other screen, to
        // recommend a group mode.
        var playlist = State.Playlists.FirstOrDefault(p => p.Id == (w.Playlist?.Id ?? others[0].PlaylistId));
        w.GroupMode = MenuBoardSplit.Recommend(playlist);
        w.GroupRecommendation = w.GroupMode == MenuBoardGroupMode.SplitMenu
            ? "Öneri: Menüyü ekranlara böl (yayın çoğunlukla menü panosu)."
            : "Öneri: Sırayla farklı sahne (yayın çoğunlukla görsel/video).";
        return BoardWizardStep.Group;
    }

    [RelayCommand]
    private void WizardSetSplit()
    {
        var w = Wizard;
        if (w is not null) w.GroupMode = MenuBoardGroupMode.SplitMenu;
    }

    [RelayCommand]
    private void WizardSetStagger()
    {
        var w = Wizard;
        if (w is not null) w.GroupMode = MenuBoardGroupMode.Stagger;
    }

    /// <summary>
    /// Copies every editable field of a screen DTO into a save request.
    /// </summary>
    private static MenuBoardScreenRequest Request(MenuBoardScreenDto s) => new()
    {
        Name = s.Name,
        Orientation = s.Orientation,
        Rotation = s.Rotation,
        SoldOut = s.SoldOut,
        Theme = s.Theme,
        ScheduleId = s.ScheduleId,
        PlaylistId = s.PlaylistId,
        GroupId = s.GroupId,
    };

    [RelayCommand]
    private void WizardBack()
    {
        var w = Wizard;
        if (w is null) return;
        // Any error from the current step is cleared when going back.
        w.Error = null;
        // Arm order matters: Content returns to Group only when neighbour options exist; otherwise
        // portrait returns to Rotation and landscape to Orientation.
        w.Step = w.Step switch
        {
            BoardWizardStep.Content when w.NeighborOptions.Count > 0 => BoardWizardStep.Group,
            BoardWizardStep.Content or BoardWizardStep.Group when w.IsPortrait => BoardWizardStep.Rotation,
            BoardWizardStep.Content or BoardWizardStep.Group => BoardWizardStep.Orientation,
            BoardWizardStep.Rotation => BoardWizardStep.Orientation,
            var s => s, // Orientation: ekrana dönüş yok (TV kayıtlı, kod sayfası kapalı)
        };
    }

    /// <summary>
    /// Also passed to the playlist editor so that the scenes it adds get rows built from the same
    /// options.
    /// </summary>
    private BoardSceneRow Row(MenuBoardScene s) => new(s, CategoryOptions, ProductOptions, MediaOptions);

    [RelayCommand]
    private void NewPlaylist()
    {
        if (!CanEdit) return;
        // Clearing the list selection keeps the new editor from being tied to an existing
        // playlist.
        SelectedPlaylistItem = null;
        Editor = new BoardPlaylistEditor(new MenuBoardPlaylistDto { Id = Guid.NewGuid(), Name = "Yeni liste" }, true, Row);
        // A new playlist starts with one 20-second menu scene, which is selected.
        Editor.Add(Row(new MenuBoardScene { Id = Guid.NewGuid(), Kind = SceneKind.Menu, DurationSeconds = 20 }));
        Editor.SelectedScene = Editor.Scenes[0];
    }

    /// <summary>
    /// Menu scenes default to 20 seconds.
    /// </summary>
    [RelayCommand]
    private void AddMenuScene() => AddScene(SceneKind.Menu, 20);

    /// <summary>
    /// Featured scenes default to 10 seconds.
    /// </summary>
    [RelayCommand]
    private void AddFeaturedScene() => AddScene(SceneKind.Featured, 10);

    /// <summary>
    /// Image scenes default to 10 seconds.
    /// </summary>
    [RelayCommand]
    private void AddImageScene() => AddScene(SceneKind.Image, 10);

    /// <summary>
    /// Video scenes default to 15 seconds.
    /// </summary>
    [RelayCommand]
    private void AddVideoScene() => AddScene(SceneKind.Video, 15);
}
