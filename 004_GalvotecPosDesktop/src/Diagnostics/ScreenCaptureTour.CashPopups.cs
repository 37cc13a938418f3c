/*
 * Drives a scripted visit to the cash page and saves PNG screenshots of it. CaptureCashPopupsAsync
 * turns sound off, logs in with a PIN for a user picked by role name, and opens the cash page in
 * the light theme at 1366 by 768. It then opens the reports menu and the owner draw panel,
 * capturing each one and closing it again. CaptureWindowAsync forces the window content to lay out
 * at _captureSize, renders the background and the content into one bitmap, and writes it to
 * _outputDirectory. CaptureWithPopupsAsync does the same and also saves each open popup on its
 * own. Delays between steps let bindings and layout settle.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Sound;
using Galvotec.Pos.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Desktop.Diagnostics;

/// <summary>
/// Wizualne okrążenie po UI — dla każdego ekranu zrzut całego okna
/// oraz otwartych popupów.
/// </summary>
public sealed partial class ScreenCaptureTour
{
    public async Task CaptureCashPopupsAsync()
    {
        var soundStore = _services.GetRequiredService<ISoundSettingsStore>();
        // Saves a copy of the current sound settings with only Enabled changed to false, because
        // the record expression keeps every other value.
        soundStore.Save(soundStore.Current with { Enabled = false });
        var api = _services.GetRequiredService<IPosApi>();
        var credentials = _services.GetRequiredService<IDeviceCredentialStore>().Current;

        var request = new PinLoginRequest
        {
            DeviceId = credentials.DeviceId,
            DeviceSecret = credentials.DeviceSecret,
            Pin = baa.gaz.aVz(),
        };
        var users = await api.GetLoginUsersAsync(credentials);
        // First throws InvalidOperationException when no login user has the matching role name, so
        // the tour ends before any login attempt.
        request.UserId = users.First(u => u.RoleName == baa.gaz.aPq()).Id;
        var login = await api.PinLoginAsync(request);

        await _services.GetRequiredService<ISessionFlow>().CompleteLoginAsync(login, rememberLogin: true);
        // The 900 ms wait lets the shell react to the new session before it is read.
        await DelayAsync(900);
        var shell = _services.GetRequiredService<ShellViewModel>();

        PrepareShellForCapture(shell);
        _services.GetRequiredService<IThemeService>().Apply(ThemeKind.Light);
        await ResizeAsync(1366d, 768d);
        await _services.GetRequiredService<INavigator>().ToCashAsync();
        await DelayAsync(1200);

        // If navigation did not end on a CashViewModel, the tour returns without writing any file.
        if (shell.CurrentPage is not CashViewModel cash)
        {
            return;
        }

        await CaptureWindowAsync(baa.gaz.BcT());
        // The 500 ms delay gives the menu popup time to open before CaptureWithPopupsAsync looks
        // for open popups.
        cash.IsReportsMenuOpen = true;
        await DelayAsync(500);
        await CaptureWithPopupsAsync(baa.gaz.Bct());
        cash.IsReportsMenuOpen = false;
        await DelayAsync(300);

        // The amount is set before the panel opens, so it is captured with a value already in
        // place.
        cash.OwnerAmount = 1000m;
        cash.IsOwnerDrawOpen = true;
        await DelayAsync(500);
        await CaptureWindowAsync(baa.gaz.BcU());
        cash.IsOwnerDrawOpen = false;
        await DelayAsync(300);
    }

    private async Task CapturePageAsync(ShellViewModel shell, string name)
    {
        // The layout is refreshed and given 300 ms to settle before a plain window capture.
        RefreshLayout(shell);
        await DelayAsync(300);
        await CaptureWindowAsync(name);
    }

    private async Task CaptureWindowAsync(string name)
    {
        // Nothing is written when no output directory is set or when the window content is not a
        // FrameworkElement.
        if (_outputDirectory == null || ((ContentControl)_window).Content is not FrameworkElement content)
        {
            return;
        }

        // The int casts drop any fraction, so a width of 1366.7 gives 1366 pixels.
        int width = (int)_captureSize.Width;
        int height = (int)_captureSize.Height;
        // A maximized or minimized window is set back to Normal and given 300 ms before its size
        // is compared below.
        if (_window.WindowState != WindowState.Normal)
        {
            _window.WindowState = WindowState.Normal;
            await DelayAsync(300);
        }
        // Differences of up to 1 unit are ignored, so an ActualWidth of 1365.5 against 1366 causes
        // no resize.
        if (Math.Abs(content.ActualWidth - _captureSize.Width) > 1d || Math.Abs(content.ActualHeight - _captureSize.Height) > 1d)
        {
            await ResizeAsync(_captureSize.Width, _captureSize.Height);
        }

        content.UpdateLayout();
        // Yielding at Render priority lets queued layout and render work run before the forced
        // Measure and Arrange.
        await Dispatcher.Yield(DispatcherPriority.Render);
        content.Measure(_captureSize);
        content.Arrange(new Rect(_captureSize));
        RecordLayout(name, content);

        // The bitmap size comes from _captureSize, not from the live window, so every screen shot has the
        // same dimensions whatever the monitor or the prior window state.
        var bitmap = new RenderTargetBitmap(width, height, 96d, 96d, PixelFormats.Pbgra32);
        // The background is drawn first and the content on top, so transparent areas show the
        // window brush, or white when there is none.
        var background = new DrawingVisual();
        using (DrawingContext context = background.RenderOpen())
        {
            context.DrawRectangle(_window.Background ?? Brushes.White, null, new Rect(_captureSize));
        }
        bitmap.Render(background);
        bitmap.Render(content);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        string path = Path.Combine(_outputDirectory, name + baa.gaz.Uw());
        using (FileStream destination = File.Create(path))
        {
            encoder.Save(destination);
        }
        // The forced Measure and Arrange against _captureSize are dropped here so the window lays itself
        // out again at its real size.
        content.InvalidateMeasure();
        _logger.LogInformation(baa.gaz.Bcr(), path);
    }

    private async Task CaptureWithPopupsAsync(string name)
    {
        await CaptureWindowAsync(name);
        // Only open popups whose child is a FrameworkElement are kept, and they are collected into
        // a list before the loop starts.
        var popups = FindVisualChildren<Popup>(_window).Where(p => p.IsOpen && p.Child is FrameworkElement).ToList();
        foreach (Popup popup in popups)
        {
            var content = (FrameworkElement)popup.Child;
            content.UpdateLayout();
            RecordLayout(name + baa.gaz.BcS(), content, content);
            // Layout is recorded even when no file is written. A width under 1 is skipped because
            // the bitmap needs at least one pixel.
            if (_outputDirectory == null || content.ActualWidth < 1.0)
            {
                continue;
            }

            // Sizes are rounded up, so a popup of 180.2 by 41.6 gives a 181 by 42 bitmap and no
            // edge pixels are cut off.
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(content.ActualWidth), (int)Math.Ceiling(content.ActualHeight), 96.0, 96.0, PixelFormats.Pbgra32);
            bitmap.Render(content);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using FileStream destination = File.Create(Path.Combine(_outputDirectory, name + baa.gaz.Bcs()));
            encoder.Save(destination);
        }
    }
}
