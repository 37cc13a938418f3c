/*
 * Drives a scripted screenshot pass over the customer display. It signs in through the API as the
 * first login user whose role name is "Admin", uploads two generated solid-colour images as
 * display media, opens the customer-display admin section and exports that screen. It then hosts a
 * display window bound to a local feed and pushes order, payment, thanks and idle states into that
 * feed. After each state it captures the window into its own folder, at 1920×1080 and then at
 * several landscape and portrait sizes. The login has to finish before the uploads and the admin
 * navigation, and the window is closed even when a capture throws.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.CustomerDisplay;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.CustomerDisplay;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.ViewModels.Admin;
using Galvotec.Pos.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Desktop.Diagnostics;

public sealed partial class ScreenCaptureTour
{
    public async Task RunAsync()
    {
        var api = _services.GetRequiredService<IPosApi>();
        var creds = _services.GetRequiredService<IDeviceCredentialStore>().Current;
        // First throws if no returned user has the role name "Admin", so the tour stops before any
        // capture.
        var userId = (await api.GetLoginUsersAsync(creds, CancellationToken.None)).First(u => u.RoleName == "Admin").Id;
        var pin = new PinLoginRequest { DeviceId = creds.DeviceId, DeviceSecret = creds.DeviceSecret, Pin = "4321", UserId = userId };
        var login = await api.PinLoginAsync(pin, CancellationToken.None);
        // The session is completed before any upload or navigation, so those calls run as the
        // signed-in user.
        await _services.GetRequiredService<ISessionFlow>().CompleteLoginAsync(login, true);
        // The pauses give the UI time to settle before the next step or the export.
        await Pause(800);
        await api.UploadCustomerDisplayMediaAsync(CustomerDisplayMediaKind.Video, new MemoryStream(SolidPng(512, 512, Colors.SeaGreen)), DemoSeed.CustomerDisplayPromoFileName);
        await api.UploadCustomerDisplayMediaAsync(CustomerDisplayMediaKind.Logo, new MemoryStream(SolidPng(1920, 1080, Colors.SteelBlue)), DemoSeed.CustomerDisplayLogoFileName);
        await _services.GetRequiredService<INavigator>().ToAdminSectionAsync<CustomerDisplayAdminSection>();
        await Pause(1200);
        await ExportAsync(DemoSeed.AcenteEkraniFolder);

        var feed = new CustomerDisplayFeed();
        // DecodeWidth matches the 1920-pixel capture width used for most shots.
        var vm = new CustomerDisplayViewModel(feed) { DecodeWidth = 1920 };
        var videoPath = Path.Combine(Path.GetTempPath(), DemoSeed.CustomerDisplayMixtapeFileName);
        await File.WriteAllBytesAsync(videoPath, SolidPng(512, 512, Colors.SeaGreen));
        vm.SetMedia(CustomerDisplayMediaKind.Video, videoPath, Array.Empty<CustomerDisplaySlide>(), 8);
        var displayWindow = new CustomerDisplayWindow(vm);
        // Placing the window at -30000 keeps it out of the visible desktop area while it is still
        // shown and laid out for capture.
        displayWindow.Left = -30000; displayWindow.Top = -30000;
        displayWindow.Width = 1920; displayWindow.Height = 1080;
        displayWindow.WindowState = WindowState.Normal;
        displayWindow.Show();
        var screen = displayWindow.Content as FrameworkElement;
        // Falls back to a white brush when the window has no background set.
        var white = displayWindow.Background ?? Brushes.White;
        try
        {
            await CaptureAsync(screen, white, DemoSeed.GeriBusTourFolder, 1920, 1080);

            var items = RestaurantLines();
            var heading = CustomerDisplayFeed.Heading(OrderType.Restaurant, null, DemoSeed.MasaA1Cagri);
            // ShowOrder is called with the first 1, 2, … items, so the last call passes the whole
            // list, and only that final state is captured after the loop.
            for (var i = 1; i <= items.Count; i++)
            {
                feed.ShowOrder(items.Take(i), 375m, 0m,
                    new CustomerDisplayTotals(375m, 0m, 0m, 0m, 0m, 0m), heading);
            }
            await CaptureAsync(screen, white, DemoSeed.GidiMayskilerFolder, 1920, 1080);

            var packaged = PackageLines();
            var packageHeading = CustomerDisplayFeed.Heading(OrderType.Takeaway, DemoPaketIskontoUserName, null);
            // The loop starts at 20. For a list of 25 lines it shows prefixes of 20 to 25 lines,
            // each subtotal summed from those lines' Total. With fewer than 20 lines it never runs
            // and the previous order stays on the feed.
            for (var i = 20; i <= packaged.Count; i++)
            {
                var ara = packaged.Take(i).Sum(l => l.Total);
                feed.ShowOrder(packaged.Take(i), ara, 0m,
                    new CustomerDisplayTotals(ara, 0m, 0m, 0m, 0m, 0m), packageHeading);
            }
            await CaptureAsync(screen, white, DemoSeed.TapuArsinlerFolder, 1920, 1080);

            var complimentary = DiscountLines();
            var complimentaryTotals = new CustomerDisplayTotals(2440m, 244m, 219.60m, 500m, 0m, 1915.60m);
            // The second argument, 2415.60, is passed as shown and is not taken from the totals
            // object.
            feed.ShowOrder(complimentary, 2415.60m, 244m, complimentaryTotals,
                CustomerDisplayFeed.Heading(OrderType.Takeaway, DemoSeed.UzunAdaOturakciUserName, null));
            await CaptureAsync(screen, white, DemoSeed.KangalOturakciFolder, 1920, 1080);

            // Uses only the first three discount lines, with its own fixed totals.
            var divided = DiscountLines().Take(3).ToList();
            feed.ShowOrder(divided, 1880m, 0m,
                new CustomerDisplayTotals(1880m, 0m, 0m, 0m, 300m, 1580m),
                CustomerDisplayFeed.Heading(OrderType.Takeaway, DemoSeed.UzunAdaOturakciUserName, null));
            await CaptureAsync(screen, white, DemoSeed.MitosOturakciFolder, 1920, 1080);

            feed.ShowOrder(items, 375m, 0m, new CustomerDisplayTotals(375m, 0m, 0m, 0m, 0m, 0m), heading);
            // The values are consistent: 400 − 375 gives the 25 passed as the fourth argument. The
            // card payment below passes 375 and 0.
            feed.ShowPayment(375m, PaymentType.Cash, 400m, 25m, 375m);
            await CaptureAsync(screen, white, DemoSeed.BandropCLUB1Folder, 1920, 1080);

            feed.ShowPayment(375m, PaymentType.CreditCard, 375m, 0m, 375m);
            await CaptureAsync(screen, white, DemoSeed.EkshenCanliyimFolder, 1920, 1080);
            feed.ShowThanks();
            await CaptureAsync(screen, white, DemoSeed.TeslimErICanavboViewFolder, 1920, 1080);
            // Idle is called before the order is rebuilt, so the replayed order starts from an
            // idle feed.
            feed.Idle();
            for (var i = 1; i <= items.Count; i++)
            {
                feed.ShowOrder(items.Take(i), 375m, 0m,
                    new CustomerDisplayTotals(375m, 0m, 0m, 0m, 0m, 0m), heading);
            }
            // The same feed state is captured at two window sizes.
            await CaptureAsync(screen, white, DemoSeed.RoleyNavigasyonKucukDikeyFolder, 1024, 768);
            await CaptureAsync(screen, white, DemoSeed.Ahararlik1366x768Folder, 1366, 768);

            feed.ShowOrder(complimentary, 2415.60m, 244m, complimentaryTotals,
                CustomerDisplayFeed.Heading(OrderType.Takeaway, DemoSeed.UzunAdaOturakciUserName, null));
            await CaptureAsync(screen, white, DemoSeed.DAF1024x768Folder, 1024, 768);
            feed.Idle();
            for (var i = 20; i <= packaged.Count; i++)
            {
                var ara = packaged.Take(i).Sum(l => l.Total);
                feed.ShowOrder(packaged.Take(i), ara, 0m,
                    new CustomerDisplayTotals(ara, 0m, 0m, 0m, 0m, 0m), packageHeading);
            }
            // This capture and the next use portrait sizes, with height greater than width.
            await CaptureAsync(screen, white, DemoSeed.Archer1080x1920Folder, 1080, 1920);

            feed.ShowOrder(complimentary, 2415.60m, 244m, complimentaryTotals,
                CustomerDisplayFeed.Heading(OrderType.Takeaway, DemoSeed.UzunAdaOturakciUserName, null));
            await CaptureAsync(screen, white, DemoSeed.ANG768x1024Folder, 768, 1024);
        }
        finally { displayWindow.Close(); }
    }
}
