/*
 * Works out what the menu board preview should show and fills the section's preview properties
 * from it. On the Playlists tab, with an editor open and no wizard, it previews the playlist being
 * edited. Otherwise it starts from a screen, either the wizard's or the selected one, and applies
 * any pending schedule or playlist choice or the edited group's settings. It then asks
 * MenuBoardRules which playlist and rule are active now. Build turns the chosen scene into a
 * BoardPreviewModel, using the shared State, _menu and _soldOut.
 */
using Microsoft.Win32;
using Galvotec.Pos.Contracts.MenuBoard;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

public sealed partial class MenuBoardAdminSection : AdminSection
{
    internal void RebuildPreview()
    {
        var s = State;
        ScreenOrientation orientation;
        int rotation;
        SoldOutDisplay soldOut;
        BoardTheme theme = default;
        MenuBoardPlaylistDto? playlist;
        MenuBoardScheduleRule? rule = null;
        MenuBoardScene? scene = null;
        // Read once, so the active playlist and the active rule are both judged at the same
        // instant.
        var now = MenuBoardRules.LocalTime.From(Now(), 180);
        // An open wizard always takes precedence over the playlist editor, even on the Playlists
        // tab.
        if (Tab == MenuBoardTab.Playlists && Wizard is null && Editor is { } te)
        {
            orientation = PlaylistPreviewPortrait ? ScreenOrientation.Portrait : ScreenOrientation.Landscape;
            rotation = 0;
            soldOut = SoldOutDisplay.Strike;
            theme = SelectedScreen?.Dto.Theme ?? BoardTheme.Terakota;
            // If the editor's conversion yields no Dto, a bare playlist with only the id and name
            // is used, so the header still shows a name.
            playlist = te.ToDto().Dto ?? new MenuBoardPlaylistDto { Id = te.Id, Name = te.Name };
            var sc = te.SelectedScene;
            scene = sc?.ToDto().Scene;
            PreviewTitle = $"Liste önizlemesi · {(PlaylistPreviewPortrait ? "dikey" : "yatay")}";
            // IndexOf gives -1 for a scene that is not in the list, and Max clamps that to the
            // first scene.
            PreviewScene = sc is null ? 0 : Math.Max(0, te.Scenes.IndexOf(sc));
        }
        else
        {
            var fitter = SelectedScreen?.Dto;
            if (Wizard is { } w)
            {
                orientation = w.IsPortrait ? ScreenOrientation.Portrait : ScreenOrientation.Landscape;
                // Rotation only applies in portrait; landscape is always previewed unrotated.
                rotation = w.IsPortrait ? w.Rotation : 0;
                // The wizard's screen replaces the selected one; if the wizard has none, the
                // selected screen's DTO stays in use.
                fitter = w.Screen ?? fitter;
                PreviewTitle = $"{w.Screen?.Name ?? w.Name} · {MenuBoardRules.OrientationText(orientation, rotation)}";
            }
            else
            {
                orientation = EditPortrait ? ScreenOrientation.Portrait : ScreenOrientation.Landscape;
                rotation = EditPortrait ? EditRotation : 0;
                PreviewTitle = fitter is null ? "Önizleme" : $"{fitter.Name} · şu an ekranda";
            }
            // A wizard uses the screen's stored sold-out mode, defaulting to Hide. Outside a
            // wizard, EditStrike picks Strike or Hide.
            soldOut = Wizard is not null ? fitter?.SoldOut ?? SoldOutDisplay.Hide : EditStrike ? SoldOutDisplay.Strike : SoldOutDisplay.Hide;
            theme = Wizard is not null ? fitter?.Theme ?? BoardTheme.Terakota : EditTheme;
            // A group is only used outside a wizard. A null State or an unknown id leaves it null,
            // so the screen's own edit fields apply.
            var group = (Wizard is null && EditGroup?.Id is { } gid) ? s?.Groups.FirstOrDefault(g => g.Id == gid) : null;
            MenuBoardScreenDto? calendar = null;
            if (fitter is not null)
            {
                // Builds a copy of the screen with the pending assignment, and a group's values
                // win over the edit fields. A schedule outranks a direct playlist. With the edit
                // fields or a group, setting a schedule clears PlaylistId. In a wizard without a
                // schedule, the wizard's playlist is used; with one, the screen's existing
                // PlaylistId is kept.
                calendar = group is null
                    ? (Wizard is not null ? fitter with { ScheduleId = Wizard.Schedule?.Id, PlaylistId = Wizard.Schedule?.Id is null ? Wizard.Playlist?.Id : fitter.PlaylistId }
                                          : fitter with { ScheduleId = EditSchedule?.Id, PlaylistId = EditSchedule?.Id is not null ? null : EditPlaylist?.Id })
                    : fitter with { ScheduleId = group.ScheduleId, PlaylistId = group.ScheduleId is not null ? null : group.PlaylistId };
            }
            if (group is not null && fitter is not null) PreviewTitle = $"{fitter.Name} · {group.Name} grubu";
            var schedules = s?.Schedules ?? [];
            var pid = calendar is null ? null : MenuBoardRules.ActivePlaylistId(calendar, schedules, now);
            playlist = s?.Playlists.FirstOrDefault(p => p.Id == pid);
            rule = calendar?.ScheduleId is { } sid ? MenuBoardRules.ActiveRule(schedules.FirstOrDefault(x => x.Id == sid), now) : null;
            // The modulo keeps the scene index inside the playlist. For example, index 5 in a
            // 3-scene playlist becomes 2.
            if (playlist?.Scenes is { Count: > 0 } sl) { PreviewScene %= sl.Count; scene = sl[PreviewScene]; }
        }

        PreviewPlaylistName = playlist?.Name;
        // The loop length is summed through Seconds, so video scenes count with their file's own
        // length.
        PreviewPlaylistSummary = playlist is null ? null : $"{playlist.Scenes.Count} sahne · döngü {playlist.Scenes.Sum(Seconds)} sn";
        PreviewScenes.Clear();
        if (playlist is not null)
            for (var i = 0; i < playlist.Scenes.Count; i++)
                PreviewScenes.Add(new BoardSceneLine(SceneGlyph(playlist.Scenes[i].Kind), SceneText(playlist.Scenes[i]), $"{Seconds(playlist.Scenes[i])} sn", i == PreviewScene));
        PreviewSceneText = playlist is { Scenes.Count: > 0 } && scene is not null ? $"Sahne {PreviewScene + 1}/{playlist.Scenes.Count} · {Seconds(scene)} sn" : null;
        // Build always fills in the Terakota theme, and the with expression replaces it with the
        // theme resolved above.
        Preview = Build(orientation, rotation, soldOut, scene, playlist, rule) with { Theme = theme };
    }

