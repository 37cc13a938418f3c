/*
 * Edits menu-board playlists, schedules and media, and drives the scene preview. Playlist and
 * schedule editors build a DTO with ToDto, which returns either the DTO or an error message. Each
 * save, delete and upload goes through the API and then reloads state inside Run, and its success
 * flag decides which message is shown. Each area reports to its own message property:
 * PlaylistMessage, ScheduleMessage or MediaMessage. Every editing command returns early when no
 * editor is open or CanEdit is false.
 */
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.MenuBoard;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

// Menü / reklam tahtası yönetimi.
public sealed partial class MenuBoardAdminSection : AdminSection
{
    private void AddScene(SceneKind kind, int seconds)
    {
        if (Editor is not { } e || !CanEdit) return;
        // At most 30 scenes per playlist. The 31st add only sets a message and leaves the list
        // unchanged.
        if (e.Scenes.Count >= 30)
        {
            PlaylistMessage = $"Bir listede en çok {30} sahne olabilir.";
            return;
        }

        // Görsel sahnesi videoyla, video sahnesi görselle dolu gelmesin — ilk uygun dosya.
        if (kind is SceneKind.Image or SceneKind.Video &&
            MediaOptions.All(m => !(m.Dto.Kind == MediaKind.Video == (kind == SceneKind.Video))))
        {
            PlaylistMessage = kind == SceneKind.Video
                ? "Önce Görsel ve video sekmesinden bir video yükleyin."
                : "Önce Görsel ve video sekmesinden bir görsel yükleyin.";
            return;
        }

        var row = Row(new MenuBoardScene { Id = Guid.NewGuid(), Kind = kind, DurationSeconds = seconds });
        // A media scene starts with its first offered file selected, so it is never added empty
        // when a matching file exists.
        if (row.IsMedia) row.SelectedMedia = row.Media.FirstOrDefault();
        e.Add(row);
        e.SelectedScene = row;
        // Clearing the message here also removes any earlier save error, because the list now
        // holds a new valid scene.
        PlaylistMessage = null;  // yeni sahne geçerli — apiden kalan eski hatayı sil
    }

    [RelayCommand]
    private void RemoveScene(BoardSceneRow row)
    {
        if (Editor is not { } e || row == null || !CanEdit) return;
        e.Scenes.Remove(row);
        // Selection moves to the first remaining scene, or becomes null once the list is empty.
        e.SelectedScene = e.Scenes.FirstOrDefault();
    }

    [RelayCommand] private void MoveSceneUp(BoardSceneRow row) => MoveScene(row, -1);
    [RelayCommand] private void MoveSceneDown(BoardSceneRow row) => MoveScene(row, 1);

    private void MoveScene(BoardSceneRow row, int delta)
    {
        if (Editor is not { } e || row == null) return;
        var i = e.Scenes.IndexOf(row);
        var j = i + delta;
        // i is -1 when the row is not in the list. Moves past either end are ignored: moving the
        // first row up gives j = -1, and moving the last row down gives j = Count.
        if (i < 0 || j < 0 || j >= e.Scenes.Count) return;
        e.Scenes.Move(i, j);
    }

    [RelayCommand]
    private async Task SavePlaylistAsync()
    {
        if (Editor is not { } e || !CanEdit) return;
        var (dto, error) = e.ToDto();
        if (error != null)
        {
            PlaylistMessage = error;
            return;
        }

        // saved is assigned inside the Run lambda. It is read only when Run reports success, which
        // is why the null-forgiving access below holds.
        MenuBoardPlaylistDto? saved = null;
        if (await Run(async ct =>
            {
                saved = await _api.SaveMenuBoardPlaylistAsync(dto!, ct);
                await ReloadStateAsync(ct);
            }))
        {
            SelectedPlaylistItem = PlaylistItems.FirstOrDefault(p => p.Id == saved!.Id);
            // The count reflects only the playlist active right now. A playlist used by a schedule
            // at other hours counts as 0, so the user sees the "not playing yet" wording.
            var users = UsersOf(saved!.Id);
            PlaylistMessage = users == 0
                ? $"{saved.Name} kaydedildi, ama henüz hiçbir ekranda oynamıyor. Ekranlar sekmesinde Ekran ayarı › Yayın listesi'nden seçin (ya da bir plana ekleyin)."
                : $"{saved.Name} kaydedildi. Bu listeyi oynatan {users} ekran en geç 15 saniye içinde güncellenir.";
        }
    }

