/*
 * Drives the running app through a fixed call-center walkthrough and saves a snapshot after each
 * step. RunAsync logs in with the device's stored credentials, opens the floor view, raises test
 * calls through the API, and then steps through an order, payment, missed calls and the caller ID
 * settings dialog. Every snapshot name starts with a prefix chosen by the current look. The steps
 * must stay in order, because later ones use the calls and the open order made earlier, and the
 * pauses give the UI time to update.
 */
using Microsoft.Extensions.DependencyInjection;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.ViewModels.CallerId;

namespace Galvotec.Pos.Desktop.Diagnostics;

public sealed partial class ScreenCaptureTour
{
    public async Task RunAsync()
    {
        var nav   = _services.GetRequiredService<INavigator>();
        var shell = _services.GetRequiredService<ShellViewModel>();
        var api   = _services.GetRequiredService<IPosApi>();
        // Klasik and Sade each pick their own prefix, and any other AppLook value falls to the
        // default arm.
        string snapLook = LookChoice.Current switch
        {
            AppLook.Klasik => Cap.gaz.wP(),
            AppLook.Sade   => Cap.gaz.wq(),
            _              => Cap.gaz.wQ(),
        };

        var creds = _services.GetRequiredService<IDeviceCredentialStore>().Current;
        var users = await api.GetLoginUsersAsync(creds);
        // Logs in as the first user the API returns, and First throws if that list is empty.
        var login = await api.PinLoginAsync(new Galvotec.Pos.Contracts.Auth.PinLoginRequest
        {
            DeviceId     = creds.DeviceId,
            DeviceSecret = creds.DeviceSecret,
            UserId       = users.First().Id,
            Pin          = Cap.gaz.aVz(),
        });
        var sess = _services.GetRequiredService<ISessionFlow>();
        await sess.CompleteLoginAsync(login, true);

        await Pause(900);
        Focus(shell);
        await nav.ToFloorAsync();
        await Pause(900);             // masalar yüklensin

        // ---- 1) Çağrı merkezi — arka planda (Ana ekran) ----
        Focus(shell);
        var cc = shell.Calls;
        await api.SendTestCallAsync(new());
        await Pause(900);
        await SnapAsync(snapLook + Cap.gaz.Bcl());

        await api.SendTestCallAsync(new()); await Pause(900);
        // Reads the call selected after the second test call, and the pattern skips both a null
        // selection and a registered caller.
        var last = cc.Selected;
        if (last is { IsRegistered: false })
        {
            last.NewName     = Cap.gaz.BcM();
            last.NewDistrict = Cap.gaz.Bcm();
            last.NewAddress  = Cap.gaz.BcN();
        }
        await Pause(500);
        await SnapAsync(snapLook + Cap.gaz.Bcn());

        // Sipariş aç
        cc.OpenOrderCommand.Execute(null);
        await Pause(1200);
        await SnapAsync(snapLook + Cap.gaz.BcO());
        await api.SendTestCallAsync(new()); await Pause(900);
        await SnapAsync(snapLook + Cap.gaz.Bco());

        // ---- 2) Çağrı merkezi kartı (ödeme ekranından açılır) ----
        await nav.ToFloorAsync(); // (sipariş ekranından çıkış)
        await Pause(600);
        // The payment section runs only if the floor is the current page and some table in any
        // area has an OrderId.
        if (shell.CurrentPage is FloorViewModel f &&
            f.Areas.SelectMany(a => a.Tables).FirstOrDefault(t => t.OrderId != null) is { } tl)
        {
            // OrderId cannot be null here, because the search above only matched tables with a
            // value.
            await nav.ToPaymentAsync(tl.OrderId!.Value, false);
            await Pause(1000);
            Focus(shell);
            await SnapAsync(snapLook + Cap.gaz.BcP());
            cc.OpenCardCommand.Execute(null);
            await Pause(700);
            await SnapAsync(snapLook + Cap.gaz.Bcp());
            // Hızlı kuyruğa işaretle
            cc.QueueAfterPaymentCommand.Execute(null);
            await Pause(400);
            await SnapAsync(snapLook + Cap.gaz.BcQ());
        }

        await nav.ToFloorAsync();
        await Pause(1200);

        // ---- 2b) Bildirim → Çağrı Odağı ----
        foreach (var c in cc.Calls.ToList())
        {
            cc.Selected = c;
            await cc.CloseCommand.ExecuteAsync(null);
        }
        await Pause(600);
        // The first-use hint is acknowledged, if shown, before the missed-calls toggle and its
        // snapshot.
        if (shell.Bell.ShowFirstUseHint) shell.Bell.AcknowledgeHintCommand.Execute(null);
        await cc.ToggleMissedCommand.ExecuteAsync(null);
        await Pause(700);
        await SnapWithPopupsAsync(snapLook + Cap.gaz.Bcq());
        cc.IsMissedOpen = false;   // ana ekranda açık kalmasın
        await nav.ToDeliveryAsync();
        await Pause(900);
        Focus(shell);
        // The dialog task is discarded rather than awaited, so the snapshot below is taken while
        // the dialog is open, and CloseAll then closes it.
        _ = _services.GetRequiredService<IDialogService>().ShowCallerIdSettingsAsync();
        await Pause(900);
        await SnapAsync(snapLook + Cap.gaz.BcR());     // CallerIdSettingsDialog
        _services.GetRequiredService<IDialogService>().CloseAll();
    }
}
