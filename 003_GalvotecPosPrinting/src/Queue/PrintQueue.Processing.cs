namespace Galvotec.Pos.Printing.Queue;

public sealed partial class PrintQueue
{
    /// <summary>
    /// Bir yazıcının bekleyen işlerini sırayla gönderir. Süresi dolan işler tek parti halinde
    /// atılır; zamanı gelmemiş ya da gönderilemeyen iş, arkasındakileri de bekletir (yazıcı başına
    /// sıra korunur). Başarısız deneme işi üstel artan bir beklemeyle yeniden sıraya koyar;
    /// <see cref="PrintQueueOptions.MaxAttempts"/> (0 = sınırsız) dolunca iş Failed olur.
    /// Tanımı olmayan yazıcının işi, yazıcı tanımlanıp elle yeniden denenene dek Held kalır.
    /// </summary>
    private async Task ProcessPrinterAsync(IReadOnlyList<PrintJob> jobs, DateTimeOffset now, CancellationToken ct)
    {
        var expired = jobs.Where(j => j.ExpiresAt <= now).ToList();
        await DropAsync(expired, ct).ConfigureAwait(false);

        foreach (var job in jobs.Except(expired))
        {
            if (job.NextAttemptAt > now)
            {
                return;
            }
            // Cancelled (removed) or changed since the list was taken.
            if (!_jobs.TryGetValue(job.Id, out var current) || current != job)
            {
                continue;
            }
            var transport = _resolveTransport(job.PrinterName);
            if (transport is null)
            {
                await FailAsync(job, PrintJobStatus.Held, $"{job.PrinterName}: yazıcı tanımlı değil.", ct).ConfigureAwait(false);
                continue;
            }

            try
            {
                await transport.SendAsync(job.Data, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                var attempts = job.Attempts + 1;
                var status = _options.MaxAttempts > 0 && attempts >= _options.MaxAttempts
                    ? PrintJobStatus.Failed
                    : PrintJobStatus.Pending;
                await FailAsync(job, status, ex.Message, ct).ConfigureAwait(false);
                return;
            }

            var printed = job with
            {
                Status = PrintJobStatus.Printed,
                Attempts = job.Attempts + 1,
                PrintedAt = _time.GetUtcNow(),
                LastError = null,
            };
            // A job cancelled while it was being sent is not brought back.
            if (!_jobs.TryUpdate(job.Id, printed, job))
            {
                continue;
            }
            if (printed.DeleteWhenPrinted)
            {
                _jobs.TryRemove(job.Id, out _);
                await _store.DeleteAsync(job.Id, ct).ConfigureAwait(false);
            }
            else
            {
                await _store.SaveAsync(printed, ct).ConfigureAwait(false);
            }
            JobPrinted?.Invoke(this, new PrintJobEventArgs(printed));
        }
    }

    private async Task FailAsync(PrintJob job, PrintJobStatus status, string error, CancellationToken ct)
    {
        var attempts = job.Attempts + 1;
        // 1 s, 2 s, 4 s … up to RetryMaxDelayMs, never below RetryBaseDelayMs.
        var delayMs = Math.Min(
            _options.RetryMaxDelayMs,
            _options.RetryBaseDelayMs * Math.Pow(2, Math.Min(attempts - 1, 30)));
        var failed = job with
        {
            Status = status,
            Attempts = attempts,
            LastError = error,
            NextAttemptAt = _time.GetUtcNow().AddMilliseconds(Math.Max(_options.RetryBaseDelayMs, delayMs)),
        };
        if (!_jobs.TryUpdate(job.Id, failed, job))
        {
            return;
        }
        await _store.SaveAsync(failed, ct).ConfigureAwait(false);
        JobAttemptFailed?.Invoke(this, new PrintJobEventArgs(failed));
    }
}