    // Bir yayın listesini oynatan ekran sayısı.
    internal int UsersOf(Guid playlistId)
    {
        if (State is not { } s) return 0;
        // Uses the server's clock when the state carries one, and falls back to the local Now()
        // when ServerTime is still default.
        var at = MenuBoardRules.LocalTime.From(s.ServerTime == default ? Now() : s.ServerTime, 180);
        // Each screen is resolved through its schedules at that single instant, and the screens
        // whose active playlist matches are counted.
        return s.Screens.Count(screen => MenuBoardRules.ActivePlaylistId(screen, s.Schedules, at) == playlistId);
    }

    [RelayCommand]
    private async Task DeletePlaylistAsync()
    {
        if (Editor is not { } e || !CanEdit) return;
        // A draft that was never saved exists only locally. Discarding the editor is enough, and
        // no confirmation or API call is made.
        if (e.IsNew)
        {
            Editor = null;
            SelectedPlaylistItem = PlaylistItems.FirstOrDefault();
            return;
        }

        if (!await Ctx.Dialogs.ConfirmAsync("Listeyi sil", $"\"{e.Name}\" silinsin mi?", "Sil", "Vazgeç", true)) return;
        try
        {
            // The delete call sits outside Run, so its ApiException reaches the catch below and
            // its detail is shown. The reload still runs under Run.
            await _api.DeleteMenuBoardPlaylistAsync(e.Id);
            await Run(ReloadStateAsync);
            PlaylistMessage = "Liste silindi.";
        }
        catch (ApiException ex) { PlaylistMessage = ex.Detail; }
    }

    [RelayCommand]
    private void NewSchedule()
    {
        if (!CanEdit) return;
        SelectedScheduleItem = null;
        // Yeni plana ilk yayın listesi — "Boşta" yerine bilinçli bir liste gerek.
        var playlists = PlaylistOptions.Skip(1).ToList();
        if (playlists.Count == 0)
        {
            ScheduleMessage = "Önce bir yayın listesi oluşturun.";
            return;
        }

        var draft = new MenuBoardScheduleDto
        {
            Id = Guid.NewGuid(),
            Name = "Yeni plan",
            DefaultPlaylistId = playlists[0].Id,
            Rules =
            [
                new MenuBoardScheduleRule
                {
                    PlaylistId = playlists[0].Id!.Value,
                    Kind = ScheduleRuleKind.Weekly,
                    StartMinute = 11 * 60,
                    EndMinute = 16 * 60,
                },
            ],
        };
        ScheduleEditor = new BoardScheduleEditor(draft, true, playlists);
        // SelectedScheduleItem was cleared above, so RebuildWeek builds the week from this unsaved
        // draft.
        RebuildWeek();
    }

    [RelayCommand]
    private void AddRule()
    {
        if (ScheduleEditor is not { } e || !CanEdit) return;
        // At most 60 rows per plan.
        if (e.Rules.Count >= 60)
        {
            ScheduleMessage = $"Bir planda en çok {60} satır olabilir.";
            return;
        }
        var scope = e.Playlists.FirstOrDefault()?.Id;
        e.Rules.Add(new BoardRuleRow(new MenuBoardScheduleRule
        {
            PlaylistId = scope ?? Guid.Empty,
            Kind = ScheduleRuleKind.Weekly,
            StartMinute = 16 * 60,
            EndMinute = 23 * 60,
        }, e.Playlists));
    }

    [RelayCommand]
    private void AddSpecialDay()
    {
        if (ScheduleEditor is not { } e || !CanEdit) return;
        // A special day starts as today only, with From equal to To and both minutes at 0. The
        // user then edits the range.
        var today = DateOnly.FromDateTime(Now().Date);
        e.Rules.Add(new BoardRuleRow(new MenuBoardScheduleRule
        {
            PlaylistId = e.Playlists.FirstOrDefault()?.Id ?? Guid.Empty,
            Kind = ScheduleRuleKind.SpecialDay,
            StartMinute = 0,
            EndMinute = 0,
            From = today,
            To = today,
            Label = "Özel gün",
        }, e.Playlists));
    }

