/*
 * Keeps rolling per-minute counts of health events for the last day, with one ring of 1440 slots
 * for each Kind, and sorts log events and client-reported errors into those kinds. Each slot
 * stores a count together with the absolute Unix minute it belongs to. Add resets a slot when it
 * is reused for a later minute, and Count sums only the slots whose minute falls inside the
 * requested window. Observe picks kinds from the level, source context, template text and
 * exception chain. It also passes Error-level events and client errors to the signature book. All
 * slot access happens under one lock, and PermissionErrorSeen is raised after that lock is
 * released.
 */
using Galvotec.Pos.Contracts.Health;
using Serilog.Core;
using Serilog.Events;

namespace Galvotec.Pos.Server.Health;

/// <summary>Zliczanie zdarzeń KROCZĄCE, w minutowych kubełkach z ostatniej doby.</summary>
public sealed class HealthCounters
{
    /// <summary>Wywoływane przy każdym zliczonym błędzie uprawnień.</summary>
    public event Action? PermissionErrorSeen;

    /// <summary>
    /// One slot per minute of a day; a minute's slot index is its Unix minute modulo 1440.
    /// </summary>
    private const int Buckets = 1440;             // minuty w dobie
    private readonly TimeProvider _time;
    private readonly object _lock = new();
    /// <summary>
    /// Event counts per Kind, indexed by ring slot.
    /// </summary>
    private readonly Dictionary<Kind, int[]> _counter =
        Enum.GetValues<Kind>().ToDictionary(k => k, _ => new int[Buckets]);
    /// <summary>
    /// The absolute Unix minute each slot currently holds, used to tell a fresh slot from one left
    /// over from a day or more ago.
    /// </summary>
    private readonly Dictionary<Kind, long[]> _minute =
        Enum.GetValues<Kind>().ToDictionary(k => k, _ => new long[Buckets]);

    private readonly ErrorSignatureBook _signatures;

    public HealthCounters(TimeProvider? time = null)
    {
        _time = time ?? TimeProvider.System;
        _signatures = new ErrorSignatureBook(_time);
    }

    /// <summary>Rejestr wyjątków i szablonów komunikatów.</summary>
    public ErrorSignatureBook Signatures => _signatures;

    public enum Kind { Error, Warning, ServiceRestart, Sql, Fiscal, Print, Permission }

    public void Add(Kind kind, int count = 1)
    {
        // Example: at Unix second 1,700,000,040 the minute is 28,333,334, and 28,333,334 % 1440
        // gives slot 1334.
        var minute = _time.GetUtcNow().ToUnixTimeSeconds() / 60;
        var bucket = (int)(minute % Buckets);
        lock (_lock)
        {
            // A slot still tagged with an older minute is reset before counting, so counts from a
            // previous day never add onto today's.
            if (_minute[kind][bucket] != minute) { _minute[kind][bucket] = minute; _counter[kind][bucket] = 0; }
            _counter[kind][bucket] += count;
        }
        // The event is raised outside the lock, so handlers do not hold it while they run.
        if (kind == Kind.Permission)
        {
            PermissionErrorSeen?.Invoke();
        }
    }

    /// <summary>Suma zdarzeń z ostatnich <paramref name="window"/>; szybko, bez alokacji (pętla po 1440 int).</summary>
    public int Count(Kind kind, TimeSpan window)
    {
        var now = _time.GetUtcNow().ToUnixTimeSeconds() / 60;
        // The window is clamped to 1..1440 minutes and its fraction is dropped by the cast (2.5
        // becomes 2). For 15 minutes at now = 1000, since = 986, which covers minutes 986 to 1000,
        // fifteen slots including the current one.
        var since = now - (long)Math.Clamp(window.TotalMinutes, 1, Buckets) + 1;
        var sum = 0;
        lock (_lock)
        {
            for (var i = 0; i < Buckets; i++)
            {
                // Both bounds are checked, so stale slots and slots tagged with a later minute are
                // skipped.
                if (_minute[kind][i] >= since && _minute[kind][i] <= now) { sum += _counter[kind][i]; }
            }
        }
        return sum;
    }

