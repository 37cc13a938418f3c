/*
 * Persists start and crash timestamps to Health/run-history.json under the data directory, so the
 * counts survive restarts. The constructor loads the saved state and counts the previous run as a
 * crash if it never cleared Running. It then drops entries older than seven days, records this
 * start, sets Running and writes the file. MarkCleanShutdown clears Running, so the next start
 * does not count a crash. Crashes and Starts count entries inside a window under a lock.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galvotec.Pos.Server.Health;

/// <summary>Zapisana na dysku lista startów i „nieuczciwych“ uruchomień — samo liczenie w pamięci zerowałoby się razem z rozruchem.</summary>
public sealed partial class RunHistory
{
    public sealed class State
    {
        [JsonPropertyName("running")] public bool Running { get; set; }
        [JsonPropertyName("lastStartAt")] public DateTimeOffset? LastStartAt { get; set; }
        [JsonPropertyName("crashes")] public List<DateTimeOffset> Crashes { get; set; } = [];
        [JsonPropertyName("starts")] public List<DateTimeOffset> Starts { get; set; } = [];
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly object _gate = new();
    private readonly string _path;
    private readonly TimeProvider _time;
    private State _state;
    private readonly DateTimeOffset _startedAt;

    public RunHistory(string dataDirectory, TimeProvider? time = null)
    {
        _time = time ?? TimeProvider.System;
        _path = Path.Combine(dataDirectory, "Health", "run-history.json");
        _state = LoadState(_path);
        var now = _time.GetUtcNow();
        /// Brak znacznika czystego zamknięcia = poprzednie uruchomienie padło; liczymy je wg czasu jego startu.
        if (_state.Running && _state.LastStartAt.HasValue) { _state.Crashes.Add(_state.LastStartAt.Value); }
        // Entries are pruned only here, with seven-day retention, so a window longer than seven
        // days counts the same entries as a seven-day one.
        _state.Crashes.RemoveAll(c => now - c > TimeSpan.FromDays(7));
        _state.Starts.Add(now);
        _state.Starts.RemoveAll(c => now - c > TimeSpan.FromDays(7));
        _state.Running = true;
        _state.LastStartAt = now;
        _startedAt = now;
        Flush();
    }

    public DateTimeOffset StartedAt => _startedAt;

    public int Crashes(TimeSpan window)
    {
        var now = _time.GetUtcNow();
        // The window bound is inclusive, and it is measured from the current time, not from the
        // start of this run.
        lock (_gate) { return _state.Crashes.Count(c => now - c <= window); }
    }

    public int Starts(TimeSpan window)
    {
        var now = _time.GetUtcNow();
        lock (_gate) { return _state.Starts.Count(c => now - c <= window); }
    }

    public void MarkCleanShutdown()
    {
        lock (_gate) { _state.Running = false; }
        Flush();
    }

    private static State LoadState(string path)
    {
        try
        {
            // A file that deserializes to null, such as one containing only null, also yields an
            // empty state.
            return File.Exists(path) ? JsonSerializer.Deserialize<State>(File.ReadAllText(path), Json) ?? new State() : new State();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Uszkodzony lub zablokowany plik historii — lepiej wystartować od zera, niż nie wystartować wcale.
            return new State();
        }
    }
}
