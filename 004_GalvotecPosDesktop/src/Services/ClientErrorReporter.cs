/*
 * Collects short error signatures (exception type, inner type and top frame) in memory and sends
 * them to the POS API in batches from one background wake loop. Report adds a row to
 * ClientErrorBuffer under the shared gate lock and calls ScheduleWake, which either starts
 * RunWakeLoop or cuts its current wait short when something falls due earlier. The loop then
 * passes whatever the buffer releases to FlushDueAsync. Rows that cannot be sent are counted as
 * dropped, and certain API rejections pause sending for an hour. ReportFatal and FlushOnExit write
 * leftover rows to a JSON file, which Start reads back on the next run and holds until startDelay
 * has passed.
 */
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Health;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services.Api;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.IO;
using Microsoft.Extensions.Logging.Abstractions;

namespace Galvotec.Pos.Desktop.Services;

public sealed class ClientErrorReporter : IDisposable
{
    public static readonly TimeSpan DefaultStartDelay = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan ExitFlushTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// After the API rejects a batch for a missing endpoint, missing authorization or an invalid
    /// device, sending is paused for this span and due rows are dropped instead of retried.
    /// </summary>
    static readonly TimeSpan DeviceFailureBackoff = TimeSpan.FromHours(1);

    readonly IPosApi api;
    readonly IDeviceCredentialStore device;
    readonly ILogger log;
    readonly TimeProvider time;
    readonly object gate = new();
    readonly string? bufferFile;
    readonly ClientErrorBuffer buffer;
    readonly TimeSpan startDelay;
    readonly CancellationTokenSource disposed = new();
    /// <summary>
    /// wakeScheduled stays true while a loop is running. wakeDueAt and wakeCancel are set only
    /// while the loop is waiting, and ScheduleWake uses them to decide whether to cut that wait
    /// short.
    /// </summary>
    bool wakeScheduled;
    DateTimeOffset? wakeDueAt;
    CancellationTokenSource? wakeCancel;
    /// <summary>
    /// FlushDueAsync drops rows and FlushOnExit makes no request until this instant; MinValue means
    /// no backoff is active.
    /// </summary>
    DateTimeOffset deviceBackoffUntil = DateTimeOffset.MinValue;
    /// <summary>
    /// Every computed wake time is raised to at least this value. Start sets it to now plus
    /// startDelay.
    /// </summary>
    DateTimeOffset waitUntil = DateTimeOffset.MinValue;
    int sentCount;
    int droppedCount;

    public ClientErrorReporter(IPosApi api, IDeviceCredentialStore device,
        ILogger<ClientErrorReporter> log, TimeProvider? time = null,
        string? pendingFile = null, TimeSpan? flushDelay = null,
        TimeSpan? mergeWindow = null, TimeSpan? startDelay = null)
    {
        this.api = api;
        this.device = device;
        this.log = log;
        this.time = time ?? TimeProvider.System;
        bufferFile = pendingFile;
        // The timing options go to the buffer unchanged, and this class only asks the buffer what
        // is due.
        buffer = new ClientErrorBuffer(flushDelay, mergeWindow);
        this.startDelay = startDelay ?? DefaultStartDelay;
    }

    public int SentCount => Volatile.Read(ref sentCount);
    public int DroppedCount => Volatile.Read(ref droppedCount);
    /// <summary>
    /// The count is read under gate because the buffer is changed from the calling threads and from
    /// the wake loop.
    /// </summary>
    public int PendingCount { get { lock (gate) return buffer.PendingCount; } }

    /// <summary>
    /// Strukturert utviklersignatur for en feil, uten brukerdata:
    /// type, indre type og toppframe. Frame er null hvis toppframen mangler.
    /// </summary>
    public static ClientErrorDto Signature(Exception exception, string kind)
    {
        var (exceptionType, innerType) = ErrorSignatureText.TypeNames(exception);
        var (source, member) = ErrorSignatureText.TopFrameParts(exception);
        return new ClientErrorDto
        {
            Kind = kind,
            Source = source ?? "",
            ExceptionType = exceptionType ?? "Exception",
            InnerExceptionType = innerType,
            Frame = source is not null && member is not null
                ? ErrorSignatureText.Identifier(source + "#" + member, 160)
                : null,
        };
    }