    /// <summary>Sahnenin süresi; video sahnesi dosyanın kendi süresini taşır.</summary>
    private int Seconds(MenuBoardScene s)
    {
        if (s.Kind != SceneKind.Video) return s.DurationSeconds;
        // For example, a video scene set to 10 seconds whose file lasts 32 seconds counts as 32.
        // An unknown file or a null State falls back to the scene's value.
        var d = State?.Media.FirstOrDefault(m => m.Id == s.MediaId)?.DurationSeconds;
        return d ?? s.DurationSeconds;
    }

    /// <summary>
    /// Any kind other than Menu, Featured or Image, such as Video, gets the last glyph.
    /// </summary>
    private static string SceneGlyph(SceneKind k) => k == SceneKind.Menu ? "\uE8FD" : k == SceneKind.Featured ? "\uE734" : k == SceneKind.Image ? "\uEB9F" : "\uE714";

    /// <summary>
    /// A menu scene names at most four categories. Ids not found in CategoryOptions are dropped,
    /// and an empty id list means all categories. The other kinds fall back to a generic word when
    /// the lookup fails.
    /// </summary>
    private string SceneText(MenuBoardScene s) => s.Kind switch
    {
        // Şablon adı değil, neyin gösterildiği: panodaki kategoriler.
        SceneKind.Menu => $"Menü panosu · {(s.CategoryIds.Count == 0 ? "tüm kategoriler" : string.Join(", ", s.CategoryIds.Select(id => CategoryOptions.FirstOrDefault(c => c.Id == id)?.Name).OfType<string>().Take(4)))}",
        SceneKind.Featured => $"Öne çıkan · {ProductOptions.FirstOrDefault(p => p.Id == s.ProductId)?.Name ?? "ürün"}",
        SceneKind.Image => $"Görsel · {State?.Media.FirstOrDefault(m => m.Id == s.MediaId)?.Name ?? "dosya"}",
        _ => $"Video · {State?.Media.FirstOrDefault(m => m.Id == s.MediaId)?.Name ?? "dosya"}",
    };