    [RelayCommand]
    private void RemoveRule(BoardRuleRow row)
    {
        if (ScheduleEditor is not { } e || row == null || !CanEdit) return;
        e.Rules.Remove(row);
    }

    [RelayCommand]
    private async Task SaveScheduleAsync()
    {
        if (ScheduleEditor is not { } e || !CanEdit) return;
        var (dto, error) = e.ToDto();
        if (error != null)
        {
            ScheduleMessage = error;
            return;
        }

        MenuBoardScheduleDto? saved = null;
        if (await Run(async ct =>
            {
                saved = await _api.SaveMenuBoardScheduleAsync(dto!, ct);
                await ReloadStateAsync(ct);
            }))
        {
            SelectedScheduleItem = ScheduleItems.FirstOrDefault(s => s.Id == saved!.Id);
            // saved is read only after Run succeeds, once the lambda has assigned it.
            ScheduleMessage = $"{saved!.Name} kaydedildi. İnternet kesilse de plan ekranın saatine göre döner.";
        }
    }

    [RelayCommand]
    private async Task DeleteScheduleAsync()
    {
        if (ScheduleEditor is not { } e || !CanEdit) return;
        if (e.IsNew)
        {
            ScheduleEditor = null;
            SelectedScheduleItem = ScheduleItems.FirstOrDefault();
            return;
        }

        if (!await Ctx.Dialogs.ConfirmAsync("Planı sil", $"\"{e.Name}\" silinsin mi?", "Sil", "Vazgeç", true)) return;
        try
        {
            await _api.DeleteMenuBoardScheduleAsync(e.Id);
            await Run(ReloadStateAsync);
            ScheduleMessage = "Plan silindi.";
        }
        catch (ApiException ex) { ScheduleMessage = ex.Detail; }
    }

    private void RebuildWeek()
    {
        WeekRows.Clear();
        // Prefers the saved plan selected in the list. Otherwise it uses the editor's draft, whose
        // DTO is null when ToDto fails, and that leaves the week empty.
        var scope = SelectedScheduleItem ?? ScheduleEditor?.ToDto().Item1;
        if (scope != null)
            foreach (var row in Week(scope)) WeekRows.Add(row);
        OnPropertyChanged(nameof(HasWeek));
    }

    [RelayCommand] private Task UploadImageAsync() => UploadAsync(false);
    [RelayCommand] private Task UploadVideoAsync() => UploadAsync(true);

