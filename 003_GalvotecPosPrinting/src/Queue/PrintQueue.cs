/*
 * Stores print jobs through IPrintJobStore and prints them in Sequence order, separately for each
 * printer. The first public call or scan loads every stored job into memory once; after that,
 * enqueue, retry and cancel update both the store and that in-memory map. Start runs a scan loop
 * that, for each printer with pending jobs, starts a lane loop and purges old printed jobs. Each
 * lane loop hands that printer's ordered pending jobs to ProcessPrinterAsync under the lane's
 * Gate, so a stuck printer never holds up another. ProcessPendingAsync runs one such pass on
 * demand, and Wake cuts the poll wait short.
 */
using System.Collections.Concurrent;

namespace Galvotec.Pos.Printing.Queue;

public sealed partial class PrintQueue : IAsyncDisposable
{
    private readonly IPrintJobStore _store;
    private readonly Func<string, Galvotec.Pos.Printing.Transport.IPrinterTransport> _resolveTransport;
    private readonly PrintQueueOptions _options;
    private readonly TimeProvider _time;
    /// <summary>
    /// Initial and maximum count 1 makes this a mutex; it guards only the one-time load in
    /// EnsureLoadedAsync.
    /// </summary>
    private readonly SemaphoreSlim _passLock = new(1, 1);
    /// <summary>
    /// Starts at zero, so the scan loop's wait lasts until Wake releases it or the poll interval
    /// passes.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0);
    private readonly ConcurrentDictionary<Guid, PrintJob> _jobs = new();
    private readonly ConcurrentDictionary<string, Lane> _lanes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Raised to the highest stored Sequence during the load and then incremented atomically, so
    /// new jobs always sort after loaded ones.
    /// </summary>
    private long _sequence;
    private CancellationTokenSource? _cts;
    private Task? _worker;
    private bool _loaded;

    /// <summary>
    /// Per-printer state. Gate lets only one ProcessLaneAsync run for a printer at a time, whether
    /// it comes from the lane loop or from ProcessPendingAsync. Signal wakes that lane's loop, and
    /// Loop is the loop's task.
    /// </summary>
    private sealed class Lane
    {
        public SemaphoreSlim Gate { get; } = new(1, 1);
        public SemaphoreSlim Signal { get; } = new(0);
        public Task? Loop { get; set; }
    }

    public PrintQueue(IPrintJobStore store, Func<string, Galvotec.Pos.Printing.Transport.IPrinterTransport> resolveTransport, PrintQueueOptions? options = null, TimeProvider? time = null)
    {
        _store = store;
        _resolveTransport = resolveTransport;
        _options = options ?? new PrintQueueOptions();
        _time = time ?? TimeProvider.System;
    }

    public event EventHandler<PrintJobEventArgs>? JobPrinted;
    public event EventHandler<PrintJobEventArgs>? JobAttemptFailed;
    public event EventHandler<PrintJobsDroppedEventArgs>? JobsDropped;

    public Task<PrintJob> EnqueueAsync(string printerName, byte[] data, string? description = null, CancellationToken ct = default)
        => EnqueueAsync(printerName, data, description, null, ct);

    public async Task<PrintJob> EnqueueAsync(string printerName, byte[] data, string? description, PrintJobPolicy? policy, CancellationToken ct = default)
    {
        // Loading first keeps the new Sequence above every stored one. The job is saved before it
        // enters memory, so a failed save leaves no in-memory job behind.
        await EnsureLoadedAsync(ct).ConfigureAwait(false);
        var now = _time.GetUtcNow();
        var job = new PrintJob
        {
            Id = Guid.NewGuid(),
            Sequence = Interlocked.Increment(ref _sequence),
            PrinterName = printerName,
            Data = data,
            Description = description,
            CreatedAt = now,
            NextAttemptAt = now,
            ExpiresAt = policy is null ? null : now + policy.MaxAge,
            DeleteWhenPrinted = policy?.DeleteWhenPrinted ?? false,
        };
        await _store.SaveAsync(job, ct).ConfigureAwait(false);
        _jobs[job.Id] = job;
        // A job on a printer with no lane yet is picked up when the woken scan loop calls
        // StartLane.
        Wake(printerName);
        return job;
    }

    // Kuyruk sırasını değiştirmez (sıra Sequence'a göre); yalnızca anında bir deneme öner.
    private void Wake(string printerName)
    {
        // Releases only when the count is zero, so repeated wakes do not pile up permits. A lane
        // is woken only if it already exists.
        if (_lanes.TryGetValue(printerName, out var lane) && lane.Signal.CurrentCount == 0)
        {
            TryRelease(lane.Signal);
        }

        if (_signal.CurrentCount == 0)
        {
            TryRelease(_signal);
        }
    }

