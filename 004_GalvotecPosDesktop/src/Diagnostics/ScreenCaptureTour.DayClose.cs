/*
 * Drives a scripted day-close walkthrough for screenshots: it sets fiscal settings, makes a card
 * payment under a failing fiscal scenario, then steps the cash page through issues, counting, X,
 * Z, bank end-of-day, handover and finally the connections admin section, capturing each state.
 * Demo failure flags on DemoPosApi are set just before the step they affect. Each UI step waits a
 * fixed delay before capturing so the view can settle. If an expected page is not current, the
 * rest of the tour is skipped.
 */
using System.Globalization;
using System.Windows.Automation;
using System.Windows.Controls;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Connections;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Demo;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.ViewModels.Admin;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Input;

namespace Galvotec.Pos.Desktop.Diagnostics;

/// <summary>
/// Her ekran fotoğrafı çıkarılırken sıralı gösterilen demo turu.
/// </summary>
public sealed partial class ScreenCaptureTour
{
    private async Task RunDayCloseTourAsync(IPosApi api, ShellViewModel shell)
    {
        var nav = _services.GetRequiredService<INavigator>();
        _services.GetRequiredService<IDialogService>();
        var demo = _services.GetRequiredService<DemoPosApi>();

        await api.SaveFiscalSettingsAsync(new UpdateFiscalSettingsRequest
        {
            Mode = FiscalMode.Preprint,
            Vendor = UiText.FiscalVendor(),
            Link = FiscalLink.Ecr,
            Host = UiText.FiscalHost(),
            Port = 4567,
        }, UiText.CaptureActorEmail());

        var floor = await api.GetFloorAsync();
        // First throws if no table has this name, and the forced Value throws if that table has no
        // open order.
        var table = floor.Areas.SelectMany(a => a.Tables).First(t => t.Name == UiText.Mk201());
        var order = await api.GetOrderAsync(table.CurrentOrderId!.Value);

        // Fişi basılamamış bir ödeme: gün sonunda "fiş bekliyor" uyarısı çıksın.
        demo.FiscalScenario = DemoFiscalScenario.Failed;
        try
        {
            // Pays the whole order balance by card while the fiscal scenario is Failed; an
            // ApiException is swallowed so the tour continues, and the scenario is reset right
            // after.
            await api.AddPaymentAsync(order.Id, new AddPaymentRequest
            {
                Type = PaymentType.Card,
                Amount = order.Balance,
            }, null, null);
        }
        catch (ApiException)
        {
        }

        demo.FiscalScenario = DemoFiscalScenario.None;

        await nav.ToCashAsync();
        await WaitAsync(900);

        if (shell.CurrentPage is not CashViewModel cash)
        {
            return;
        }

        await CaptureAsync(UiText.ShotCashBeforeDayClose());
        await cash.StartDayCloseCommand.ExecuteAsync(null);
        await WaitAsync(700);
        await CaptureAsync(UiText.ShotDayCloseIssues());

        // Only the first awaiting-receipt issue is resolved, and only if one exists; the later
        // capture is taken either way.
        var awaiting = cash.DayCloseIssues.FirstOrDefault(i => i.Kind == DayCloseIssueKind.AwaitingReceipt);
        if (awaiting is not null)
        {
            await cash.DcPrimaryCommand.ExecuteAsync(awaiting);
        }

        await WaitAsync(600);
        await CaptureAsync(UiText.ShotDayCloseIssueResolved());
        await SyncAsync(api);
        await cash.DcRecheckCommand.ExecuteAsync(null);
        await WaitAsync(600);

        // Sayım: beklenen nakitten 12 eksik.
        var expected = cash.Session?.ExpectedCash ?? 0m;
        foreach (char c in ((int)decimal.Floor(expected) - 12).ToString(CultureInfo.InvariantCulture))
        {
            cash.DcKeypad.PressCommand.Execute(c.ToString());
        }

        cash.DcNote = UiText.DcNoteShortfall();
        await WaitAsync(400);
        await CaptureAsync(UiText.ShotDayCloseCount());

        ((ICommand)cash.DcToggleDenominationsCommand).Execute(null);
        // Each denomination must already exist in Counts, or First throws; these counts total
        // 5614.
        foreach (var (denomination, count) in new[]
        {
            (200m, 20),
            (100m, 9),
            (50m, 7),
            (20m, 12),
            (10m, 8),
            (5m, 6),
            (1m, 14),
        })
        {
            cash.Counts.First(x => x.Denomination == denomination).Count = count;
        }

        await WaitAsync(400);
        await CaptureAsync(UiText.ShotDayCloseDenominations());

        ((ICommand)cash.DcToggleDenominationsCommand).Execute(null);
        cash.DcKeypad.Clear();
        foreach (char c in ((int)decimal.Floor(expected) - 12).ToString(CultureInfo.InvariantCulture))
        {
            cash.DcKeypad.PressCommand.Execute(c.ToString());
        }

        await cash.DcNextCommand.ExecuteAsync(null);
        await WaitAsync(500);
        await CaptureAsync(UiText.ShotDayCloseX());

        // Z raporu bir kez hata versin.
        demo.FailNextZ = true;
        // The command is started but not awaited, so the Z failure can be captured while it is
        // still pending; the dialog is dismissed before awaiting the task.
        var zStep = cash.DcNextCommand.ExecuteAsync(null);
        await WaitAsync(600);
        await CaptureAsync(UiText.ShotDayCloseZFailed());
        await DismissDialogAsync();
        await zStep;
        await WaitAsync(500);
        await CaptureAsync(UiText.ShotDayCloseZDone());

        // Banka gün sonu Z ile birlikte bir kez hata versin.
        demo.FailNextBankEodWithZ = true;
        // As with Z, the step runs while its dialog is dismissed, but the bank failure is captured
        // only after the step completes.
        var bankStep = cash.DcNextCommand.ExecuteAsync(null);
        await WaitAsync(600);
        await DismissDialogAsync();
        await bankStep;
        await WaitAsync(700);
        await CaptureAsync(UiText.ShotBankEodFailed());
        await cash.DcRetryBankEodCommand.ExecuteAsync(null);
        await WaitAsync(400);
        await CaptureAsync(UiText.ShotBankEodRetried());

        // Light theme is applied just for one capture, then Dark is restored.
        _services.GetRequiredService<IThemeService>().Apply(ThemeKind.Light);
        await WaitAsync(500);
        await CaptureAsync(UiText.ShotDayCloseLight());
        _services.GetRequiredService<IThemeService>().Apply(ThemeKind.Dark);

        await cash.DcNextCommand.ExecuteAsync(null);
        await WaitAsync(400);
        ((ICommand)cash.ToggleAdvancedCommand).Execute(null);
        await WaitAsync(300);
        await CaptureAsync(UiText.ShotDayCloseAdvanced());
        ((ICommand)cash.ToggleAdvancedCommand).Execute(null);

        // Devir (teslim-devral).
        var openSession = await api.OpenCashSessionAsync(new OpenCashSessionRequest
        {
            OpeningCash = 500m,
        }, UiText.CaptureActorEmail());
        await SyncAsync(api);

        await nav.ToFloorAsync();
        await WaitAsync(300);
        await nav.ToCashAsync();
        await WaitAsync(800);

        if (shell.CurrentPage is not CashViewModel hoCash)
        {
            return;
        }

        ((ICommand)hoCash.StartHandoverCommand).Execute(null);
        // The capture PIN is typed one character at a time, as key presses.
        foreach (char c in UiText.CapturePin())
        {
            hoCash.HoKeypad.PressCommand.Execute(c.ToString());
        }

        await WaitAsync(400);
        await CaptureAsync(UiText.ShotHandover());
        ((ICommand)hoCash.CancelHandoverCommand).Execute(null);

        // The closing counted total matches the HandoverOpening put in the draft below, so the
        // banner shows 3120 for both.
        await api.CloseCashSessionAsync(openSession.Id, new CloseCashSessionRequest
        {
            CountedTotal = 3120m,
            Note = UiText.DayCloseNote(),
        }, UiText.CaptureActorEmail());

        DayCloseDraft draft = _services.GetRequiredService<DayCloseDraft>();
        draft.HandoverOpening = 3120m;
        draft.HandoverFrom = UiText.HandoverFrom();
        draft.HandoverAt = DateTimeOffset.Now;
        await nav.ToFloorAsync();
        await WaitAsync(300);
        await nav.ToCashAsync();
        await WaitAsync(800);
        await CaptureAsync(UiText.ShotHandoverBanner());
        // The handover data is cleared right after its capture so later pages do not carry it.
        draft.ClearHandover();

        // Bağlantı ayarları: mali cihaz bölümü.
        await nav.ToAdminAsync();
        await WaitAsync(700);

        if (shell.CurrentPage is not AdminViewModel admin
            || admin.Sections.OfType<ConnectionsAdminSection>().FirstOrDefault() is not { } connections)
        {
            return;
        }

        admin.SelectedSection = connections;
        await connections.EnsureLoadedAsync();
        await WaitAsync(800);

        // Layout is flushed before walking the visual tree; if no checkbox has the fiscal
        // automation id, nothing is scrolled and the capture still runs.
        FlushLayout(shell);
        FindVisualChildren<CheckBox>(_window)
            .FirstOrDefault(b => AutomationProperties.GetAutomationId(b) == UiText.FiscalCheckBoxAutomationId())
            ?.BringIntoView();
        await WaitAsync(500);
        await CaptureAsync(UiText.ShotConnections());
    }
}