    private async Task UploadAsync(bool video)
    {
        // IsUploading blocks a second upload from starting while one is running. The finally at
        // the end always resets it.
        if (!CanEdit || IsUploading) return;
        var path = await Ctx.Dialogs.PickOpenFileAsync(video ? VideoFilter : ImageFilter);
        if (path == null) return;

        IsUploading = true;
        try
        {
            MediaMessage = $"Hazırlanıyor: {Path.GetFileName(path)}";
            // Progress<T> may deliver a report after Prepare has returned. The flag stops such a
            // late report from overwriting the messages set afterwards.
            var preparing = true;
            var progress = new Progress<double>(p =>
            {
                // p is a fraction. For example, 0.456 becomes %46.
                if (preparing) MediaMessage = $"Video küçültülüyor (720p): %{Math.Round(p * 100):0}";
            });
            var prepared = await Task.Run(() => MenuBoardMediaPreparer.Prepare(path, video, progress, CancellationToken.None));
            preparing = false;
            if (prepared.Error != null)
            {
                MediaMessage = prepared.Error;
                return;
            }

            var note = prepared.Note != null ? $" {prepared.Note}" : "";
            MenuBoardMediaDto? dto = null;
            // A prepared file on disk goes through the file-upload path. Otherwise the prepared
            // bytes are uploaded in memory further down.
            if (prepared.Path != null)
            {
                try
                {
                    // Önce küçük resim, sonra video yüklenir.
                    MediaMessage = $"Küçük resim hazırlanıyor: {prepared.FileName}";
                    byte[]? poster = null;
                    try { poster = await VideoPoster(prepared.Path); }
                    catch (Exception ex) when (ex is InvalidOperationException or IOException) { poster = null; }
                    MediaMessage = $"Yükleniyor: {prepared.FileName}";
                    // For example, "clip.mp4" gives "clip · küçük resim.jpg".
                    var posterName = Path.GetFileNameWithoutExtension(prepared.FileName) + " · küçük resim.jpg";
                    if (await Run(async ct =>
                        {
                            string? posterId = null;
                            if (poster is { Length: > 0 })
                            {
                                // The poster is uploaded first so that its id can be attached to
                                // the main file upload.
                                try { posterId = (await _api.UploadMenuBoardMediaAsync(poster, posterName, "image/jpeg", ct)).Id; }
                                // Küçük resim bir süsleme — videoyu o yüzden geri çevirmiyoruz.
                                catch (ApiException) { posterId = null; }
                            }
                            dto = await _api.UploadMenuBoardFileAsync(prepared.Path, prepared.FileName, prepared.ContentType, posterId, ct);
                            await ReloadStateAsync(ct);
                        }))
                        MediaMessage = $"Eklendi: {dto!.Name}.{note} Konum, cihaz ve tarih bilgisi silindi. Yayın listesinde bir sahneye ekleyin.";
                    else
                        MediaMessage = $"Yüklenemedi: {prepared.FileName}";
                }
                finally
                {
                    // Temporary output from the preparer is removed whether or not the upload
                    // succeeded. A failed delete is ignored so that it cannot mask the upload
                    // result.
                    if (prepared.IsTemporary)
                    {
                        try { File.Delete(prepared.Path); }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                    }
                }
                // The file-path case is finished here and must not fall through to the byte
                // upload.
                return;
            }

            MediaMessage = $"Yükleniyor: {prepared.FileName}";
            if (await Run(async ct =>
            {
                dto = await _api.UploadMenuBoardMediaAsync(prepared.Bytes!, prepared.FileName, prepared.ContentType!, ct);
                await ReloadStateAsync(ct);
            }))
                MediaMessage = $"Eklendi: {dto!.Name}.{note} Yayın listesinde bir sahneye ekleyin.";
            else
                MediaMessage = $"Yüklenemedi: {prepared.FileName}";
        }
        finally { IsUploading = false; }
    }

    [RelayCommand]
    private async Task DeleteMediaAsync(BoardMediaRow row)
    {
        if (row == null || !CanEdit) return;
        if (!await Ctx.Dialogs.ConfirmAsync("Dosyayı sil", $"\"{row.Name}\" silinsin mi?", "Sil", "Vazgeç", true)) return;
        try
        {
            await _api.DeleteMenuBoardMediaAsync(row.Dto.Id);
            await Run(ReloadStateAsync);
            MediaMessage = "Silindi.";
        }
        catch (ApiException ex) { MediaMessage = ex.Detail; }
    }

    /// <summary>
    /// True only for a portrait screen rotated by 90 or 270 degrees. Every other combination gives
    /// false.
    /// </summary>
    public bool PreviewHasOutput => Preview is { Orientation: ScreenOrientation.Portrait, Rotation: 90 or 270 };

    /// <summary>
    /// Maps the rotation to a direction label. Any rotation other than 90 or 270, or a missing
    /// preview, gives null.
    /// </summary>
    public string? PreviewOutputText => Preview?.Rotation switch
    {
        90 => "90° sağa döndürülür",
        270 => "90° sola döndürülür",
        _ => null,
    };

    [RelayCommand]
    private void NextPreviewScene()
    {
        // The increment has no upper bound here. RebuildPreview receives whatever index results.
        PreviewScene++;
        RebuildPreview();
    }

    [RelayCommand]
    private void PrevPreviewScene()
    {
        // Clamped so that the index never drops below 0. Pressing back on the first scene keeps it
        // at 0.
        PreviewScene = Math.Max(0, PreviewScene - 1);
        RebuildPreview();
    }
}