    /// <summary>
    /// Avbrutt av brukeren/appen er ikke en feil. Single og aggregat med bare
    /// cancellation filtreres her.
    /// </summary>
    public static bool IsCancellation(Exception exception)
    {
        var unwrapped = ErrorSignatureText.Unwrap(exception);
        if (unwrapped is OperationCanceledException) return true;
        // An aggregate counts as a cancellation only if it has at least one inner exception and
        // every flattened inner exception is an OperationCanceledException. An empty aggregate, or
        // one that mixes in any other failure, is reported.
        return unwrapped is AggregateException aggregate
            && aggregate.InnerExceptions.Count > 0
            && aggregate.Flatten().InnerExceptions.All(x => x is OperationCanceledException);
    }

    /// <summary>
    /// Legger feilsignaturen i bufferen og planlegger sending.
    /// Kalles best effort fra exception-handlerne.
    /// </summary>
    public void Report(Exception exception, string kind)
    {
        if (exception is null) return;
        try
        {
            if (IsCancellation(exception)) return;

            var dto = Signature(exception, kind);
            lock (gate)
            {
                if (!buffer.Add(dto, time.GetUtcNow(), 1)) return;
            }
            // ScheduleWake runs outside the lock because it takes gate itself and may start a task
            // or cancel a wait.
            ScheduleWake();
        }
        catch (Exception ex)   // rapporteringen skal aldri selv kaste
        {
            TrackFailure(ex, "ClientErrorReporter.Report feilet");
        }
    }

    /// <summary>
    /// Skriver bufferen synkront til fil, slik at feilen som krasjet appen
    /// sendes ved neste oppstart.
    /// </summary>
    public void ReportFatal(Exception exception)
    {
        if (exception is null || bufferFile is null) return;
        try
        {
            List<ClientErrorDto> snapshot;
            lock (gate)
            {
                // The result of Add is ignored here. The fatal row is written together with
                // everything still buffered, and the write is synchronous so it finishes before
                // the crashing process ends.
                buffer.Add(Signature(exception, ClientErrorKinds.Fatal), time.GetUtcNow(), 1);
                snapshot = buffer.Snapshot();
            }
            WriteErrorBuffer(snapshot);
        }
        catch (Exception ex)
        {
            TrackFailure(ex, "ClientErrorReporter.ReportFatal feilet");
        }
    }

    /// <summary>Ett synkront sendeforsøk ved avslutning; det som ikke ble sendt skrives til fila.</summary>
    public bool FlushOnExit(TimeSpan? timeout = null)
    {
        List<ClientErrorDto> snapshot;
        DeviceCredentials? device;
        try
        {
            // TakeAll empties the buffer. Cancelling disposed then stops the wake loop and makes
            // later ScheduleWake calls return early, so these rows are not also sent by the loop.
            lock (gate) snapshot = buffer.TakeAll(time.GetUtcNow());
            disposed.Cancel();
        }
        catch (Exception ex)
        {
            TrackFailure(ex, "ClientErrorReporter.FlushOnExit feilet");
            return false;
        }
        if (snapshot.Count == 0) return true;
        // The single exit request carries at most 10 rows. Any rows beyond that go straight to the
        // file.
        var batch = snapshot.Take(10).ToList();

        var sent = false;
        try
        {
            device = this.device.Current;
            // While the device is in backoff, or when no credentials are stored, no request is
            // made and the whole snapshot is written to the file.
            if (device is not null && time.GetUtcNow() >= deviceBackoffUntil)
            {
                var allow = timeout ?? ExitFlushTimeout;
                using var cts = new CancellationTokenSource(allow);
                var task = Task.Run(() => api.ReportClientErrorsAsync(
                    new ClientErrorReportDto { Errors = batch }, device, cts.Token));
                // The call runs on the thread pool and is waited for at most allow, which is 2 s
                // by default. The token is cancelled after the same span, so a slow request is
                // also asked to stop.
                sent = task.Wait(allow) && task.IsCompletedSuccessfully;
                // On a timeout the task keeps running. The continuation reads its Exception so
                // that a later failure is observed.
                if (!task.IsCompleted)
                    _ = task.ContinueWith(t => t.Exception, TaskScheduler.Default);
            }
        }
        catch (Exception ex)
        {
            TrackFailure(ex, "ClientErrorReporter exit flush feilet");
        }
        if (sent)
            Interlocked.Add(ref sentCount, batch.Count);

        // For example, if the snapshot has 14 rows and the batch of 10 is sent, 4 rows are
        // written. If the send failed, all 14 are passed on, and WriteErrorBuffer keeps at most 30
        // of them.
        var remaining = sent ? snapshot.Skip(batch.Count).ToList() : snapshot;
        if (remaining.Count == 0) return true;
        WriteErrorBuffer(remaining);
        return false;
    }

