/*
 * Walks the main window through a scripted series of dialogs to check how each one fits at several
 * sizes. It logs in with the stored device credentials, seeds reservations and fills a
 * DialogScenarioScope that the scenario methods share. An optional pass resizes the real window
 * and captures screenshots. The main pass then opens each dialog in turn, forces layout of the
 * window content at each entry in DialogSizes, and has CheckDialogFit record findings before
 * WriteDialogFitReport runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Demo;
using Galvotec.Pos.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Desktop.Diagnostics;

public sealed partial class ScreenCaptureTour
{
    private async Task RunDialogTourAsync()
    {
        // The scope's fields must all be set before any scenario delegate runs, because the
        // scenarios are bound to this one instance.
        var scope = new DialogScenarioScope();
        scope.api = _services.GetRequiredService<IPosApi>();
        scope.demo = _services.GetRequiredService<DemoPosApi>();
        scope.dialogs = _services.GetRequiredService<IDialogService>();
        scope.host = _services.GetRequiredService<IDialogHost>();
        var shell = _services.GetRequiredService<ShellViewModel>();
        scope.device = _services.GetRequiredService<IDeviceCredentialStore>().Current;
        scope.demo.EnableAllModules();

        if (IsDialogFitOnly)
        {
            _window.ShowInTaskbar = false;
            // In dialog-fit-only mode the window is moved far off screen and hidden from the
            // taskbar; layout still runs, but nothing flashes on the desktop.
            _window.Left = -32000;
            _window.Top = -32000;
        }

        // First throws if no login user has the wanted role, so the tour stops here instead of
        // running logged out.
        var login = await scope.api.PinLoginAsync(new PinLoginRequest
        {
            DeviceId = scope.device.DeviceId,
            DeviceSecret = scope.device.DeviceSecret,
            Pin = "",
            UserId = (await scope.api.GetLoginUsersAsync(scope.device)).First(u => u.RoleName == "").Id,
        });
        await _services.GetRequiredService<ISessionFlow>().CompleteLoginAsync(login, true);
        // The pause lets the shell react to the completed login before PrepareShell changes it.
        await DelayAsync(900);
        PrepareShell(shell);

        var floor = await scope.api.GetFloorAsync();
        scope.tables = floor.Areas.SelectMany(a => a.Tables).ToList();
        // Only tables that are available and have no reservation qualify; indexing free[0] below
        // throws if the floor has none.
        scope.free = scope.tables.Where(t => t.Status == TableStatus.Available && t.Reservation == null).ToList();
        // The time is captured once so that all seeded reservation times are relative to the same
        // instant.
        scope.now = DateTimeOffset.Now;

        scope.reservation = await scope.api.SaveReservationAsync(null, new ReservationRequest
        {
            TableId = scope.free[0].Id,
            CustomerName = "",
            Phone = "",
            PartySize = 2,
            ReservedFor = scope.now.AddHours(2),
            LockLeadMinutes = 60,
            Note = "",
        });

        // Rounds up to the next half-hour mark, adds one more half hour, then drops the seconds
        // (fractions of a second stay). For example, 14:17:42 gives 30-17+30 = 43 minutes, so
        // 15:00:42, then 15:00:00.
        var firstSlot = scope.now.AddMinutes(30 - scope.now.Minute % 30 + 30).AddSeconds(-scope.now.Second);
        // Seeds 14 reservations without a table, 30 minutes apart, with party sizes cycling 2 to 5
        // and a note on every third one.
        for (var i = 0; i < 14; i++)
        {
            await scope.api.SaveReservationAsync(null, new ReservationRequest
            {
                CustomerName = "" + (i + 1),
                PartySize = 2 + i % 4,
                ReservedFor = firstSlot.AddMinutes(30 * i),
                LockLeadMinutes = 60,
                Note = i % 3 == 0 ? "" : null,
            });
        }

        // Menu may be null, in which case the rich-product scenarios are not added.
        scope.menu = _services.GetRequiredService<IMenuService>().Current;

        var scenarios = new List<(string Name, Func<Task> Show)>
        {
            ("", scope.ShowDialog01Async),
            ("", scope.ShowDialog02Async),
            ("", scope.ShowDialog03Async),
            ("", scope.ShowDialog04Async),
            ("", scope.ShowDialog05Async),
            ("", scope.ShowDialog06Async),
            ("", scope.ShowDialog07Async),
            ("", scope.ShowDialog08Async),
            ("", scope.ShowDialog09Async),
            ("", scope.ShowDialog10Async),
            ("", scope.ShowDialog11Async),
            ("", scope.ShowDialog12Async),
            ("", scope.ShowDialog13Async),
            ("", scope.ShowDialog14Async),
            ("", scope.ShowDialog15Async),
            ("", scope.ShowDialog16Async),
            ("", scope.ShowDialog17Async),
            ("", scope.ShowDialog18Async),
            ("", scope.ShowDialog19Async),
            ("", scope.ShowDialog20Async),
            ("", scope.ShowDialog21Async),
            ("", scope.ShowDialog22Async),
            ("", scope.ShowDialog23Async),
            ("", scope.ShowDialog24Async),
            ("", scope.ShowDialog25Async),
            ("", scope.ShowDialog26Async),
            ("", scope.ShowDialog27Async),
            ("", scope.ShowDialog28Async),
        };

        if (scope.menu != null)
        {
            var richScope = new RichProductScope { scope = scope };
            var products = richScope.scope.menu.Categories.SelectMany(richScope.scope.ProductsOf).ToList();
            // Picks the product with the highest RichnessOf score; ties keep menu order.
            richScope.rich = products.OrderByDescending(richScope.scope.RichnessOf).FirstOrDefault();
            if (richScope.rich != null)
            {
                // Inserting at 4 and then 5 puts both rich-product dialogs, in order, straight
                // after the first four scenarios.
                scenarios.Insert(4, ("", richScope.ShowRichProductDialog1Async));
                scenarios.Insert(5, ("", richScope.ShowRichProductDialog2Async));
            }
        }

        if (IsDialogFitShots)
        {
            // Each filtered scenario is shown and captured at three real window sizes; the window
            // returns to 1366x768 afterwards.
            foreach (var (width, height) in new[] { (1920, 1000), (1366, 768), (1280, 720) })
            {
                await ResizeWindowAsync(width, height);
                foreach (var (name, show) in scenarios.Where(o => o.Name == "" || o.Name == ""))
                {
                    scope.dialogs.CloseAll();
                    await DelayAsync(300);
                    await show();
                    await DelayAsync(900);
                    await CaptureAsync(name + "" + width + "" + height);
                }
            }

            scope.dialogs.CloseAll();
            await DelayAsync(300);
            await ResizeWindowAsync(1366, 768);
        }

        // Without a FrameworkElement as content, no forced layout is possible, so the fit pass and
        // report are skipped.
        if (_window.Content is not FrameworkElement content)
            return;

        foreach (var (name, show) in scenarios)
        {
            scope.dialogs.CloseAll();
            await DelayAsync(250);
            try
            {
                await show();
            }
            catch (Exception ex)
            {
                // A scenario that throws is logged and skipped so the rest of the tour still runs.
                _logger.LogWarning(ex, "", name);
                continue;
            }

            // A timeout only logs; the empty-host check below decides whether the scenario is
            // recorded as missing.
            if (!await WaitForDialogAsync(scope.host, content, 5000))
                _logger.LogWarning("", name);

            if (scope.host.Dialogs.Count == 0)
            {
                _dialogFitFindings.Add((name, "", "", new List<string> { "" }));
                continue;
            }

            foreach (var (width, height, _) in DialogSizes)
            {
                var size = new Size(width, height);
                // Measure and arrange run three times at the same size, so content that changes
                // after an arrange can settle before the fit check.
                for (var pass = 0; pass < 3; pass++)
                {
                    content.Measure(size);
                    content.Arrange(new Rect(size));
                }

                CheckDialogFit(name, content, size);
                // PNGs are saved only when the environment variable matches and an output
                // directory exists.
                if (Environment.GetEnvironmentVariable("") == "" && _outputDirectory != null)
                    SaveElementPng(content, size, Path.Combine(_outputDirectory, name + "" + width + "" + height + ""));
            }
        }

        scope.dialogs.CloseAll();
        await DelayAsync(300);
        // Invalidating the measure lets the content lay out again at the window's real size after
        // the forced sizes.
        content.InvalidateMeasure();
        WriteDialogFitReport();
    }
}