    private static void TryRelease(SemaphoreSlim s)
    {
        try { s.Release(); }
        catch (SemaphoreFullException) { } // başka bir tetikleme önce yetişti
        catch (ObjectDisposedException) { } // durdurulurken gelen eski tetik
    }

    public async Task<IReadOnlyList<PrintJob>> GetJobsAsync(PrintJobStatus? status = null, CancellationToken ct = default)
    {
        await EnsureLoadedAsync(ct).ConfigureAwait(false);
        // Returns a sorted copy, so later queue changes do not affect the caller's list.
        return _jobs.Values.Where(j => status is null || j.Status == status.Value).OrderBy(j => j.Sequence).ToList();
    }

    public async Task<bool> CancelAsync(Guid id, CancellationToken ct = default)
    {
        await EnsureLoadedAsync(ct).ConfigureAwait(false);
        // Printed jobs cannot be cancelled; an unknown id also returns false.
        if (!_jobs.TryGetValue(id, out var job) || job.Status == PrintJobStatus.Printed)
        {
            return false;
        }
        _jobs.TryRemove(id, out _);
        await _store.DeleteAsync(id, ct).ConfigureAwait(false);
        return true;
    }

    public async Task<bool> RetryNowAsync(Guid id, CancellationToken ct = default)
    {
        await EnsureLoadedAsync(ct).ConfigureAwait(false);
        if (!_jobs.TryGetValue(id, out var job) || job.Status == PrintJobStatus.Printed)
        {
            return false;
        }
        // The with-expression builds a new job that is Pending and due now, so the next pass of
        // its lane takes it regardless of its earlier status or backoff time.
        var updated = job with { Status = PrintJobStatus.Pending, NextAttemptAt = _time.GetUtcNow() };
        _jobs[id] = updated;
        await _store.SaveAsync(updated, ct).ConfigureAwait(false);
        Wake(job.PrinterName);
        return true;
    }

    public void Start()
    {
        // Calling Start while a worker exists does nothing; after StopAsync clears _worker, Start
        // can run again.
        if (_worker is not null)
        {
            return;
        }
        _cts = new CancellationTokenSource();
        _worker = Task.Run(() => RunAsync(_cts.Token));
    }

    public async Task StopAsync()
    {
        if (_cts is null || _worker is null)
        {
            return;
        }
        // Cancels the scan loop and all lane loops, then awaits each one. Cancellation is
        // swallowed, but any other exception propagates.
        await _cts.CancelAsync().ConfigureAwait(false);
        var loops = new List<Task> { _worker };
        loops.AddRange(_lanes.Values.Select(l => l.Loop).OfType<Task>());
        foreach (var loop in loops)
        {
            try { await loop.ConfigureAwait(false); } catch (OperationCanceledException) { }
        }
        foreach (var lane in _lanes.Values)
        {
            // Clearing Loop lets StartLane create fresh loops after a later Start.
            lane.Loop = null;
        }
        _worker = null;
        _cts.Dispose();
        _cts = null;
    }

    public async Task ProcessPendingAsync(CancellationToken ct = default)
    {
        await EnsureLoadedAsync(ct).ConfigureAwait(false);
        // One timestamp is shared by every lane and by the purge in this pass.
        var now = _time.GetUtcNow();
        // Yazıcılar BİRBİRİNDEN bağımsız ilerler (panik yapan yazıcı diğerini tutmaz);
        // aynı yazıcının işleri {_lanes} içinde sırayla gider.
        await Task.WhenAll(PendingPrinters().Select(p => ProcessLaneAsync(p, now, ct))).ConfigureAwait(false);
        await PurgePrintedAsync(now, ct).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        // Stopping first ensures no loop still waits on the semaphores that are disposed next.
        _passLock.Dispose();
        _signal.Dispose();
        foreach (var lane in _lanes.Values)
        {
            lane.Gate.Dispose();
            lane.Signal.Dispose();
        }
    }

