using System.Text.RegularExpressions;
using Galvotec.Pos.Contracts.Health;

namespace Galvotec.Pos.Server.Health;

/// <summary>
/// Rolling 24-hour count of distinct error signatures — the admin page's "what's been failing lately, even if
/// nobody's looking right now" view. Capped at 50 (server and client logs combined, desktop rows at most 25)
/// with coldest-entry eviction. Each entry keeps 24 one-hour buckets; counts past the window read as zero at
/// query time without a background sweeper. All timestamps come from the injected <see cref="TimeProvider"/>
/// so tests can drive the window with a fake clock.
/// </summary>
public sealed partial class ErrorSignatureBook(TimeProvider time)
{
    public const int Capacity = 50;
    public const int DesktopCapacity = 25;
    private const int Window = 24;
    private readonly object _lock = new();
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);

    public int Size
    {
        get
        {
            lock (_lock) return _entries.Count;
        }
    }

    public void RecordLog(string sourceContext, string messageTemplate, Exception? exception)
    {
        var (type, inner) = ErrorSignatureText.TypeNames(exception);
        Record("server", ErrorSignatureText.ShortSource(sourceContext), SanitizeTemplate(messageTemplate),
            type, inner, exception is null ? null : ErrorSignatureText.TopFrame(exception),
            1, SqlErrors.Number(exception));
    }

    /// <summary>Records <paramref name="count"/> occurrences of a signature. Desktop rows are capped at
    /// <see cref="DesktopCapacity"/> and evict among themselves; all rows share the <see cref="Capacity"/>.</summary>
    public void Record(string origin, string source, string template, string? exceptionType,
        string? innerType, string? frame, int count, int? sqlNumber = null)
    {
        if (count <= 0) return;
        var key = new HealthErrorSignatureDto
        {
            Origin = origin == "desktop" ? "desktop" : "server", Source = Clamp(source, 80),
            Template = Clamp(template, 200), ExceptionType = exceptionType is null ? null : Clamp(exceptionType, 120),
            InnerExceptionType = innerType is null ? null : Clamp(innerType, 120),
            Frame = frame is null ? null : Clamp(frame, 160), SqlNumber = sqlNumber,
        };
        // The unit-separator character joins the key fields so that values holding ordinary text
        // can't run into each other.
        var mapKey = string.Join('\u001f', key.Origin, key.Source, key.Template, key.ExceptionType,
            key.InnerExceptionType, key.Frame, key.SqlNumber);

        var now = time.GetUtcNow();
        // Hour number since the Unix epoch. Its value modulo 24 picks the ring slot, so hour
        // 481,234 goes to slot 10.
        var hour = now.ToUnixTimeSeconds() / 3600;
        var index = (int)(hour % Window);

        lock (_lock)
        {
            if (!_entries.TryGetValue(mapKey, out var entry))
            {
                // A desktop row only evicts another desktop row, so desktop reports can never push
                // out server rows. Server rows may evict any row.
                if (key.Origin == "desktop"
                    && _entries.Values.Count(x => x.Key.Origin == "desktop") >= DesktopCapacity)
                    EvictOne(hour, "desktop");
                else if (_entries.Count >= Capacity) EvictOne(hour, null);
                _entries[mapKey] = entry = new Entry(key) { FirstSeen = now };
            }
            // A stale (zero-in-window) entry that's seeing new events is a fresh appearance, not the old one.
            else if (entry.WindowTotal(hour) == 0) entry.FirstSeen = now;
            // The slot's stamp says which hour its count belongs to. A slot last written 24 or
            // more hours ago is reset before it is added to.
            if (entry.Stamps[index] != hour) { entry.Stamps[index] = hour; entry.Buckets[index] = 0; }
            entry.Buckets[index] += count;
            entry.LastSeen = now;
        }
    }

    /// <summary>Distinct signatures with a non-zero count over the last 24 hours, count-descending.</summary>
    public List<HealthErrorSignatureDto> Top(int take)
    {
        // Entries whose buckets have all fallen outside the window are still held, but Top leaves
        // them out. They go only when evicted.
        var hour = time.GetUtcNow().ToUnixTimeSeconds() / 3600;
        lock (_lock)
        {
            return _entries.Values.Select(e => new { E = e, Total = e.WindowTotal(hour) })
                .Where(x => x.Total > 0)
                .OrderByDescending(x => x.Total).ThenByDescending(x => x.E.LastSeen)
                .Take(Math.Max(0, take))
                .Select(x => new HealthErrorSignatureDto
                {
                    Origin = x.E.Key.Origin, Source = x.E.Key.Source, Template = x.E.Key.Template,
                    ExceptionType = x.E.Key.ExceptionType, InnerExceptionType = x.E.Key.InnerExceptionType,
                    SqlNumber = x.E.Key.SqlNumber, Frame = x.E.Key.Frame, Count = x.Total,
                    FirstSeenAt = x.E.FirstSeen, LastSeenAt = x.E.LastSeen,
                })
                .ToList();
        }
    }

    /// <summary>
    /// Evicts the coldest entry — of the given origin, or of all entries when <paramref name="origin"/> is null:
    /// the one with the fewest in-window events, ties broken by oldest <c>LastSeen</c>.
    /// </summary>
    private void EvictOne(long hour, string? origin)
    {
        string? worstKey = null;
        // Starting at int.MaxValue means the first matching entry is always picked. If no entry
        // has the origin, nothing is removed.
        var worstTotal = int.MaxValue;
        var worstLast = DateTimeOffset.MaxValue;
        foreach (var (mapKey, entry) in _entries)
        {
            if (origin is not null && entry.Key.Origin != origin) continue;
            var total = entry.WindowTotal(hour);
            if (total < worstTotal || total == worstTotal && entry.LastSeen < worstLast)
            {
                worstKey = mapKey;
                worstTotal = total;
                worstLast = entry.LastSeen;
            }
        }
        if (worstKey is not null) _entries.Remove(worstKey);
    }

    /// <summary>
    /// Message-template placeholders such as <c>{Name}</c>; they are kept as they are, while the text between
    /// them is passed through <see cref="PiiMasker"/>. This only touches the admin-visible signature text.
    /// </summary>
    [GeneratedRegex(@"\{[^{}\r\n]{1,64}\}", RegexOptions.CultureInvariant)]
    private static partial Regex ParameterPlaceholder();

    public static string SanitizeTemplate(string? template)
    {
        if (string.IsNullOrWhiteSpace(template)) return "unknown";
        var clean = new System.Text.StringBuilder(template.Length);
        foreach (var c in template) clean.Append(char.IsControl(c) ? ' ' : c);
        var cleaned = clean.ToString().Trim();
        // The cut is made before the regex runs, so a long template costs bounded regex work. The
        // result is clamped to 200 anyway.
        if (cleaned.Length > 1000) cleaned = cleaned[..1000]; // bound regex work even on legitimate templates

        var output = new System.Text.StringBuilder(cleaned.Length);
        var cursor = 0;
        foreach (Match match in ParameterPlaceholder().Matches(cleaned))
        {
            // Only the text between placeholders is masked, so names like {OrderId} stay readable
            // on the admin page.
            if (match.Index > cursor) output.Append(PiiMasker.Mask(cleaned[cursor..match.Index]));
            output.Append(match.Value);
            cursor = match.Index + match.Length;
        }
        if (cursor < cleaned.Length) output.Append(PiiMasker.Mask(cleaned[cursor..]));
        return Clamp(output.ToString(), 200);
    }

    private static string Clamp(string value, int limit) => value.Length <= limit ? value : value[..limit];

    private sealed class Entry(HealthErrorSignatureDto key)
    {
        public HealthErrorSignatureDto Key => key;
        public int[] Buckets { get; } = new int[ErrorSignatureBook.Window];
        public long[] Stamps { get; } = new long[ErrorSignatureBook.Window];
        public DateTimeOffset FirstSeen { get; set; }
        public DateTimeOffset LastSeen { get; set; }

        public int WindowTotal(long hour)
        {
            var total = 0;
            for (var i = 0; i < ErrorSignatureBook.Window; i++)
                if (Stamps[i] > hour - ErrorSignatureBook.Window && Stamps[i] <= hour) total += Buckets[i];
            return total;
        }
    }
}
