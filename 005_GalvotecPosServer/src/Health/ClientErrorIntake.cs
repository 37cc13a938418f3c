using Galvotec.Pos.Contracts.Health;

namespace Galvotec.Pos.Server.Health;

/// <summary>
/// Sink for the desktop's best-effort client error reports. At most 10 entries are looked at per report, and
/// each device has its own 10-per-minute budget tracked on a bounded index. Entries are re-validated and
/// re-sanitized here even though the client sanitizes — never trust the caller.
/// </summary>
public sealed class ClientErrorIntake(HealthCounters counters, TimeProvider time)
{
    /// <summary>
    /// Sliding window: a device may have at most 10 timestamps younger than one minute in its
    /// queue.
    /// </summary>
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(1);
    private readonly object _lock = new();
    private readonly Dictionary<Guid, Queue<DateTimeOffset>> _buckets = [];

    /// <summary>Registers one report against the device's bucket; false once the device is over budget.</summary>
    public bool TryAcquire(Guid deviceId)
    {
        var now = time.GetUtcNow();
        lock (_lock)
        {
            // Once over 1000 devices are tracked, every bucket with no stamp inside the window is
            // dropped, so a stream of made-up ids can't grow the map without limit.
            if (_buckets.Count > 1000) // bounded against a spoofed-id walk
            {
                foreach (var cold in _buckets.Where(kv => kv.Value.Count == 0
                    || now - kv.Value.Last() >= Window).Select(kv => kv.Key).ToList())
                    _buckets.Remove(cold);
            }
            if (!_buckets.TryGetValue(deviceId, out var queue)) _buckets[deviceId] = queue = [];
            while (queue.Count > 0 && now - queue.Peek() >= Window) queue.Dequeue();
            // A refused report is not enqueued, so a device that keeps retrying past its budget
            // doesn't extend its own lockout.
            if (queue.Count >= 10) return false;
            queue.Enqueue(now);
            return true;
        }
    }

    /// <summary>Folds the (validated) entries into the counters and 24-hour series; returns the number accepted.</summary>
    public int Accept(ClientErrorReportDto report)
    {
        var accepted = 0;
        // Only the first 10 entries are looked at, even if the caller skipped the endpoint's count
        // check.
        foreach (var error in report.Errors.Take(10))
        {
            if (error is null || ClientErrorKinds.Template(error.Kind) is null) continue;
            var type = ErrorSignatureText.Identifier(error.ExceptionType, 120);
            // Entries with an unknown kind, an unusable type name or a cancellation type are
            // skipped and not counted as accepted.
            if (type is null || ClientErrorKinds.IsCancellation(type)) continue;
            // A missing or unusable source still records the entry, under "unknown".
            var source = ErrorSignatureText.Identifier(error.Source, 80) ?? "unknown";
            if (counters.ObserveClientError(error.Kind, source, type,
                    ErrorSignatureText.Identifier(error.InnerExceptionType, 120),
                    ErrorSignatureText.Identifier(error.Frame, 160), error.Count)) accepted++;
        }
        return accepted;
    }
}
