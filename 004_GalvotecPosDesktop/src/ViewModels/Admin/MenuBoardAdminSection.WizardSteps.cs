/*
 * Runs the screen-setup wizard kept in Wizard: claim a screen by its code, optionally join a
 * neighbouring screen into a group, then save and reload. Each step clears Error, sets IsBusy for
 * the API calls, and turns API or offline failures into messages on the wizard. On failure the
 * step does not advance. After a successful finish or grouping, state is reloaded and the screen
 * is reselected by Id.
 */
using Galvotec.Pos.Contracts.MenuBoard;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

public sealed partial class MenuBoardAdminSection : AdminSection
{
    [RelayCommand]
    private async Task WizardClaimAsync()
    {
        var w = Wizard;
        if (w is null) return;

        // Only ASCII digits are kept, so "123 456" becomes "123456" and passes, while "12-34"
        // becomes "1234" and is rejected.
        var code = new string(w.Code.Where(char.IsAsciiDigit).ToArray());
        if (code.Length != 6)
        {
            w.Error = "Ekranda görünen 6 haneli kodu yazın.";
            return;
        }
        if (string.IsNullOrWhiteSpace(w.Name))
        {
            w.Error = "Ekrana bir ad verin (ör. Kasa üstü 1).";
            return;
        }

        w.Error = null;
        w.IsBusy = true;
        try
        {
            // A claim is always sent as Landscape; the orientation is chosen in the next step and
            // saved with a later screen update.
            w.Screen = await _api.ClaimMenuBoardScreenAsync(new MenuBoardClaimRequest
            {
                Code        = code,
                Name        = w.Name.Trim(),
                Orientation = ScreenOrientation.Landscape,
                ScheduleId  = w.Schedule?.Id,
                // Program seçiliyse liste gönderilmez.
                PlaylistId  = w.Schedule?.Id is null ? w.Playlist?.Id : null,
            });
            // The step advances only on success; on failure it stays on this step with Error set.
            w.Step = BoardWizardStep.Orientation;
        }
        catch (ApiException ex)
        {
            w.Error = ex.Detail ?? "Ekran eklenemedi.";
        }
        catch (Exception ex) when (IsOfflineError(ex))
        {
            w.Error = "İnternet yok: ekran şu an eklenemez.";
        }
        finally { w.IsBusy = false; }

        // The preview is rebuilt whether the claim succeeded or not.
        RebuildPreview();
    }

    [RelayCommand]
    private async Task WizardFinishAsync()
    {
        var w = Wizard;
        if (w?.Screen is null) return;

        // Ne program ne liste seçildiyse ekranın listesi ya da varsayılan liste kullanılır.
        if (w.Schedule?.Id is null && w.Playlist?.Id is null)
        {
            w.Error = null;
            w.IsBusy = true;
            try
            {
                // The ?? short-circuits, so EnsureDefaultPlaylistAsync is only called when the
                // claimed screen has no playlist of its own.
                w.Playlist = new BoardOption(w.Screen.PlaylistId ?? await EnsureDefaultPlaylistAsync(CancellationToken.None), DefaultPlaylistName);
            }
            catch (ApiException ex)
            {
                w.Error = "Varsayılan liste oluşturulamadı: " + (ex.Detail ?? "bilinmeyen hata") + ". Ekran yine de menünün tamamını gösterir.";
            }
            catch (Exception ex) when (IsOfflineError(ex))
            {
                w.Error = "İnternet yok: ekran şu an kaydedilemez. Ekran bağlı; internet gelince Ekran ayarından kaydedin.";
            }
            finally { w.IsBusy = false; }

            // If no playlist could be obtained, nothing is saved and the error stays visible.
            if (w.Error is not null) return;
        }

        // The step becomes Done only when SaveWizardAsync returns true, but state is reloaded
        // either way.
        if (await SaveWizardAsync(w))
            w.Step = BoardWizardStep.Done;

        await Run(ReloadStateAsync);
        // Falls back to the previous selection if the reloaded list has no screen with this Id.
        SelectedScreen = Screens.FirstOrDefault(s => s.Id == w.Screen.Id) ?? SelectedScreen;
    }