    private BoardPreviewModel Build(ScreenOrientation o, int rotation, SoldOutDisplay soldOut, MenuBoardScene? scene, MenuBoardPlaylistDto? playlist, MenuBoardScheduleRule? rule)
    {
        // The plan text is the rule's start and end times joined by a dash. It is null when there
        // is no rule or the rule covers the whole day.
        var plan = rule is null || MenuBoardRules.IsAllDay(rule) ? null : $"{MenuBoardRules.Hhmm(rule.StartMinute, '.')}–{MenuBoardRules.Hhmm(rule.EndMinute, '.')}";
        if (scene is null)
        {
            // Without a scene the whole menu is shown, since an empty id list selects all
            // categories, laid out without a lead item. The note appears only when no playlist
            // resolved.
            var cats = MenuBoardRules.VisibleCategories(_menu, [], soldOut, _soldOut.Contains);
            return new BoardPreviewModel(o, rotation, soldOut, BoardTheme.Terakota, _businessName, playlist?.Name, plan, playlist?.Ticker, null, false, MenuBoardRules.Balance(cats, MenuBoardRules.ListColumns(cats, o, false)), [], null, null, false, playlist is null ? "Bu ekrana liste ya da plan atanmadı: ekran menünün tamamını gösterir." : null);
        }
        switch (scene.Kind)
        {
            case SceneKind.Menu:
            {
                var cats = MenuBoardRules.VisibleCategories(_menu, scene.CategoryIds, soldOut, _soldOut.Contains);
                // A lead product is shown only when the scene enables images and its product
                // exists and is not sold out.
                var lead = scene.ShowImages && TheOne(scene.ProductId) is { } one && !one.SoldOut ? one : null;
                if (scene.Template == BoardTemplate.Grid)
                {
                    // The grid keeps only the first cols*rows items, taken across the visible
                    // categories in order; the rest are dropped.
                    var (cols, rows) = MenuBoardRules.GridShape(o);
                    return new BoardPreviewModel(o, rotation, soldOut, BoardTheme.Terakota, _businessName, scene.Title ?? playlist?.Name, plan, playlist?.Ticker, SceneKind.Menu, true, [], cats.SelectMany(c => c.Items).Take(cols * rows).ToList(), null, null, false, null);
                }
                // The warning appears when no category survives the sold-out filtering.
                return new BoardPreviewModel(o, rotation, soldOut, BoardTheme.Terakota, _businessName, scene.Title ?? playlist?.Name, plan, playlist?.Ticker, SceneKind.Menu, false, MenuBoardRules.Balance(cats, MenuBoardRules.ListColumns(cats, o, lead is not null)), [], lead, null, false, cats.Count == 0 ? "Bu panoda gösterilecek ürün yok (kategoriler boş ya da hepsi tükendi): oynatıcı sahneyi atlar." : null);
            }
            case SceneKind.Featured:
            {
                var product = TheOne(scene.ProductId);
                // Warns when no product is set, and when the product is sold out, because the
                // player skips it.
                return new BoardPreviewModel(o, rotation, soldOut, BoardTheme.Terakota, _businessName, scene.Title, plan, playlist?.Ticker, SceneKind.Featured, false, [], [], product, null, false, product is null ? "Ürün seçilmedi." : product.SoldOut ? "Ürün tükendi: oynatıcı bu sahneyi atlar." : null);
            }
            default:
            {
                // This branch covers the image and video scenes.
                var file = State?.Media.FirstOrDefault(m => m.Id == scene.MediaId);
                // A mismatch only counts for a known file. The skip warning also needs the Skip
                // fit.
                var mismatch = file is not null && file.IsPortrait != (o == ScreenOrientation.Portrait);
                // Media scenes carry no ticker. A missing file shows a placeholder name in place
                // of its name.
                return new BoardPreviewModel(o, rotation, soldOut, BoardTheme.Terakota, _businessName, scene.Title, plan, null, scene.Kind, false, [], [], null, file?.Name ?? "Dosya seçilmedi", mismatch, mismatch && scene.Fit == MediaFit.Skip ? "Dosya bu yöne uymuyor: oynatıcı sahneyi atlar." : null, ThumbOf(file));
            }
        }
    }

    /// <summary>Looks up a product by id in the menu; a null id or an unknown product finds nothing.</summary>
    private MenuBoardRules.BoardItem? TheOne(Guid? productId) =>
        productId is { } id && _menu?.Product(id) is { } p
            ? new MenuBoardRules.BoardItem(p.Id, p.Name, MenuBoardRules.Short(p.Description), p.Price, _soldOut.Contains(p.Id), null)
            : null;
}