    /// <summary>Leser fila fra forrige kjøring og planlegger sending tidligst etter startDelay.</summary>
    public void Start()
    {
        if (bufferFile is null || !File.Exists(bufferFile)) return;
        try
        {
            var json = File.ReadAllText(bufferFile);
            // The file is deleted before it is parsed, so a file that cannot be read is discarded
            // once rather than failing on every start.
            File.Delete(bufferFile);
            var previous = JsonSerializer.Deserialize<List<ClientErrorDto>>(json, PosJson.Options) ?? [];
            lock (gate)
            {
                var now = time.GetUtcNow();
                waitUntil = now + startDelay;
                // Null entries are skipped and at most 30 rows are loaded. Each row is added with
                // its stored Count, so the number of occurrences carries over to this run.
                foreach (var error in previous.Where(e => e is not null).Take(30))
                    buffer.Add(error, now, error.Count);
            }
            ScheduleWake();
        }
        catch (Exception ex)
        {
            TrackFailure(ex, "ClientErrorReporter.Start kunne ikke lese gammel fil");
        }
    }

    void WriteErrorBuffer(List<ClientErrorDto> rows)
    {
        if (bufferFile is null || rows.Count == 0) return;
        try
        {
            var directory = Path.GetDirectoryName(bufferFile);
            Directory.CreateDirectory(directory!);
            // The file is overwritten rather than appended to, and it is capped at 30 rows.
            File.WriteAllText(bufferFile,
                JsonSerializer.Serialize(rows.Take(30).ToList(), PosJson.Options));
        }
        catch (Exception ex)
        {
            TrackFailure(ex, "ClientErrorReporter kunne ikke skrive lokal buffer");
        }
    }

    /// <summary>Starter wake-løkka, eller avbryter ventingen hvis noe forfaller tidligere.</summary>
    void ScheduleWake()
    {
        var startLoop = false;
        CancellationTokenSource? oldWake = null;
        lock (gate)
        {
            // After disposal, no loop is started and no wait is interrupted.
            if (disposed.IsCancellationRequested) return;
            if (!wakeScheduled)
            {
                wakeScheduled = true;
                startLoop = true;
            }
            else
            {
                // Null here means the loop is between waits, either computing the next wake or
                // flushing. It recomputes the next wake itself, so nothing needs to be done.
                if (wakeDueAt is null || wakeCancel is null) return;
                var due = ComputeNextWakeTime(time.GetUtcNow());
                if (due is null) return;
                if (due.Value >= wakeDueAt.Value) return;   // eksisterende planlegging er tidligere eller lik
                // The source is cancelled outside the lock. The loop treats the cancelled delay as
                // a request to recompute its wait.
                oldWake = wakeCancel;
            }
        }

        if (startLoop)
        {
            _ = Task.Run(RunWakeLoop);
            return;
        }
        if (oldWake is null) return;
        // The loop may already have disposed this source after ScheduleWake read it, which is why
        // ObjectDisposedException is caught here.
        try { _ = oldWake.CancelAsync(); }
        catch (ObjectDisposedException) { }
    }

    DateTimeOffset? ComputeNextWakeTime(DateTimeOffset now)
    {
        var due = buffer.NextDue(now);
        if (due is null) return null;
        var next = now + due.Value;
        // NextDue gives a span relative to now. For example, at 12:00:00 with 5 s due and
        // waitUntil at 12:00:30, the result is 12:00:30.
        return next < waitUntil ? waitUntil : next;
    }