    /// <summary>Zlicza zdarzenie logu — tylko Warning i wyżej.</summary>
    public void Observe(LogEventLevel level, string? sourceContext, string messageTemplate, Exception? exception)
    {
        if (level < LogEventLevel.Warning) { return; }

        var typeName = exception?.GetType().Name;
        var source = sourceContext ?? "?";
        // Template, exception type name and inner exception type name are joined for substring
        // matching; missing parts become empty strings.
        var text = messageTemplate + " " + typeName + " " + exception?.InnerException?.GetType().Name;

        if (level >= LogEventLevel.Error)
        {
            Add(Kind.Error);
            // A failure while recording the signature is swallowed, so counting from the log path
            // does not throw.
            try { Signatures.RecordLog(sourceContext, messageTemplate, exception); } catch { }
        }
        else { Add(Kind.Warning); }

        if (source.EndsWith("BackendController", StringComparison.Ordinal)
            && text.Contains("Uruchomiono", StringComparison.Ordinal))
        {
            Add(Kind.ServiceRestart);
        }

        bool isSql = LooksLikeSql(exception) || level >= LogEventLevel.Error && text.Contains("SqlException", StringComparison.Ordinal);
        // && binds tighter than ||, so a source containing KSeF counts only at Error level, while
        // KSeF in the text counts at Warning level too. Print matching below follows the same
        // shape, with lowercase "print" in the text.
        bool isFiscal = level >= LogEventLevel.Error && source.Contains("KSeF", StringComparison.Ordinal) || text.Contains("KSeF", StringComparison.Ordinal);
        bool isPrint = level >= LogEventLevel.Error && source.Contains("Print", StringComparison.Ordinal) || text.Contains("print", StringComparison.Ordinal);
        // The flags are independent, so a single log event can increment several kinds at once.
        bool isPermission = LooksLikePermission(exception) || text.Contains("non autoris", StringComparison.Ordinal) || text.Contains("odmowa dostępu", StringComparison.Ordinal);

        if (isSql) { Add(Kind.Sql); }
        if (isFiscal) { Add(Kind.Fiscal); }
        if (isPrint) { Add(Kind.Print); }
        if (isPermission) { Add(Kind.Permission); }
    }

    /// <summary>Błąd zgłoszony przez klienta; nieznany rodzaj jest odrzucany.</summary>
    public bool ObserveClientError(string kind, string source, string exceptionType, string innerType, string frame, int count)
    {
        var template = ClientErrorKinds.Template(kind);
        // An unknown client kind has no template and is rejected before anything is counted.
        if (template is null) { return false; }
        // Example: a reported count of 0 or -3 is counted as 1, and 1000 is counted as 50.
        count = Math.Clamp(count, 1, 50);
        Add(ClientErrorKinds.IsWarning(kind) ? Kind.Warning : Kind.Error, count);
        Signatures.Record(SignatureOrigin.Client, source, template,
            exceptionType, innerType, frame, count);
        return true;
    }

    private static bool LooksLikeSql(Exception? ex)
    {
        // Walks the whole inner-exception chain and compares only the type's short name, so any
        // class named SqlException matches regardless of its namespace.
        for (var inner = ex; inner is not null; inner = inner.InnerException)
        {
            if (inner.GetType().Name == "SqlException") { return true; }
        }
        return false;
    }

    private static bool LooksLikePermission(Exception? ex)
    {
        for (var inner = ex; inner is not null; inner = inner.InnerException)
        {
            // The is test also matches subclasses of UnauthorizedAccessException anywhere in the
            // chain.
            if (inner is UnauthorizedAccessException) { return true; }
        }
        return false;
    }
}