    /// <summary>
    /// Uses a case-insensitive comparison, matching the comparer of _lanes, so "Kitchen" and
    /// "kitchen" share one lane.
    /// </summary>
    private List<string> PendingPrinters()
        => _jobs.Values.Where(j => j.Status == PrintJobStatus.Pending).Select(j => j.PrinterName).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    private async Task ProcessLaneAsync(string printer, DateTimeOffset now, CancellationToken ct)
    {
        var lane = _lanes.GetOrAdd(printer, _ => new Lane());
        await lane.Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Takes a snapshot under the Gate and orders it, so jobs with sequences 7, 3 and 5 are
            // handled as 3, 5, 7.
            var jobs = _jobs.Values
                .Where(j => j.Status == PrintJobStatus.Pending && j.PrinterName.Equals(printer, StringComparison.OrdinalIgnoreCase))
                .OrderBy(j => j.Sequence)
                .ToList();
            await ProcessPrinterAsync(jobs, now, ct).ConfigureAwait(false);
        }
        finally
        {
            lane.Gate.Release();
        }
    }

    private async Task DropAsync(IReadOnlyList<PrintJob> jobs, CancellationToken ct)
    {
        // An empty list raises no JobsDropped event. The event reports jobs[0].PrinterName for the
        // whole list.
        if (jobs.Count == 0)
        {
            return;
        }
        foreach (var job in jobs)
        {
            _jobs.TryRemove(job.Id, out _);
            await _store.DeleteAsync(job.Id, ct).ConfigureAwait(false);
        }
        JobsDropped?.Invoke(this, new PrintJobsDroppedEventArgs(jobs[0].PrinterName, jobs));
    }

    private async Task PurgePrintedAsync(DateTimeOffset now, CancellationToken ct)
    {
        // With KeepPrintedMinutes 10, only jobs printed more than 10 minutes before now are
        // removed, from memory first and then from the store.
        foreach (var job in _jobs.Values.Where(j => j.Status == PrintJobStatus.Printed && j.PrintedAt < now.AddMinutes(-_options.KeepPrintedMinutes)).ToList())
        {
            _jobs.TryRemove(job.Id, out _);
            await _store.DeleteAsync(job.Id, ct).ConfigureAwait(false);
        }
    }

    private async Task EnsureLoadedAsync(CancellationToken ct)
    {
        // Checking before and again after taking the lock lets concurrent first callers wait for a
        // single load instead of loading twice.
        if (_loaded)
        {
            return;
        }
        await _passLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_loaded)
            {
                return;
            }
            foreach (var job in await _store.LoadAllAsync(ct).ConfigureAwait(false))
            {
                _jobs[job.Id] = job;
                // Keeps the highest loaded Sequence so Interlocked.Increment continues from there.
                if (job.Sequence > _sequence)
                {
                    _sequence = job.Sequence;
                }
            }
            _loaded = true;
        }
        finally
        {
            _passLock.Release();
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // The wait at the end of each round sits outside the try, so cancelling there throws out
        // of RunAsync, and StopAsync catches that.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await EnsureLoadedAsync(ct).ConfigureAwait(false);
                // Her yazıcıya kendi şeridi: bir yazıcının kuyruğu takılırsa diğer yazıcı
                // YAZDIRMAYA DEVAM EDER. Sıra yazıcı başına korunur — başkasından beklenmez.
                foreach (var printer in PendingPrinters())
                {
                    // StartLane returns at once if that printer's loop is still running, so a loop
                    // is started only for a new lane or a finished one.
                    StartLane(printer, ct);
                }
                // Purging happens on every scan round, even when no printer has pending jobs.
                await PurgePrintedAsync(_time.GetUtcNow(), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch
            {
                // tarama tekrar denenecek
            }

            // Yeniden tara: periyot uyandırır, "Wake" anında uyandırır, StopAsync temiz çıkarır.
            await _signal.WaitAsync(TimeSpan.FromMilliseconds(_options.PollIntervalMs), ct).ConfigureAwait(false);
        }
    }

    private void StartLane(string printer, CancellationToken ct)
    {
        var lane = _lanes.GetOrAdd(printer, _ => new Lane());
        // The lock stops two overlapping calls from each starting a loop for the same lane.
        lock (lane)
        {
            if (lane.Loop is { IsCompleted: false })
            {
                return;
            }
            lane.Loop = Task.Run(() => LaneLoopAsync(printer, lane, ct));
        }
    }

    private async Task LaneLoopAsync(string printer, Lane lane, CancellationToken ct)
    {
        // The loop keeps running while the lane has no pending jobs, waking on its Signal or after
        // the poll interval until cancelled.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await ProcessLaneAsync(printer, _time.GetUtcNow(), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch
            {
                // adımın hatasını yut: olay (event) abonesi fırlatırsa diğer sıralar yaşasın
            }

            try
            {
                // Cancelling during this wait ends the loop.
                await lane.Signal.WaitAsync(TimeSpan.FromMilliseconds(_options.PollIntervalMs), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}
