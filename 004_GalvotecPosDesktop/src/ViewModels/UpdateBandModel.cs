/*
 * Drives an update band from an IUpdateNotice: every Changed event re-reads the notice's message,
 * mandatory flag and availability. The band is visible only when an update is available and the
 * message is not blank. The install command asks for confirmation and then triggers the update. It
 * starts a relaunch only if relaunch is possible, and shuts the application down only when the
 * trigger succeeds.
 */
using System;
using System.Windows;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Update;

namespace Galvotec.Pos.Desktop.ViewModels;

public sealed partial class UpdateBandModel : ObservableObject
{
    private readonly IUpdateNotice _notice;
    private readonly IDialogService _dialogs;
    private readonly IUiDispatcher _ui;

    [ObservableProperty] private bool _isVisible;
    [ObservableProperty] private bool _isMandatory;
    [ObservableProperty] private string? _message;

    public UpdateBandModel(IUpdateNotice notice, IDialogService dialogs, IUiDispatcher ui)
    {
        _notice = notice;
        _dialogs = dialogs;
        _ui = ui;
        // The refresh is posted through the UI dispatcher rather than run on the thread that
        // raised the event, so the observable properties change via _ui.
        _notice.Changed += (_, _) => _ui.Post(Refresh);
        // This first call makes the band reflect a notice that was already present before
        // construction.
        Refresh();
    }

    private void Refresh()
    {
        Message = _notice.Message;
        IsMandatory = _notice.Mandatory;
        IsVisible = _notice.IsAvailable && !string.IsNullOrWhiteSpace(_notice.Message);
    }

    [RelayCommand]
    private void Dismiss() => IsVisible = false;

    [RelayCommand]
    private async Task InstallNowAsync()
    {
        // The flag is read once, so the dialog wording and the later StartRelaunch decision use
        // the same value.
        var relaunch = _notice.CanRelaunch;
        var confirmed = await _dialogs.ConfirmAsync(
            "Kapat ve güncelle",
            "Kasa programı kapanacak ve güncelleme kurulacak. Güncelleme birkaç dakika sürebilir. "
            + (relaunch
                ? "Program kendiliğinden açılmazsa masaüstündeki Lokmo simgesinden açın."
                : "Kurulum bitince programı yeniden açın.")
            + " Açık adisyonlar sunucuda kalır, etkilenmez.",
            "Kapat ve güncelle");
        if (!confirmed) return;
        // On a false result the application keeps running and an error message is shown instead.
        if (_notice.TriggerNow())
        {
            // The relaunch is started before Shutdown, since nothing after Shutdown in this method
            // runs any further steps.
            if (relaunch) _notice.StartRelaunch();
            Application.Current?.Shutdown();
        }
        else await _dialogs.ShowMessageAsync("Güncelleme", "Güncelleme şu an başlatılamadı. Programı kapatın; güncelleme kapanınca yeniden denenir.", isError: true);
    }
}
