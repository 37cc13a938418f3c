using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.CustomerDisplay;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.Views;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;

namespace Galvotec.Pos.Desktop.Services.CustomerDisplay;

/// <summary>
/// Owns one second-screen window. It shows or hides the window according to the saved
/// settings and hands the feed to its view-model. While signed in, it fetches the
/// merchant's content (logo, business name, cached photos, image cadence) into
/// <see cref="CustomerDisplayViewModel"/>.
/// </summary>
public sealed class CustomerDisplayService : ICustomerDisplayService
{
    private readonly ICustomerDisplayFeed feed;
    private readonly ISettingsStore settings;
    private readonly ISessionContext session;
    private readonly IPosApi api;
    private readonly IDisplayMonitors monitors;
    private readonly IDialogService dialogs;
    private readonly ILogger log;
    private readonly IUiDispatcher ui;

    private CustomerDisplayWindow? window;
    private CustomerDisplayViewModel? viewModel;

    /// <summary>
    /// Set once the offer to use a newly connected display has been made this run.
    /// </summary>
    private bool offeredThisSession;

    /// <summary>
    /// The main window whose move, state, size and DPI events are currently subscribed.
    /// </summary>
    private Window? trackedApp;

    /// <summary>
    /// True while a <see cref="System.Windows.Threading.DispatcherPriority.Background"/>
    /// re-place is already queued, so a flurry of move/resize events collapses into one.
    /// </summary>
    private bool placementQueued;

    /// <summary>
    /// Serializes <see cref="RefreshMediaAsync"/>, so the cache sweep of one refresh
    /// cannot delete files that another refresh has just handed to the display.
    /// </summary>
    private readonly SemaphoreSlim applyGate = new(1, 1);

    public CustomerDisplayService(
        ICustomerDisplayFeed feed,
        ISettingsStore settings,
        ISessionContext session,
        IPosApi api,
        IDisplayMonitors monitors,
        IDialogService dialogs,
        ILogger<CustomerDisplayService>? log = null,
        IUiDispatcher? ui = null)
    {
        this.feed = feed;
        this.settings = settings;
        this.session = session;
        this.api = api;
        this.monitors = monitors;
        this.dialogs = dialogs;
        this.log = log ?? NullLogger<CustomerDisplayService>.Instance;
        this.ui = ui ?? (Application.Current is { } the
            ? new WpfUiDispatcher(the.Dispatcher)
            : new ImmediateUiDispatcher());

        settings.Changed += OnSettingsChanged;
        session.Changed += OnSessionChanged;
        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
    }

