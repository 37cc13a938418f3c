/*
 * Signs in with the device credentials and a PIN, then builds an off-screen customer display
 * window driven by its own feed and view model, and saves captures of it at several sizes, media
 * setups and themes. The theme service, the static MotionPolicy flag and the window are shared
 * across every capture. Sign-in runs first, then reduced motion is switched on and the media is
 * prepared, and the captures run inside a try block whose finally undoes the window, theme and
 * motion changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.CustomerDisplay;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Desktop.Diagnostics;

public sealed partial class ScreenCaptureTour
{
    /// <summary>
    /// Captures the customer-display surfaces: the order view at two sizes, a 1024x768 frame,
    /// the idle pages with and without the card video, and a dark-theme frame.
    /// </summary>
    public async Task CaptureAsync()
    {
        // Log in BEFORE reduced motion is up.
        var api = _services.GetRequiredService<IPosApi>();
        // The current credentials supply the device id and secret for both the user-list call and
        // the PIN request.
        var creds = _services.GetRequiredService<IDeviceCredentialStore>().Current;
        var request = new PinLoginRequest
        {
            DeviceId = creds.DeviceId,
            DeviceSecret = creds.DeviceSecret,
            Pin = DesktopInternal.gaz.aVz(),
        };
        var users = await api.GetLoginUsersAsync(creds);
        // First throws InvalidOperationException when no login user has the matching role name,
        // which ends the run before any window, theme or motion state is touched.
        request.UserId = users.First(u => u.RoleName == DesktopInternal.gaz.aPq()).Id;
        var resp = await api.PinLoginAsync(request);
        // Deliberately NOT logged out or closed afterward.
        await _services.GetRequiredService<ISessionFlow>().CompleteLoginAsync(resp, true);

        await PauseAsync(600);
        var theme = _services.GetRequiredService<IThemeService>();
        // Kept so the finally block can put back whichever theme was active before the captures
        // switch it.
        var startingTheme = theme.Current;
        MotionPolicy.ForceReduced = true; // restored in the finally below

        string? menuUrl = null;
        try { menuUrl = (await api.GetQrMenuStatusAsync()).MenuUrl; }
        catch (Exception ex) when (ex is ApiException or InvalidOperationException)
        {
        }

        // Thank-you screen media: a prepared card video plus the bundled library slides
        // that ship next to the binary.
        string mediaDir = Path.Combine(Path.GetTempPath(), DesktopInternal.gaz.BDV());
        // CreateDirectory does nothing when the folder already exists, and WriteAllBytesAsync
        // overwrites the video, so repeated runs reuse the same paths.
        Directory.CreateDirectory(mediaDir);
        string cardVideo = Path.Combine(mediaDir, DesktopInternal.gaz.BDv());
        await File.WriteAllBytesAsync(cardVideo, CardVideoBytes(DesktopInternal.gaz.BDW(), DesktopInternal.gaz.BDw()));

        string library = Path.Combine(AppContext.BaseDirectory, DesktopInternal.gaz.aNy(), DesktopInternal.gaz.aNZ());
        // Slides missing from the install folder are dropped, so the list holds between zero and
        // three entries.
        var files = new[] { DesktopInternal.gaz.BDX(), DesktopInternal.gaz.BDx(), DesktopInternal.gaz.BDY() }
            .Select(n => Path.Combine(library, n)).Where(File.Exists);
        var slides = files.Select(p => new CustomerDisplaySlide(p, false)).ToList();

        var feed = new CustomerDisplayFeed();
        // The decode size matches the largest capture size, 1920x1080.
        var vm = new CustomerDisplayViewModel(feed)
        {
            DecodeWidth = 1920,
            DecodeHeight = 1080,
            Layout = CustomerDisplayLayout.Split,
        };
        vm.SetMedia(DesktopInternal.gaz.BDy(), cardVideo, slides, 8);
        vm.SetThanksQr(menuUrl ?? DesktopInternal.gaz.BDZ(), DesktopInternal.gaz.BDz());
        // The window sits far off the visible desktop, but Show is still needed so it lays out and
        // renders for capture.
        var window = new CustomerDisplayWindow(vm) { Left = -30000, Top = -30000, Width = 1920, Height = 1080, WindowState = WindowState.Normal };
        window.Show();
        var surface = (FrameworkElement)window.Content;

        try
        {
            theme.Apply(ThemeKind.Light);
            foreach (var (w, h) in new[] { (1280, 800), (1920, 1080) })
                await CaptureDisplayAsync(feed, surface, window, $"{w}{DesktopInternal.gaz.BdA()}{h}", w, h);

            await CaptureDisplayAsync(feed, surface, window, DesktopInternal.gaz.Bda(), 1024, 768);
            vm.SetMedia(DesktopInternal.gaz.BDy(), cardVideo, Array.Empty<CustomerDisplaySlide>(), 8);
            feed.Idle();
            // Idle frames go through CaptureSurfaceAsync, using the window background or white
            // when that background is null.
            await CaptureSurfaceAsync(surface, window.Background ?? Brushes.White, DesktopInternal.gaz.BdB(), 1280, 800);
            vm.SetMedia(DesktopInternal.gaz.BDy(), null, Array.Empty<CustomerDisplaySlide>(), 8);
            await CaptureSurfaceAsync(surface, window.Background ?? Brushes.White, DesktopInternal.gaz.Bdb(), 1280, 800);

            theme.Apply(ThemeKind.Dark);
            vm.SetMedia(DesktopInternal.gaz.BDy(), cardVideo, slides, 8);
            // Gives the dark theme and the restored media time to take effect before the capture.
            await PauseAsync(300);
            await CaptureDisplayAsync(feed, surface, window, DesktopInternal.gaz.BdC(), 1280, 800);
        }
        finally
        {
            window.Close();
            theme.Apply(startingTheme);
            MotionPolicy.ForceReduced = false;
        }
    }
}
