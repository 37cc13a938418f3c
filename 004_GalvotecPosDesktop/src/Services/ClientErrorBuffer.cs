using Galvotec.Pos.Contracts.Health;

namespace Galvotec.Pos.Desktop.Services;

/// <summary>
/// Tekrarlanan istemci hatalarını bellekte toplar ve aynı imzalı hatayı tek kayıtta gönderir.
/// Başarısız gönderimde çağıran aynı kayıtları geri kuyruğa almalıdır.
/// </summary>
public sealed class ClientErrorBuffer
{
    /// <summary>
    /// Caps distinct signatures, not occurrences; per-signature counts are capped separately at 50.
    /// </summary>
    public const int MaxPending = 30;
    public static readonly TimeSpan DefaultFlushDelay = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan DefaultMergeWindow = TimeSpan.FromMinutes(5);

    private sealed class Pending(ClientErrorDto error, DateTimeOffset firstAt)
    {
        public ClientErrorDto Error { get; } = error;

        public DateTimeOffset FirstAt { get; } = firstAt;
    }

    /// <summary>
    /// Keys are exact signatures, so signatures differing only in letter case stay separate.
    /// </summary>
    private readonly Dictionary<string, Pending> _pending = new(StringComparer.Ordinal);

    private readonly Dictionary<string, DateTimeOffset> _lastSent = new(StringComparer.Ordinal);

    private readonly TimeSpan _flushDelay;

    private readonly TimeSpan _mergeWindow;

    public ClientErrorBuffer(TimeSpan? flushDelay = null, TimeSpan? mergeWindow = null)
    {
        _flushDelay = flushDelay ?? DefaultFlushDelay;
        _mergeWindow = mergeWindow ?? DefaultMergeWindow;
    }

    public TimeSpan FlushDelay => _flushDelay;
    public TimeSpan MergeWindow => _mergeWindow;

    public int PendingCount => _pending.Count;

    /// <summary>Aynı hataları tek kayıtta birleştirmek için kullanılan teşhis imzası.</summary>
    public static string KeyOf(ClientErrorDto e) => string.Join('\u001f',
        e.Kind, e.Source, e.ExceptionType, e.InnerExceptionType, e.Frame);

    /// <summary>
    /// Yeni örneği kabul eder. Kapasite doluysa yeni imza reddedilir ve çağıran bunu yerel günlüğe
    /// sayım olarak yazmalıdır.
    /// </summary>
    public bool Add(ClientErrorDto error, DateTimeOffset now, int count = 1)
    {
        var key = KeyOf(error);
        if (_pending.TryGetValue(key, out var existing))
        {
            // Merging adds at least 1 even for zero or negative counts, and stops at 50: 48 plus 5
            // gives 50.
            existing.Error.Count = Math.Min(50, existing.Error.Count + Math.Max(1, count));
            return true;
        }

        // A full buffer still merges known signatures above; only new ones are refused.
        if (_pending.Count >= MaxPending)
        {
            return false;
        }

        // The first count is clamped to 1..50, so a count of 0 is stored as 1.
        error.Count = Math.Clamp(count, 1, 50);
        _pending[key] = new Pending(error, now);
        return true;
    }

    private DateTimeOffset DueAt(string key, Pending pending)
    {
        // Example: first seen at 10:00:00, sent again at 09:58, window 5 min: due becomes 10:03
        // instead of 10:00:05.
        var due = pending.FirstAt + FlushDelay;

        // Aynı imza yakın zamanda gönderildiyse, birleştirme penceresi dolana kadar beklenir.
        return _lastSent.TryGetValue(key, out var recent)
               && recent + MergeWindow > due
            ? recent + MergeWindow
            : due;
    }

    private DateTimeOffset DueAt(KeyValuePair<string, Pending> entry) => DueAt(entry.Key, entry.Value);

    /// <summary>
    /// Gönderim vakti gelen ilk on imzayı alır. Döndürülen imza son-gönderim haritasına kaydedilir;
    /// başarısız post sonrası çağıran aynı imzaları <see cref="Add"/> ile geri kuyruğa almalıdır.
    /// </summary>
    public List<ClientErrorDto> TakeDue(DateTimeOffset now)
    {
        // Entries older than the merge window no longer delay anything, so they are dropped to
        // keep the map small.
        foreach (var stale in _lastSent.Where(s => now - s.Value >= MergeWindow).Select(s => s.Key).ToList())
        {
            _lastSent.Remove(stale);
        }

        // At most ten per call, oldest first; the rest stay pending for later calls.
        var due = _pending
            .Where(p => DueAt(p.Key, p.Value) <= now)
            .OrderBy(p => p.Value.FirstAt)
            .Take(10)
            .ToList();

        foreach (var (key, _) in due)
        {
            _pending.Remove(key);
            // Stamping the send time here means a signature re-added after a failed post waits out
            // the merge window.
            _lastSent[key] = now;
        }

        return due.Select(p => p.Value.Error).ToList();
    }

    /// <summary>
    /// Gönderim vaktini beklemeden bekleyen tüm imzaları alır ve gönderilmiş olarak işaretler.
    /// </summary>
    public List<ClientErrorDto> TakeAll(DateTimeOffset now)
    {
        // Sends everything regardless of due time, still oldest first, with no ten-item limit.
        var pending = _pending.OrderBy(p => p.Value.FirstAt).ToList();
        _pending.Clear();
        foreach (var (key, _) in pending)
        {
            _lastSent[key] = now;
        }

        return pending.Select(p => p.Value.Error).ToList();
    }

    public TimeSpan? NextDue(DateTimeOffset now)
    {
        if (_pending.Count == 0)
        {
            return null;
        }

        // Delay to the earliest due signature; null when nothing is pending.
        var next = _pending.Min(DueAt);
        var delay = next - now;
        // Overdue items give zero rather than a negative delay.
        return delay < TimeSpan.Zero ? TimeSpan.Zero : delay;
    }

    public List<ClientErrorDto> Snapshot() =>
        _pending.Values.Select(i => new ClientErrorDto
        {
            Kind = i.Error.Kind,
            Source = i.Error.Source,
            ExceptionType = i.Error.ExceptionType,
            InnerExceptionType = i.Error.InnerExceptionType,
            Frame = i.Error.Frame,
            Count = i.Error.Count
        }).ToList();
}