    /// <summary>
    /// After a resume the displays may still be waking up, so the window is placed at
    /// once and again a little later.
    /// </summary>
    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs args)
    {
        if (args.Mode == PowerModes.Resume)
        {
            ui.Post(() => _ = RunLoggedAsync(ReplaceAfterResumeAsync, CustomerDisplayStrings.ResumeRefreshFailed));
        }
    }

    private void OnSettingsChanged(object? sender, EventArgs e) => RequestApply();

    private void OnSessionChanged(object? sender, EventArgs e) => RequestApply();

    /// <summary>
    /// A display was plugged, unplugged, or rearranged: re-place the window right away,
    /// or offer to use the new display when the customer screen is off.
    /// </summary>
    private void OnDisplaySettingsChanged(object? sender, EventArgs e) =>
        ui.Post(() => _ = RunLoggedAsync(OnDisplaysChangedAsync, CustomerDisplayStrings.FailurePlacement));

    private void RequestApply() =>
        _ = RunLoggedAsync(ApplyAsync, CustomerDisplayStrings.FailureApply);

    private void OnMisplaced() => Place();

    public bool IsOpen => window is not null;

    /// <summary>
    /// Where downloaded customer-display media is cached:
    /// <c>%LOCALAPPDATA%\Galvotec\RuPosDesktopClient\CustomerDisplay\</c>.
    /// </summary>
    public static string CacheDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Galvotec",
        "RuPosDesktopClient",
        "CustomerDisplay");

    /// <summary>
    /// Monitors the customer screen may take over: those that are not, and do not
    /// overlap, a POS monitor. The primary stands in as the POS monitor only when none
    /// of the given POS monitors is present.
    /// </summary>
    public static IReadOnlyList<DisplayMonitor> Eligible(
        IReadOnlyList<DisplayMonitor> monitors,
        IReadOnlyCollection<string>? posMonitors = null)
    {
        var pos = monitors
            .Where(m => posMonitors?.Contains(m.DeviceName, StringComparer.OrdinalIgnoreCase) == true)
            .ToList();
        // With no POS monitor known, the primary is treated as the till's screen, so the customer
        // screen never lands on the primary by default.
        if (pos.Count == 0 && monitors.FirstOrDefault(m => m.IsPrimary) is { } primary)
        {
            pos.Add(primary);
        }

        // Both identity and overlap exclude a monitor, so a mirrored or overlapping display
        // sharing the till's area is never chosen.
        return monitors
            .Where(m => !pos.Any(p => ReferenceEquals(m, p) || m.Overlaps(p)))
            .ToList();
    }

    /// <summary>
    /// The monitor to put the screen on: the saved one if still present, otherwise the
    /// first eligible one (<see cref="Eligible"/>). Null when none qualify.
    /// </summary>
    public static DisplayMonitor? Pick(
        IReadOnlyList<DisplayMonitor> monitors,
        string? preferred,
        IReadOnlyCollection<string>? posMonitors = null) =>
        PickSaved(monitors, null, preferred, posMonitors);

    /// <summary>
    /// Identity-first variant: match the saved monitor id before the display-name fallback.
    /// </summary>
    public static DisplayMonitor? PickSaved(
        IReadOnlyList<DisplayMonitor> monitors,
        string? preferredId,
        string? preferredName,
        IReadOnlyCollection<string>? posMonitors = null)
    {
        var eligible = Eligible(monitors, posMonitors);
        // With no saved match, the first eligible monitor in list order is used. The result is
        // null when the eligible list is empty.
        return MonitorIdentity.Find(eligible, preferredId, preferredName) ?? eligible.FirstOrDefault();
    }

    /// <inheritdoc />
    public Task ApplyAsync()
    {
        if (ui.CheckAccess())
        {
            return ApplyOnUiAsync();
        }

        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Off the UI thread the work is posted to the dispatcher and this task completes when it
        // finishes. RunContinuationsAsynchronously keeps the caller's continuation from running
        // inline on the UI thread inside TrySetResult.
        ui.Post(async () =>
        {
            try
            {
                await ApplyOnUiAsync();
                done.TrySetResult();
            }
            catch (Exception ex)
            {
                // A failure is carried back to the awaiting caller instead of escaping the posted
                // delegate.
                done.TrySetException(ex);
            }
        });
        return done.Task;
    }

    private async Task ApplyOnUiAsync()
    {
        // Media is fetched only when a window is actually open and placed, because there is
        // nowhere to show it otherwise.
        if (!Place())
        {
            return;
        }

        if (session.IsAuthenticated)
        {
            await RefreshMediaAsync();
        }
    }

    /// <summary>
    /// Shows the window on the chosen monitor, or closes it when the screen is off or no
    /// monitor qualifies. Returns whether the window is open and placed.
    /// </summary>
    private bool Place()
    {
        // The main window may have changed since the last call, so the subscription is checked on
        // every placement.
        WireMainWindow();

        var current = settings.Current;
        // A disabled screen resolves to no target, which closes the window below.
        var target = current.CustomerDisplayEnabled
            ? PickSaved(monitors.List(), current.CustomerDisplayMonitorId, current.CustomerDisplayMonitor, monitors.PosMonitors())
            : null;

        if (target is null)
        {
            Close();
            return false;
        }

        if (window is null)
        {
            // The view-model is created together with its window and disposed together with it in
            // Close.
            viewModel = new CustomerDisplayViewModel(feed);
            var created = new CustomerDisplayWindow(viewModel);
            created.Misplaced += OnMisplaced;
            created.Closed += (_, _) =>
            {
                // A stale Closed from a window that has already been replaced must not clear the
                // newer window and view-model.
                if (ReferenceEquals(window, created))
                {
                    window = null;
                    viewModel = null;
                }
            };
            window = created;
        }

        if (viewModel is { } vm)
        {
            vm.ImageFill = current.CustomerDisplayImageFill;
            vm.Layout = CustomerDisplayLayouts.Resolve(current);
        }

        // Placement runs before the first Show, so the window does not flash on the wrong monitor.
        if (!window.PlaceOn(target))
        {
            Close();
            return false;
        }

        // The window may not have been shown yet (first placement, or after it was closed).
        if (!window.IsVisible)
        {
            window.Show();
        }

        // Verify that the window really ended up on the chosen monitor.
        if (!window.EnsurePlaced())
        {
            Close();
            return false;
        }

        return true;
    }

    private void Close()
    {
        window?.Close();
        viewModel?.Dispose();
        window = null;
        viewModel = null;
    }

    /// <summary>
    /// Subscribes to the current main window's move, state, size and DPI changes so the
    /// customer display can be re-placed when the POS window changes.
    /// </summary>
    private void WireMainWindow()
    {
        var shell = System.Windows.Application.Current?.MainWindow;
        // The customer window itself must never be tracked, because its own moves would then
        // trigger re-placement in a loop.
        if (shell is null || shell is CustomerDisplayWindow || ReferenceEquals(shell, trackedApp))
        {
            return;
        }

        // Unhook from the previous main window first so only one window drives the
        // customer display.
        if (trackedApp is not null)
        {
            trackedApp.LocationChanged -= OnMainWindowEvent;
            trackedApp.StateChanged -= OnMainWindowEvent;
            trackedApp.SizeChanged -= OnMainWindowEvent;
            trackedApp.DpiChanged -= OnMainWindowEvent;
        }

        trackedApp = shell;
        shell.LocationChanged += OnMainWindowEvent;
        shell.StateChanged += OnMainWindowEvent;
        shell.SizeChanged += OnMainWindowEvent;
        shell.DpiChanged += OnMainWindowEvent;
    }

    /// <summary>Queue one low-priority re-place for the burst of events a window move or resize fires.</summary>
    private void OnMainWindowEvent(object? sender, EventArgs e)
    {
        // Only one re-place is queued at a time. The flag is cleared when the queued call runs, so
        // later events queue again.
        if (placementQueued)
        {
            return;
        }

        placementQueued = true;
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(
            DispatcherPriority.Background,
            new Action(OnPlacementIdle));
    }

    private void OnPlacementIdle()
    {
        placementQueued = false;

        if (!settings.Current.CustomerDisplayEnabled)
        {
            return;
        }

        // A window that is not open yet goes through the full apply, so media is loaded as well as
        // placed.
        if (window is null)
        {
            RequestApply();
            return;
        }

        Place();
    }

    private async Task ReplaceAfterResumeAsync()
    {
        if (!settings.Current.CustomerDisplayEnabled)
        {
            return;
        }

        Place();
        // The second placement catches displays that only come back after the resume event has
        // fired.
        await Task.Delay(TimeSpan.FromSeconds(3));
        Place();
    }

    private async Task RunLoggedAsync(Func<Task> work, string failure)
    {
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            // Work started with a discarded task has no awaiting caller, so exceptions are logged
            // here instead of being lost.
            log.LogWarning(ex, CustomerDisplayStrings.LogShellReassertFailed, failure);
        }
    }

    /// <inheritdoc />
    public async Task<bool> SwapScreensAsync()
    {
        var plan = ShellPlacement.SwapPlan(monitors.List(), monitors.PosHomeMonitor());
        if (plan is null)
        {
            return false;
        }

        var pos = plan.Value.Item1;
        var customer = plan.Value.Item2;

        // The POS monitor name is saved alongside only when the monitor has an id.
        await settings.SaveAsync(settings.Current with
        {
            PosMonitorId = pos.DeviceId,
            PosMonitorName = pos.DeviceId is null ? null : pos.DeviceName,
            CustomerDisplayMonitorId = customer.DeviceId,
            CustomerDisplayMonitor = customer.DeviceName
        });

        // Settings are saved before the move, so a failed move still leaves the new assignment
        // recorded.
        if (!monitors.MovePosWindowTo(pos))
        {
            return false;
        }

        // The customer screen is placed again against the newly saved monitor.
        Place();
        return true;
    }

    /// <inheritdoc />
    public async Task RefreshMediaAsync()
    {
        // Only one refresh runs at a time, because callers can arrive from settings, session and
        // display events together.
        await applyGate.WaitAsync();
        try
        {
            await RefreshMediaGatedAsync();
        }
        finally
        {
            applyGate.Release();
        }
    }

    private async Task RefreshMediaGatedAsync()
    {
        // There is no window to fill, or no session to fetch with, so nothing is fetched.
        if (viewModel is null || !session.IsAuthenticated)
        {
            return;
        }

        try
        {
            var config = await api.GetCustomerDisplayAsync();
            // The directory is created on every pass, because it may be missing the first time or
            // may have been removed.
            Directory.CreateDirectory(CacheDirectory);

            string? logoPath = null;
            var slides = new List<CustomerDisplaySlide>();
            foreach (var item in config.Media.OrderBy(m => m.Order))
            {
                try
                {
                    var path = Path.Combine(CacheDirectory, item.Id.ToString("N") + CustomerDisplayMediaFiles.ExtensionFor(item.ContentType));
                    // A file counts as cached only when its length equals the advertised size. A
                    // truncated or replaced asset of another size is fetched again.
                    var cached = File.Exists(path) && new FileInfo(path).Length == item.SizeBytes;
                    if (!cached)
                    {
                        var bytes = await api.GetCustomerDisplayMediaAsync(item.Id);
                        if (bytes is null)
                        {
                            // A missing asset is skipped, so it neither becomes the logo nor a
                            // slide.
                            continue;
                        }

                        // Write to a staging file and swap it in whole, so the display
                        // never reads a half-written image.
                        var staging = path + CustomerDisplayMedia.StagingSuffix;
                        await File.WriteAllBytesAsync(staging, bytes);
                        // The move overwrites the target in one step. A reader sees either the old
                        // file or the complete new one.
                        File.Move(staging, path, overwrite: true);
                    }

                    if (item.Kind == CustomerDisplayMediaKind.Logo)
                    {
                        logoPath = path;
                    }
                    else
                    {
                        slides.Add(new CustomerDisplaySlide(path, IsVideo: item.Kind == CustomerDisplayMediaKind.Video));
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                    or HttpRequestException or ApiException or TimeoutException)
                {
                    // One unreachable asset must not drop the whole content pass.
                    log.LogWarning(ex, CustomerDisplayStrings.LogMediaCacheSkipped, item.Id);
                }
            }

            // Every id in the configuration is kept, including items whose download failed this
            // pass, so an older cached copy survives. The sweep runs under applyGate, so it cannot
            // delete a file a concurrent refresh has just handed to the view-model.
            SweepCache(config.Media.Select(m => m.Id.ToString("N")).ToHashSet());

            // Without uploaded slides a split layout shows the fallback slides instead.
            var splitSlides = CustomerDisplayLayouts.Resolve(settings.Current) == CustomerDisplayLayout.Split;
            var fallback = await CustomerDisplayFallbackMedia.LoadAsync(
                api, session, CacheDirectory, wantSlides: splitSlides && slides.Count == 0, log);
            // An uploaded logo wins, and the fallback logo fills in only when none was cached.
            logoPath ??= fallback.LogoPath;

            if (slides.Count == 0 && splitSlides)
            {
                slides.AddRange(fallback.Slides);
            }

            // The view-model may have been closed and cleared while the downloads were awaited, so
            // it is read again here.
            viewModel?.SetMedia(config.BusinessName, logoPath, slides, config.ImageSeconds);
            viewModel?.SetThanksQr(fallback.QrUrl, CustomerDisplayStrings.ThanksQrLabel);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            log.LogWarning(ex, CustomerDisplayStrings.LogMediaRefreshFailed);
        }
    }

    /// <summary>
    /// Deletes cached files that no media item uses any more; fallback files are kept.
    /// </summary>
    private static void SweepCache(HashSet<string> keep)
    {
        foreach (var file in Directory.EnumerateFiles(CacheDirectory))
        {
            if (keep.Contains(Path.GetFileNameWithoutExtension(file))
                || CustomerDisplayFallbackMedia.IsFallbackFile(Path.GetFileName(file)))
            {
                continue;
            }

            try
            {
                File.Delete(file);
            }
            catch (IOException)
            {
                // The file is still in use; the next content pass sweeps it.
            }
            catch (UnauthorizedAccessException)
            {
                // Same answer: the next content pass sweeps it.
            }
        }
    }

    /// <summary>
    /// The display setup changed. An enabled customer screen is simply re-applied;
    /// otherwise, once per run, the user may be offered to use a connected display.
    /// </summary>
    private async Task OnDisplaysChangedAsync()
    {
        var current = settings.Current;
        var list = monitors.List();
        // An enabled screen is only re-placed. The connect offer is reserved for a disabled
        // screen.
        if (current.CustomerDisplayEnabled)
        {
            await ApplyAsync();
            return;
        }

        // The offer needs a second display and the device-manage permission, and it is made at
        // most once per run.
        if (offeredThisSession
            || list.Count < 2
            || !session.Has(Permission.ManageSettings))
        {
            return;
        }

        // The flag is set before the dialog, so a display change that arrives while the dialog is
        // open cannot offer again.
        offeredThisSession = true;
        // No saved monitor is passed, so the offer names the first eligible display.
        var target = Pick(list, null, monitors.PosMonitors());
        if (target is null)
        {
            return;
        }

        var answer = await dialogs.ConfirmAsync(
            CustomerDisplayStrings.ConnectedCaption,
            target.Title + CustomerDisplayStrings.ConnectedMessage,
            okText: CustomerDisplayStrings.ConnectedConfirm,
            cancelText: Galvotec.Pos.Desktop.Resources.Strings.Common_Cancel,
            danger: false);
        if (!answer)
        {
            return;
        }

        // The save raises settings.Changed, which applies and shows the screen.
        await settings.SaveAsync(settings.Current with
        {
            CustomerDisplayEnabled = true,
            CustomerDisplayMonitorId = target.DeviceId,
            CustomerDisplayMonitor = target.DeviceName,
            CustomerDisplayLayout = CustomerDisplayLayouts.Resolve(settings.Current)
        });
    }
}
