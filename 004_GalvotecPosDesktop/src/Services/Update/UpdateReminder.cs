using Galvotec.Pos.Contracts;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.ViewModels.Dialogs;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Desktop.Services.Update;

/// <summary>
/// After sign-in, offers a waiting update to whoever may install it (now, tonight or later) and
/// keeps a band on screen while it is put off.
/// </summary>
public sealed partial class UpdateReminder(IPosApi api, IDialogService dialogs, ISessionContext session, ILogger<UpdateReminder> log)
    : ObservableObject, IUpdateReminder
{
    [ObservableProperty]
    private string? bandText;

    public async Task CheckAfterLoginAsync()
    {
        if (!session.Has(Permission.ManageSettings)) return;
        try
        {
            var status = await api.GetUpdateStatusAsync().ConfigureAwait(true);
            if (status.Pending is not { } pending)
            {
                BandText = null;
                return;
            }

            var choice = await dialogs.ShowUpdateReminderAsync(new UpdateReminderDialogViewModel(status)).ConfigureAwait(true);
            switch (choice)
            {
                case UpdateReminderChoice.InstallNow:
                    await api.InstallUpdateNowAsync().ConfigureAwait(true);
                    BandText = null;
                    break;
                case UpdateReminderChoice.Tonight:
                    await api.ScheduleUpdateTonightAsync().ConfigureAwait(true);
                    BandText = $"Sürüm {pending.Version} bu gece kurulacak.";
                    break;
                default:
                    BandText = $"Sürüm {pending.Version} hazır; kurulumu ertelediniz.";
                    break;
            }
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TimeoutException)
        {
            log.LogDebug(ex, "Güncelleme hatırlatması yapılamadı");
        }
    }

    public void DismissBand() => BandText = null;
}
