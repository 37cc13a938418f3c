/*
 * Starts the point-of-sale desktop process: it parses command-line options, settles which process
 * owns the single-instance mutex, fixes the Turkish culture, then builds and starts a generic host
 * whose services drive the rest of startup before showing the shell window. The order matters:
 * crash handlers and the file logger come before the host, settings load before render and theme
 * choices, and the theme is applied before the first window. OnExit tears down roughly in reverse,
 * releasing the file logger and mutex last. The three crash handlers share the logger and reporter
 * fields, which stay null until startup reaches them, so each handler null-checks them.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Views;
using Galvotec.Pos.Desktop.Services.Update;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.CustomerDisplay;
using Galvotec.Pos.Desktop.Services.Licensing;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Licensing.Tamper;
using Microsoft.Extensions.Hosting;
using Galvotec.Pos.Desktop.Diagnostics;
using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Windows.Markup;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Desktop;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Built and started in OnStartup, then stopped with a five-second budget and disposed in
    /// OnExit.
    /// </summary>
    private IHost? _host;
    /// <summary>
    /// Created before the host and added to its logging builder, but disposed by App itself, both
    /// in OnExit and in the CLR crash handler.
    /// </summary>
    private FileLoggerProvider? _fileLog;
    /// <summary>
    /// Null until the host is built, so anything that fails earlier skips logging instead of
    /// throwing.
    /// </summary>
    private ILogger? _log;
    private IdleMonitor? _idle;
    /// <summary>
    /// Set only when this process acquires the mutex.
    /// </summary>
    private SingleInstance? _single;
    private ClientErrorReporter? _reporter;
    private PaintStormGuard? _paintGuard;

    /// <summary>Runs inside AppDomain before WPF shows first window.</summary>
    static App()
    {
        // Running in the static constructor puts this before any instance code; the outcome is
        // logged later through DllSearchHardening.Applied.
        DllSearchHardening.Apply();
    }

    /// <summary>
    /// Because this is async void, an exception thrown after an await is rethrown on the dispatcher
    /// and lands in OnDispatcherUnhandledException.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        // Touch the startup clock before anything else.
        _ = StartupMetrics.ElapsedSinceMainMs;
        base.OnStartup(e);

        var options = StartupOptions.Parse(e.Args);

        // Single-instance guard: wait for a just-closed instance to release the mutex.
        if (SingleInstance.WaitFor(options) is { } mutexWait)
        {
            // Reached only when WaitFor returns a wait duration; a null result skips the guard
            // entirely and no mutex is held.
            var claim = new SingleInstance(AppInstance.MutexName, AppInstance.ActivationEventName);
            // There are three outcomes: the mutex is acquired; Failed is set, meaning the hand-off
            // broke rather than another process holding it; or another instance owns it.
            if (claim.TryAcquire(mutexWait))
            {
                // Acquired via the single-instance mutex — becoming the app instance.
                _single = claim;
                // The lambda reads MainWindow when the signal arrives, not now, since MainWindow
                // is still unset at this point.
                claim.StartActivationListener(() =>
                    // Off-thread signal → must raise on the UI dispatcher.
                    Dispatcher.BeginInvoke(
                        () => WindowActivator.BringToFront(MainWindow)));
            }
            else if (claim.Failed)
            {
                // Mutex hand-off failed (not contention). Continue unguarded.
                claim.Dispose();
            }
            else
            {
                // Another instance is running → hand it the request and exit.
                claim.SignalExisting();
                claim.Dispose();
                // Shutdown does not stop this method, so the return is needed to keep the rest of
                // startup from running.
                Shutdown(0);
                return;
            }
        }

        if (options.Demo)
        {
            // Capture, measure and frame-stats demo runs redirect AppPaths.Root to a temporary
            // folder before anything else reads the paths.
            if (options.CaptureDirectory is not null || options.Measure || options.FrameStats is not null)
            {
                AppPaths.Root = Path.Combine(Path.GetTempPath(), "Kod16PosDesktop-measure");
            }
        }

        // Bootstrap culture before first frame.
        var ci = CultureInfo.GetCultureInfo(AppCulture.Tr);
        // The defaults cover threads created later; the current thread is set separately because
        // the defaults do not change threads that already exist.
        CultureInfo.DefaultThreadCurrentCulture = ci;
        CultureInfo.DefaultThreadCurrentUICulture = ci;
        Thread.CurrentThread.CurrentCulture = ci;
        Thread.CurrentThread.CurrentUICulture = ci;
        Galvotec.Pos.Desktop.Resources.Strings.Culture = ci;
        // Without this override, WPF elements format bound values as en-US regardless of the
        // thread culture.
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(AppCulture.Tr)));

        NestedScroll.Register();

        // File log only (no Debug Output provider).
        _fileLog = new FileLoggerProvider(AppPaths.LogDirectory, LogLevel.Information);
        // These handlers are hooked before the host is built, so setup failures are still handled,
        // though logging and reporting stay inactive until their fields are set.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;

        // DisableDefaults and an empty Args keep the host from adding its own configuration
        // sources and command-line parsing; options were already parsed above.
        var hostBuilder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            DisableDefaults = true,
            Args = [],
        });
        // Only the file provider remains; EF Core and HttpClient categories are limited to
        // warnings to keep the log small.
        hostBuilder.Logging.ClearProviders();
        hostBuilder.Logging.AddProvider(_fileLog);
        hostBuilder.Logging.SetMinimumLevel(LogLevel.Information);
        hostBuilder.Logging.AddFilter("Microsoft.EntityFrameworkCore", LogLevel.Warning);
        hostBuilder.Logging.AddFilter("System.Net.Http", LogLevel.Warning);

        hostBuilder.Services.AddKasaProgrami(options, Dispatcher);

        // Tamper detection
        hostBuilder.Services.AddSingleton<DesktopIntegrity>();

        _host = hostBuilder.Build();
        // Hosted services (the update agent) run only once the host is started.
        await _host.StartAsync();

        var services = _host.Services;
        _log = services.GetRequiredService<ILoggerFactory>().CreateLogger("Galvotec.Pos.Desktop");
        // Installed on the UI dispatcher and disposed in OnExit; the same guard is later handed to
        // the frame probe.
        _paintGuard = PaintStormGuard.Install(Dispatcher, _log);

        _log.LogInformation("Galvotec.Pos.Desktop {Version} starting (Demo={Demo}, .NET {Runtime}, Hardening={Hardening})",
            typeof(App).Assembly.GetName().Version, options.Demo, Environment.Version,
            DllSearchHardening.Applied);

        // Background integrity evidence collection.
        services.GetRequiredService<DesktopIntegrity>().StartAsync();

        // Fire-and-forget client error reporting.
        _reporter = services.GetRequiredService<ClientErrorReporter>();
        _reporter.Start();

        if (!options.Demo)
        {
            StartupUpdateGate.RestoreLocalDataIfDamaged(_log);
        }

        var settings = services.GetRequiredService<ISettingsStore>();
        // Must complete before the render, theme, monitor and idle-limit reads below, all of which
        // use settings.Current.
        await settings.LoadAsync();

        // The return value says whether the software fallback is armed, and it is used only for
        // the log line.
        var useSoftwareFirst = RenderModeHelper.Apply(settings.Current.RenderMode, options.SoftwareRender);
        _log.LogInformation("Render pipeline: {Pipeline} (hardware tier={Tier})",
            useSoftwareFirst ? "software fallback armed" : "hardware",
            RenderModeHelper.HardwareTier);
        // Must run before the first window.
        var themeService = services.GetRequiredService<IThemeService>();
        themeService.Apply(ThemeChoice.Effective(settings.Current));
        // The palette holds slot 0; the look and density dictionaries, fixed until restart, follow it.
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = LookChoice.DictionaryUri });
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = Themes.DensityChoice.DictionaryUri });
        _log.LogInformation("Look/theme: look={Look}, theme={Theme}",
            LookChoice.Current, ThemeChoice.Effective(settings.Current));

        // Shell: direct new (StartupUri not used)
        var vm = services.GetRequiredService<ShellViewModel>();
        // The saved monitor id and name pick the screen the shell opens on.
        var window = new ShellWindow
        {
            DataContext = vm,
            StartupTarget = ShellWindow.ChosenStartupMonitor(
                settings.Current.PosMonitorId, settings.Current.PosMonitorName),
        };
        // Assigned before Show so the activation listener and dialogs can find the window.
        MainWindow = window;
        // ContentRendered — not Loaded; runs after first visual content.
        window.ContentRendered += async (_, _) =>
        {
            StartupMetrics.Log(_log!, "ContentRendered");
            if (options.Smoke)
            {
                // In smoke runs the app exits with code 0 about 1.5 seconds after first content is
                // drawn.
                await Task.Delay(1500);
                StartupMetrics.Log(_log!, "Demo Shutdown");
                Shutdown(0);
            }
        };
        // The window is shown before InitializeAsync so it is visible while the view model loads.
        window.Show();

        try
        {
            await vm.InitializeAsync();
        }
        catch (Exception ex)
        {
            // A failure here is shown to the user, but startup continues so the idle lock and
            // customer display are still set up.
            _log.LogError(ex, "Failed to initialize ShellViewModel");
            await services.GetRequiredService<IDialogService>().ShowMessageAsync(
                Strings.Error_Title, ErrorTranslator.Translate(ex), isError: true);
        }

        // Application idle timeout — lock screen after inactivity.
        // Enabled only after InitializeAsync has run.
        var navigator = services.GetRequiredService<INavigator>();
        // The limit is a delegate that reads IdleLockMinutes when invoked, for example 5 gives
        // five minutes, so it reflects the setting at that time; the lock task is discarded.
        _idle = new IdleMonitor(
            limit: () => System.TimeSpan.FromMinutes(settings.Current.IdleLockMinutes),
            onIdle: () => _ = navigator.LockAsync());

        // Apply the customer display at startup, before the first sale.
        try
        {
            await services.GetRequiredService<ICustomerDisplayService>().ApplyAsync();
        }
        catch (Exception ex)
        {
            // A display failure is only a warning and does not block selling.
            _log.LogWarning(ex, "Customer display apply failed at startup");
        }

        // Screen capture tour only in demo.
        if (options.Demo)
        {
            // A frame-stats option alone does not start the tour; RunAsync is not awaited.
            if (options.CaptureDirectory is not null || options.Measure)
            {
                var tour = new ScreenCaptureTour(services, window, options.CaptureDirectory, _log)
                {
                    CaptureSize = options.CaptureSize,
                };
                tour.RunAsync();
            }
        }

        // Opt-in idle frame statistics.
        var frameStatsPath = options.FrameStats;
        if (frameStatsPath is not null)
        {
            // Runs in the background, and it runs outside demo as well whenever a path is given.
            IdleFrameProbe.RunStartupAsync(
                services,
                Dispatcher,
                frameStatsPath,
                options.Demo,
                _log,
                _paintGuard);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _log?.LogInformation("Galvotec.Pos.Desktop exiting (code {Code})", e.ApplicationExitCode);
        _idle?.Dispose();
        _paintGuard?.Dispose();
        try
        {
            // Wrapped so a reporting failure cannot stop the rest of teardown.
            _reporter?.FlushOnExit();
        }
        catch
        {
        }

        try
        {
            // Blocks the UI thread for up to five seconds while hosted services stop.
            _host?.StopAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
            _host?.Dispose();
        }
        catch
        {
        }

        // Disposed after the host so anything logged while the host stops still reaches the file.
        _fileLog?.Dispose();
        _single?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// WPF dispatcher exceptions: file + user feedback; process continues.
    /// </summary>
    private void OnDispatcherUnhandledException(
        object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        _log?.LogError(e.Exception, "Dispatcher unhandled exception");
        ReportToServer(e.Exception, "UiUnhandled");
        // Marking the exception handled keeps the process running after a UI exception.
        e.Handled = true;
        try
        {
            // GetService returns null when the host was never built, in which case a plain
            // MessageBox is shown instead.
            var dialog = _host?.Services.GetService<IDialogService>();
            if (dialog is not null)
            {
                _ = dialog.ShowMessageAsync(
                    Strings.Error_Title,
                    ErrorTranslator.Translate(e.Exception),
                    isError: true);
            }
            else
            {
                System.Windows.MessageBox.Show(
                    ErrorTranslator.Translate(e.Exception),
                    Strings.Error_Title,
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch
        {
        }
    }

    private void OnUnobservedTaskException(
        object? sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
    {
        _log?.LogWarning(e.Exception, "Unobserved task exception");
        ReportToServer(e.Exception, "TaskUnhandled");
        // Marks the task exception observed after logging and reporting it.
        e.SetObserved();
    }

    /// <summary>CLR thread — process may be terminating; log should already be written.</summary>
    private void OnDomainUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
    {
        // ExceptionObject need not be an Exception, and in that case it is neither logged nor
        // reported.
        if (e.ExceptionObject is Exception ex)
        {
            _log?.LogCritical(ex, "CLR unhandled");
            // Report first — file log is the fallback.
            try
            {
                _reporter?.ReportFatal(ex);
            }
            catch
            {
            }
        }

        // The process may end without OnExit running, so the file log is closed here as well.
        _fileLog?.Dispose();
    }

    /// <summary>Fire-and-forget report.</summary>
    private void ReportToServer(Exception exception, string kind)
    {
        // Swallows any failure so reporting can never throw from inside a crash handler.
        try
        {
            _reporter?.Report(exception, kind);
        }
        catch
        {
        }
    }
}