    [RelayCommand]
    private async Task WizardGroupNextAsync()
    {
        var w = Wizard;
        if (w?.Screen is null) return;
        // With no neighbour chosen, no API call is made and the wizard moves straight to the
        // Content step.
        if (w.Neighbor?.Id is not Guid target) { w.Step = BoardWizardStep.Content; return; }

        w.Error = null;
        w.IsBusy = true;
        try
        {
            // Looks for a group whose Order already lists the target screen.
            var group = State?.Groups.FirstOrDefault(g => g.Order.Contains(target));
            if (group is null)
            {
                // Hedef ekran henüz grupta değil: hedef (A) ve yeni ekran (B) ile yeni grup kurulur.
                var target0 = State.Screens.First(s => s.Id == target);
                // The group takes the target's schedule, or its playlist only when it has no
                // schedule; the combined name is replaced by a fixed label above 60 characters,
                // and Order puts the target first and the new screen second.
                var newGroup = new MenuBoardGroupDto
                {
                    Id = Guid.NewGuid(),
                    Name = $"{target0.Name} + {w.Screen.Name}".Length > 60
                        ? "Yan yana ekranlar"
                        : $"{target0.Name} + {w.Screen.Name}",
                    ScheduleId = target0.ScheduleId,
                    PlaylistId = target0.ScheduleId is null ? target0.PlaylistId : null,
                    Stagger = w.GroupMode == MenuBoardGroupMode.Stagger,
                    Mode     = w.GroupMode,
                    Assignments = [],
                    Order       = [target0.Id, w.Screen.Id],
                };
                // The saved group returned by the API replaces the local one, so its Id is used
                // below.
                group = await _api.SaveMenuBoardGroupAsync(newGroup);

                // Grubun ne programı ne listesi varsa varsayılan liste atanır.
                if (group.ScheduleId is null && group.PlaylistId is null)
                {
                    // Mode and an empty Assignments list are sent again with the default playlist.
                    group = await _api.SaveMenuBoardGroupAsync(group with
                    {
                        PlaylistId  = await EnsureDefaultPlaylistAsync(CancellationToken.None),
                        Mode        = w.GroupMode,
                        Assignments = [],
                    });
                }

                // Only a newly created group needs the target screen attached; in an existing
                // group it is already a member.
                await _api.UpdateMenuBoardScreenAsync(target0.Id, Request(target0) with
                {
                    GroupId = group.Id,
                });
            }
            else if (group.EffectiveMode != w.GroupMode)
            {
                // Mevcut grubun modu seçilenden farklıysa grubu güncelle.
                group = await _api.SaveMenuBoardGroupAsync(group with
                {
                    Mode    = w.GroupMode,
                    Stagger = w.GroupMode == MenuBoardGroupMode.Stagger,
                });
            }

            // Rotation is kept only for portrait; landscape always saves 0. The server's copy of
            // the screen replaces w.Screen.
            w.Screen = await _api.UpdateMenuBoardScreenAsync(w.Screen.Id,
                Request(w.Screen) with
                {
                    Orientation = w.IsPortrait ? ScreenOrientation.Portrait : ScreenOrientation.Landscape,
                    Rotation    = w.IsPortrait ? w.Rotation : 0,
                    GroupId     = group.Id,
                });
            w.Step = BoardWizardStep.Done;
        }
        catch (ApiException ex)
        {
            w.Error = ex.Detail ?? "Ekran gruba eklenemedi.";
        }
        catch (Exception ex) when (IsOfflineError(ex))
        {
            w.Error = "İnternet yok: ekran şu an gruba eklenemez. Ekran “Tüm menü” ile yayında; sonra Ekran ayarından gruba alabilirsiniz.";
        }
        finally { w.IsBusy = false; }

        // On any error the wizard keeps its current step and message, and no reload happens.
        if (w.Step != BoardWizardStep.Done) return;

        await Run(ReloadStateAsync);
        SelectedScreen = Screens.FirstOrDefault(s => s.Id == w.Screen.Id) ?? SelectedScreen;
    }
}
