using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Licensing.Tamper;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Desktop.Services.Licensing
{
    public sealed class DesktopIntegrity
    {
        public const string Component = "desktop";

        private readonly Microsoft.Extensions.Logging.ILogger<DesktopIntegrity> _log;
        private readonly Func<StartupIntegrityResult> _check;
        private readonly object _gate = new();
        private Task<StartupIntegrityResult>? _task;

        public DesktopIntegrity(Microsoft.Extensions.Logging.ILogger<DesktopIntegrity> log, Func<StartupIntegrityResult>? check = null)
        {
            _log = log;
            _check = check ?? (() => StartupIntegrity.Run(DefaultOptions(), _log));
        }

        /// <summary>Set when the app is built <c>Debug</c>.</summary>
        public static bool IsDebugBuild =>
#if DEBUG
            true;
#else
            false;
#endif

        /// <summary>
        /// The desktop's wiring of the check.
        /// </summary>
        public static StartupIntegrityOptions DefaultOptions() => new()
        {
            BaseDirectory = AppContext.BaseDirectory,
            Component = Component,
            IsDebugBuild = IsDebugBuild,
            ProductionChannel = StartupIntegrity.IsProductionChannel(
                typeof(DesktopIntegrity).Assembly,
                Environment.GetEnvironmentVariable(StartupIntegrity.ReleaseChannelEnvironmentVariable)),
        };

        /// <summary>The result once the check has run — null until then, which callers should read as "not yet known".</summary>
        public StartupIntegrityResult? Result =>
            _task is { IsCompletedSuccessfully: true } t ? t.Result : null;

        /// <summary>The notice the wrong-PC scenario earns, or null. Only meaningful after the check has completed.</summary>
        public string? Warning => Result?.Warning;

        /// <summary>
        /// Fires once the check has completed and its result — and <see cref="Warning"/> — are available.
        /// Subscribe <b>before</b> <see cref="StartAsync"/>; if the check is already done when you subscribe,
        /// this never fires, so also read <see cref="Warning"/> once after subscribing.
        /// </summary>
        public event EventHandler? Completed;

        /// <summary>
        /// Kick the check off on a background thread now, so it runs concurrently with the rest of startup rather
        /// than holding it up. Idempotent — every caller gets the same task.
        /// </summary>
        public Task<StartupIntegrityResult> StartAsync()
        {
            lock (_gate)
            {
                if (_task is not null)
                {
                    return _task;
                }

                _task = Task.Run(Check);
                _task.ContinueWith(OnChecked, CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                return _task;
            }
        }

        public async Task<DeviceIntegrityReportResponse?> ReportAsync(IPosApi api, DeviceCredentials? device, CancellationToken ct = default)
        {
            if (device is null)
            {
                return null;
            }

            // The check runs on its own thread and may well be done already by the time login lands; if it isn't,
            // wait for it here rather than reporting a blank result.
            var result = await StartAsync().ConfigureAwait(false);

            try
            {
                return await api.ReportDeviceIntegrityAsync(ToRequest(result, device), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return null;
            }
            catch (Exception ex)
            {
                // Trap, log, carry on. A failed report must never block login.
                _log.LogInformation("Bütünlük raporu gönderilemedi: {Error}", ex.Message);
                return null;
            }
        }

        /// <summary>Map the domain result to the wire DTO. Separate from <see cref="ReportAsync"/> so it's testable without an HTTP round trip.</summary>
        public static DeviceIntegrityReportRequest ToRequest(StartupIntegrityResult r, DeviceCredentials device) => new()
        {
            DeviceId = device.DeviceId,
            DeviceSecret = device.DeviceSecret,
            Verdict = r.Verdict switch
            {
                IntegrityVerdict.Verified => DeviceIntegrityVerdict.Verified,
                IntegrityVerdict.Tampered => DeviceIntegrityVerdict.Tampered,
                _ => DeviceIntegrityVerdict.Unverified,
            },
            IntegrityFailed = r.Reported.IntegrityFailed,
            AuthenticodeInvalid = r.Reported.AuthenticodeInvalid,
            DebuggerAttached = r.Reported.DebuggerAttached,
            DebugBuild = r.IsDebugBuild,
            AppVersion = typeof(DesktopIntegrity).Assembly.GetName().Version?.ToString(),
            Details = r.Reported.Details.Take(20).Select(d => d.Length > 200 ? d[..200] : d).ToList(),
        };

        private StartupIntegrityResult Check()
        {
            try
            {
                return _check();
            }
            catch (Exception ex)
            {
                // StartupIntegrity.Run is built not to throw; this is the last guard, so a failure reads as
                // Unknown rather than crashing startup.
                _log.LogWarning(ex, "Bütünlük denetimi çalıştırılamadı");
                return new StartupIntegrityResult { Verdict = IntegrityVerdict.UnsignedDevelopmentBuild, IsDebugBuild = IsDebugBuild };
            }
        }

        /// <summary>
        /// Fire <see cref="Completed"/> once the check has finished. Never throws: a subscriber could, and it
        /// would otherwise become an unobserved task exception.
        /// </summary>
        private void OnChecked(Task<StartupIntegrityResult> _)
        {
            try
            {
                Completed?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception)
            {
                // A subscriber must never be able to take down startup over this notice.
            }
        }
    }
}