    async Task RunWakeLoop()
    {
        try
        {
            while (true)
            {
                TimeSpan delay;
                CancellationTokenSource wake;
                lock (gate)
                {
                    var now = time.GetUtcNow();
                    var next = disposed.IsCancellationRequested ? null : ComputeNextWakeTime(now);
                    if (next is null)
                    {
                        // The flag is cleared under the same lock that Report's ScheduleWake uses,
                        // so a report arriving right afterwards starts a fresh loop.
                        wakeScheduled = false;
                        return;
                    }
                    delay = next.Value - now;
                    wakeDueAt = next;
                    // The linked source is cancelled by ScheduleWake for an earlier wake, and also
                    // by disposal.
                    wakeCancel = wake = CancellationTokenSource.CreateLinkedTokenSource(disposed.Token);
                }

                try
                {
                    try
                    {
                        // A zero or negative delay means the rows are already due, so the loop
                        // flushes at once.
                        if (delay > TimeSpan.Zero)
                            await Task.Delay(delay, time, wake.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!disposed.IsCancellationRequested)
                    {
                        // ScheduleWake fant noe som forfaller tidligere; beregn ny ventetid.
                        continue;
                    }
                }
                finally
                {
                    lock (gate)
                    {
                        // These fields are cleared under the lock before the source is disposed,
                        // so ScheduleWake stops picking up this source.
                        wakeDueAt = null;
                        wakeCancel = null;
                    }
                    try { wake.Dispose(); }
                    catch (Exception) { }
                }

                // Passing the disposed token lets FlushOnExit or Dispose cancel a send that is
                // still in flight.
                await FlushDueAsync(disposed.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (disposed.IsCancellationRequested)
        {
            // A cancellation caused by disposal ends the loop quietly. Any other failure is logged
            // before the loop ends.
            lock (gate) wakeScheduled = false;
        }
        catch (Exception ex)
        {
            lock (gate) wakeScheduled = false;
            TrackFailure(ex, "ClientErrorReporter wake-loop feilet");
        }
    }

    async Task FlushDueAsync(CancellationToken ct)
    {
        var now = time.GetUtcNow();
        List<ClientErrorDto> flushed;
        // TakeDue removes the rows from the buffer. From here on they are either sent or counted
        // as dropped, and they are never put back.
        lock (gate) flushed = buffer.TakeDue(now);

        if (flushed.Count == 0) return;
        if (now < deviceBackoffUntil)
        {
            TrackLoss(flushed.Count, "device backoff");
            return;
        }

        var device = this.device.Current;
        if (device is null)
        {
            TrackLoss(flushed.Count, "ingen lagret enhetsident");
            return;
        }

        try
        {
            await api.ReportClientErrorsAsync(new ClientErrorReportDto { Errors = flushed }, device, ct)
                .ConfigureAwait(false);
            Interlocked.Add(ref sentCount, flushed.Count);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The exception is rethrown so that RunWakeLoop sees the disposal and stops.
            throw;
        }
        catch (ApiException ex) when (ex.IsEndpointMissing || ex.IsUnauthorized || ex.IsDeviceInvalid)
        {
            // For example, a rejection at 10:00 causes due rows to be dropped, and the exit flush
            // to be skipped, until 11:00.
            deviceBackoffUntil = now + DeviceFailureBackoff;
            TrackLoss(flushed.Count, $"API-avvisning {(int)ex.Status}");
        }
        catch (Exception ex)
        {
            // Any other failure loses only this batch and does not start a backoff.
            TrackLoss(flushed.Count, $"{ex.GetType().Name}");
        }
    }

    void TrackLoss(int count, string reason)
    {
        // The dropped count is added before logging, and logging failures are swallowed so that
        // reporting itself does not throw.
        Interlocked.Add(ref droppedCount, count);
        try { log.LogDebug("ClientErrorReporter: dropper {Antall} ({Grunn}) – best-effort", count, reason); }
        catch (Exception) { }
    }

    void TrackFailure(Exception exception, string message)
    {
        try { log.LogDebug(exception, message); }
        catch (Exception) { }
    }

    public void Dispose()
    {
        // Cancelling disposed ends the wake loop and any wait or send in progress. Repeated calls
        // only cancel again.
        try { disposed.Cancel(); }
        catch (ObjectDisposedException) { }
    }
}
