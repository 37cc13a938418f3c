/*
 * Builds a print service from printing settings and keeps a capped list of recent print previews.
 * ConfigureAsync, serialized by a gate, disposes any previous service, then builds a job store and
 * a per-printer transport chooser, subscribes to queue events and starts the new service. Preview
 * transports record output through Capture. The mixed transport decides on every send whether
 * output goes to the printer or to a preview. Queue events drive printer alerts: failures open an
 * alert and repeated alerts are throttled, and the first later success fills in the matching
 * preview and announces recovery.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Printing;
using Galvotec.Pos.Printing.Labels;
using Galvotec.Pos.Printing.Preview;
using Galvotec.Pos.Printing.Queue;
using Galvotec.Pos.Printing.Transport;
using Galvotec.Pos.Server.Realtime;

namespace Galvotec.Pos.Server.Integration.Printing
{
    /// <summary>
    /// Gosti <see cref="PrintService"/>: sestavi ga iz nastavitev, hrani zadnje predoglede
    /// in objavlja opozorila tiskalnikov.
    /// </summary>
    public sealed class PrintingHost : IAsyncDisposable
    {
        private readonly string _queueDirectory;
        private readonly PosEventPublisher _events;
        private readonly ILogger<PrintingHost> _logger;
        /// <summary>
        /// Stays null until ConfigureAsync finishes; IsStarted reports this, and Service throws
        /// while it is null.
        /// </summary>
        private PrintService? _service;

        /// <summary>
        /// Lets only one ConfigureAsync at a time dispose and replace the service.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);
        /// <summary>
        /// Holds previews oldest first, capped at 100 by Capture. Every read and write locks on the
        /// list itself.
        /// </summary>
        private readonly List<PrintPreviewDto> _previews = [];

        /// <summary>
        /// Čas zadnjega opozorila za posamezen tiskalnik; opozorila o ponovnem poskusu
        /// istega tiskalnika v 15 s se ne pošljejo znova.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTimeOffset> _alertedPrinters = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Tiskalniki z odprtim opozorilom; ob prvem uspešnem tisku se zanje pošlje obvestilo o okrevanju.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _activeAlertPrinters = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// An empty settings object until the first successful configure; RolesOf resolves roles
        /// against whatever is stored here.
        /// </summary>
        private PrintingSettingsDto _settings = new();
        public PrintingHost(string queueDirectory, PosEventPublisher events, ILogger<PrintingHost> logger)
        {
            _queueDirectory = queueDirectory;
            _events = events;
            _logger = logger;
        }

        public PrintingSettingsDto Settings
        {
            get => _settings;
            private set => _settings = value;
        }

        /// <summary>
        /// Read on every send by the mixed transport, so changing its answer redirects output
        /// without reconfiguring.
        /// </summary>
        public Func<bool>? PreviewOverride { get; init; }

        /// <summary>Ves tisk se preusmeri v predogled.</summary>
        public bool PreviewActive => Settings.PreviewOnly || (PreviewOverride?.Invoke() ?? false);
        public PrintService Service => _service ?? throw new InvalidOperationException(nameof(PrintingHost));
        public bool IsStarted => _service is not null;

        /// <summary>Zadnji predogledi – od najnovejšega do najstarejšega, največ 100.</summary>
        public IReadOnlyList<PrintPreviewDto> Previews(int take)
        {
            lock (_previews)
            {
                // Reverse makes the list newest first. The clamp turns take 0 into 1 and take 500
                // into 100. ToList copies the result so callers never hold the lock.
                return _previews.AsEnumerable().Reverse().Take(Math.Clamp(take, 1, 100)).ToList();
            }
        }

        /// <summary>
        /// Ustavi morebitni prejšnji servis in zažene novega z danimi nastavitvami.
        /// </summary>
        public async Task ConfigureAsync(PrintingSettingsDto settings, CancellationToken ct = default)
        {
            // Awaited before the try block, so a cancelled wait never releases a slot it did not
            // take.
            await _gate.WaitAsync(ct);
            try
            {
                if (_service is not null)
                {
                    // The old service is disposed first. If building the new one throws, _service
                    // stays null and Settings keeps its old value.
                    await _service.DisposeAsync();
                    _service = null;
                }

                PrintingOptions options = PrintingSettingsMapper.ToLibrary(settings, _queueDirectory);
                // Preview-only mode keeps jobs in memory; otherwise they are stored as files in
                // the mapped queue directory.
                IPrintJobStore store = settings.PreviewOnly
                    ? new InMemoryPrintJobStore()
                    : new FilePrintJobStore(options.Queue.Directory);
                Func<PrinterDefinition, IPrinterTransport> transportFor = settings.PreviewOnly
                    ? PreviewTransport
                    : PreferPreview;
                PrintService service = new(options, store, transportFor);
                // Handlers are attached before Start so they are already in place when the queue
                // begins processing.
                service.Queue.JobAttemptFailed += JobAttemptFailed;
                service.Queue.JobPrinted += JobSucceeded;
                service.Queue.JobsDropped += JobsDropped;
                service.Start();

                _service = service;
                // Assigned only after the service has started, so Settings always describes a
                // running configuration.
                Settings = settings;
                _logger.LogInformation("Tiskalniški sistem configured – {Count} tiskalnikov, preview={Preview}",
                    settings.Printers.Count, settings.PreviewOnly);
            }
            finally
            {
                _gate.Release();
            }
        }

        internal void Capture(PrinterDefinition printer, ReadOnlyMemory<byte> data)
        {
            // Recognised label data gets a summary such as "<KIND> · 2 kop. · 512 B"; any other
            // data is rendered as ESC/POS text at the printer's width and code page.
            string title = LabelEncoder.Detect(data.Span) is { } detected
                ? $"{detected.Item1.ToString().ToUpperInvariant()} · {detected.Item2} kop. · {data.Length} B"
                : EscPosPreview.Render(data.ToArray(), printer.Profile.Width, printer.Profile.CodePage);

            PrintPreviewDto preview = new(Guid.NewGuid(), printer.Name, null, DateTimeOffset.Now, title);
            lock (_previews)
            {
                _previews.Add(preview);
                // With 101 entries, RemoveRange(0, 1) drops the single oldest one.
                if (_previews.Count > 100)
                {
                    _previews.RemoveRange(0, _previews.Count - 100);
                }
            }

            _logger.LogInformation("Predogled {Printer}{NewLine}{Text}", printer.Name, Environment.NewLine, title);
        }

        private void JobAttemptFailed(object? sender, PrintJobEventArgs e)
        {
            PrintJob job = e.Job;
            // Set even when the alert below is suppressed, so the next success still announces
            // recovery.
            _activeAlertPrinters[job.PrinterName] = true;
            DateTimeOffset now = DateTimeOffset.Now;
            // A held job is reported as Failure; any other failed attempt is an Alert, and only
            // Alerts are throttled.
            string kind = job.Status == PrintJobStatus.Held ? "Failure" : "Alert";

            // If an Alert was shown at 10:00:00, one at 10:00:09 is skipped, while one at 10:00:16
            // is sent and restarts the window.
            if (kind == "Alert"
                && _alertedPrinters.TryGetValue(job.PrinterName, out DateTimeOffset shown)
                && now - shown < TimeSpan.FromSeconds(15))
            {
                return;
            }

            _alertedPrinters[job.PrinterName] = now;

            _logger.LogWarning("Tisk {Printer} failed ({Description}, poskus {Attempt}): {Error}",
                job.PrinterName, job.Description, job.Attempts, job.LastError);

            // Counts this printer's pending jobs by blocking on the queue query; the count is 0
            // when the sender is not a PrintQueue.
            int pending = sender is PrintQueue queue
                ? queue.GetJobsAsync(PrintJobStatus.Pending).GetAwaiter().GetResult().Count(j => j.PrinterName.Equals(job.PrinterName, StringComparison.OrdinalIgnoreCase))
                : 0;

            _events.PrinterAlert(new PrinterAlertEvent(job.PrinterName, kind, job.Description, job.Attempts, job.LastError, pending, now, RolesOf(job.PrinterName)));
        }

        /// <summary>
        /// Raises a Failure without marking an open alert, so no Recovered event follows it.
        /// </summary>
        public void Alert(string printerName, string text)
        {
            _logger.LogWarning("Tisk failed {Text}: {Printer}", text, printerName);
            _events.PrinterAlert(new PrinterAlertEvent(printerName, "Failure", text, 0, null, 0, DateTimeOffset.Now, RolesOf(printerName)));
        }

        private void JobsDropped(object? sender, PrintJobsDroppedEventArgs e)
        {
            _activeAlertPrinters[e.PrinterName] = true;
            string rest = $"{e.Jobs.Count} tisk je obdajuo rezerviranje in bo teksti";
            // The job with the most attempts supplies the reported error and attempt count. With
            // an empty list it is null and the count is 0.
            PrintJob? first = e.Jobs.MaxBy(j => j.Attempts);
            _logger.LogWarning("{Rest} on {Printer} (zadnji napaka: {LastError}).", rest, e.PrinterName, first?.LastError);
            _events.PrinterAlert(new PrinterAlertEvent(e.PrinterName, "Failure", rest, first?.Attempts ?? 0, first?.LastError, 0, DateTimeOffset.Now, RolesOf(e.PrinterName)));
        }
        private void JobSucceeded(object? sender, PrintJobEventArgs e)
        {
            lock (_previews)
            {
                // Picks the newest preview for this printer that has no Description yet and
                // attaches the job id and description to it.
                int at = _previews.FindLastIndex(p => p.Description is null && p.PrinterName.Equals(e.Job.PrinterName, StringComparison.OrdinalIgnoreCase));
                if (at >= 0)
                {
                    _previews[at] = _previews[at] with { JobId = e.Job.Id, Description = e.Job.Description ?? "Tisk" };
                }
            }

            // TryRemove succeeds only for the first success after an alert, so Recovered is sent
            // once per alert cycle.
            if (!_activeAlertPrinters.TryRemove(e.Job.PrinterName, out bool _))
            {
                return;
            }

            // Clears the throttle so the next failure on this printer is reported at once.
            _alertedPrinters.TryRemove(e.Job.PrinterName, out _);
            _logger.LogInformation("Tisk {Printer} alert cleared – reševala printer again.", e.Job.PrinterName);
            _events.PrinterAlert(new PrinterAlertEvent(e.Job.PrinterName, "Recovered", e.Job.Description, e.Job.Attempts, null, 0, DateTimeOffset.Now, RolesOf(e.Job.PrinterName)));
        }

        public IReadOnlyList<string> RolesOf(string printerName)
        {
            return PrinterRoleResolver.For(Settings, printerName);
        }

        /// <summary>
        /// Število odprtih opravil (zadržanih ali že neuspešno poskušanih) in čas nastanka
        /// najstarejšega med njimi.
        /// </summary>
        public async Task<(int Pending, DateTimeOffset? Oldest)> OpenJobsAsync(CancellationToken ct = default)
        {
            // Copied to a local because ConfigureAsync may swap the field; this method does not
            // take the gate.
            PrintService? service = _service;
            if (service is null)
            {
                return (0, default);
            }
            IReadOnlyList<PrintJob> pending = await service.Queue.GetJobsAsync(PrintJobStatus.Pending, ct);
            IReadOnlyList<PrintJob> held = await service.Queue.GetJobsAsync(PrintJobStatus.Held, ct);
            // Pending jobs that have never been attempted and have no error are filtered out by
            // Outstanding.
            List<PrintJob> open = pending.Concat(held).Where(Outstanding).ToList();
            // With no open jobs the time is null, because Min would throw on an empty sequence.
            return (open.Count, open.Count == 0 ? null : open.Min(j => j.CreatedAt));
        }
        internal static bool Outstanding(PrintJob job)
        {
            // Held jobs always count. A Pending job counts only once it has been tried or has an
            // error, so a new job with 0 attempts does not count.
            return job.Status == PrintJobStatus.Held || (job.Status == PrintJobStatus.Pending && (job.Attempts > 0 || job.LastError is not null));
        }
        public async ValueTask DisposeAsync()
        {
            if (_service is not null)
            {
                await _service.DisposeAsync();
            }

            // Disposed after the service, without waiting for the gate.
            _gate.Dispose();
        }

        private IPrinterTransport PreviewTransport(PrinterDefinition printer)
        {
            return new PreviewTransportStub(printer, this);
        }

        private IPrinterTransport PreferPreview(PrinterDefinition printer)
        {
            // Wraps the factory-built real transport together with a preview transport; the choice
            // between them is made at send time.
            return new PreviewExternalTransportStub(PrinterTransportFactory.Create(printer), new PreviewTransportStub(printer, this), this);
        }

        private sealed class PreviewTransportStub(PrinterDefinition printer, PrintingHost host) : IPrinterTransport
        {
            public string Name => printer.Name;
            public Task SendAsync(ReadOnlyMemory<byte> data, CancellationToken ct = default)
            {
                host.Capture(printer, data);
                return Task.CompletedTask;
            }
        }

        private sealed class PreviewExternalTransportStub(IPrinterTransport real, IPrinterTransport preview, PrintingHost host) : IPrinterTransport
        {
            public string Name => real.Name;
            public Task SendAsync(ReadOnlyMemory<byte> data, CancellationToken ct = default)
            {
                // Comparing with true treats a missing override as false, so data goes to the real
                // transport.
                return host.PreviewOverride?.Invoke() == true ? preview.SendAsync(data, ct) : real.SendAsync(data, ct);
            }
        }
    }
}
