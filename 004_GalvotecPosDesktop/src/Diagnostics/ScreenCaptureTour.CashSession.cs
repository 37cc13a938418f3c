/*
 * Walks the cash screens through a scripted sequence and takes a named capture after each step. It
 * first visits the floor page, then the cash page, and runs the rest only if the shell's current
 * page is a CashViewModel. Along the way it fills a denomination count and opens close, approval,
 * end-of-day and report views. It also closes the session and saves fiscal settings through the
 * API. Each step is followed by a Settle call before the next Shot, so the capture names follow
 * the order of the steps.
 */
using System.Windows;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Desktop.Diagnostics;

/// <summary>
/// In-app visual tour capture — drives the real WPF cash screens
/// and snapshots a screenshot after each step.
/// </summary>
public sealed partial class ScreenCaptureTour
{
    public async Task RunAsync(ShellViewModel shell, IApiClient api)
    {
        var nav = _services.GetRequiredService<INavigator>();
        var dialogs = _services.GetRequiredService<IDialogService>();
        await nav.ToFloorAsync();
        await Settle(900);
        await Shot("00-floor-read");
        await nav.ToCashAsync();
        await Settle(900);

        // If navigation did not land on the cash view model, only the floor capture is taken.
        if (shell.CurrentPage is CashViewModel cash)
        {
            await Shot("01-cash");
            cash.StartCountCommand.Execute(null);
            await Settle(400);
            await Shot("02-counting");
            // Fills fixed counts, totalling 200×6 + 100×9 + 50×7 + 20×12 + 10×8 + 5×6 + 1×14 =
            // 2814. First throws if any of these denominations is missing from Counts.
            foreach (var (d, n) in new[] { (200m, 6), (100m, 9), (50m, 7), (20m, 12), (10m, 8), (5m, 6), (1m, 14) })
            {
                cash.Counts.First(c => c.Denomination == d).Count = n;
            }
            await Settle(300);
            await Shot("03-count");
            // The command's task is discarded rather than awaited, so the capture is taken while
            // it is still pending. The CloseAll that follows dismisses whatever it left open, and
            // later discarded calls use the same pattern.
            _ = cash.CloseSessionCommand.ExecuteAsync(null);
            await Settle(600);
            await Shot("04-count-filled");
            dialogs.CloseAll();
            await Settle(300);
            _ = dialogs.RequestApprovalAsync(Permission.CasaKapat, Strings.Cash_CloseTitle);
            await Settle(600);
            await Shot("05-read-readonly");
            dialogs.CloseAll();
            await Settle(300);
            _ = cash.StartEndOfDayCommand.ExecuteAsync(null);
            await Settle(900);
            await Shot("06-close-pin-sheet");
            _ = cash.CloseDayCommand.ExecuteAsync(null);
            await Settle(600);
            await Shot("06b-endofday-partial");
            dialogs.CloseAll();
            await Settle(300);
            cash.CancelEndOfDayCommand.Execute(null);
            // Uses the Settle overload that takes the API client instead of a fixed number.
            await Settle(api);
            await cash.StartEndOfDayCommand.ExecuteAsync(null);
            await Settle(400);
            _ = cash.CloseDayCommand.ExecuteAsync(null);
            await Settle(600);
            await Shot("07-closed");
            dialogs.CloseAll();
            await Settle(300);
            cash.CancelEndOfDayCommand.Execute(null);
            await cash.LoadXReportCommand.ExecuteAsync(null);
            await Settle(600);
            await Shot("07b-zreport");
            cash.CloseXReportCommand.Execute(null);
            var closed = await api.CloseCashSessionAsync(cash.Session.Id,
                new() { Counts = cash.Counts.Where(c => c.Count > 0).Select(c => new Galvotec.Pos.Contracts.Cash.CashCountDto { Denomination = c.Denomination, Count = c.Count }).ToList() },
                "screen-capture-tour", default);
            await cash.LoadCommand.ExecuteAsync(null);
            // Set after LoadCommand finishes, so the displayed result is the one returned by the
            // call above.
            cash.CloseResult = closed;
            await Settle(500);
            await Shot("08-day-end");
            // Saves fiscal settings in DirectDevice mode over Http on port 4567 before the second
            // end-of-day run, so captures 09 onward are taken after this change.
            await api.SaveFiscalSettingsAsync(new Galvotec.Pos.Contracts.Connections.UpdateFiscalSettingsRequest
            {
                Mode = Galvotec.Pos.Contracts.Connections.FiscalMode.DirectDevice,
                Vendor = FD.Printing.FiscalPrinting.Gmp3(),
                Link = Galvotec.Pos.Contracts.Connections.FiscalLink.Http,
                Host = FD.Printing.FiscalPrinting.DevHost(),
                Port = 4567,
            }, "screen-capture-tour", default);
            await cash.StartEndOfDayCommand.ExecuteAsync(null);
            await Settle(600);
            await Shot("09-day-end-pin");
            cash.CloseXReportCommand.Execute(null);
            await Settle(400);
            await Shot("09b-xreport-masada");
            _ = cash.CloseDayCommand.ExecuteAsync(null);
            await Settle(600);
            await Shot("09c-report");
            dialogs.CloseAll();
            await Settle(300);
            cash.CancelEndOfDayCommand.Execute(null);
        }
    }
}
