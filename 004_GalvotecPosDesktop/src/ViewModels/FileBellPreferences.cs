/*
 * Stores two bell preferences in a JSON file: whether the hint was shown, and a list of seen
 * notification keys capped at MaxSeenKeys. The constructor loads the file once, and a read or
 * parse failure falls back to the defaults. Each Mark call changes state under _gate, then Save
 * copies a snapshot and starts an asynchronous write. The _write semaphore lets only one write run
 * at a time, and LastSave holds the most recent write task. With a null path (demo), nothing is
 * read or written and the state lives only in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Galvotec.Pos.Desktop.Infrastructure;
using Microsoft.Extensions.Logging;using Microsoft.Extensions.Logging.Abstractions;

namespace Galvotec.Pos.Desktop.ViewModels;

public sealed class FileBellPreferences : IBellPreferences
{
    /// <summary>Sınırsız büyümesin; en eski anahtarlar düşsün.</summary>
    internal const int MaxSeenKeys = 50;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly string? _path;
    private readonly ILogger _log;
    /// <summary>
    /// Guards _hintShown and _seen, which callers may reach from several threads.
    /// </summary>
    private readonly object _gate = new();
    private readonly SemaphoreSlim _write = new(1, 1);
    private bool _hintShown;
    private List<string> _seen = [];

    public FileBellPreferences(string? path, ILogger? log = null)
    {
        _path = path;
        _log = log ?? NullLogger.Instance;
        if (path is null || !File.Exists(path))
        {
            return;
        }

        try
        {
            var saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(path), Json);
            // "== true" turns a null document or a missing flag into false.
            _hintShown = saved?.HintShown == true;
            // Blank keys are dropped and only the newest are kept; a file with 60 keys loads its
            // last 50.
            _seen = saved?.Seen?.Where(k => !string.IsNullOrWhiteSpace(k)).TakeLast(MaxSeenKeys).ToList() ?? [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Bozuk tercih zili susturmaz; aynı türlerin bir sonraki anlık durumda yeniden gösterilmesi daha güvenli.
            _log.LogInformation("Zil tercihi okunamadı (varsayılan kullanılır): {Error}", ex.Message);
        }
    }

    /// <summary>Yol seçimi merkezde kalsın diye uygulama bileşimi üretici üzerinden yapar.</summary>
    public static FileBellPreferences ForApp(bool demo, ILogger? log = null) =>
        new(demo ? null : Path.Combine(AppPaths.Root, "zil.json"), log);

    /// <summary>Kaydedici uygulama kapanışından önce bekler; yazma sırası iç kilitle korunur.</summary>
    internal Task LastSave { get; private set; } = Task.CompletedTask;

    public bool HintShown
    {
        get { lock (_gate) return _hintShown; }
    }

    public void MarkHintShown()
    {
        lock (_gate) _hintShown = true;
        Save();
    }

    public bool IsSeen(string key)
    {
        lock (_gate) return _seen.Contains(key);
    }

    public void MarkSeen(string key)
    {
        lock (_gate)
        {
            // Remove then Add moves an existing key to the end, so the list is ordered by the most
            // recent mark and a duplicate is never stored twice.
            _seen.Remove(key);
            _seen.Add(key);
            if (_seen.Count > MaxSeenKeys)
            {
                // For example, with 50 keys and a new one the count is 51, and RemoveRange(0, 1)
                // drops the oldest.
                _seen.RemoveRange(0, _seen.Count - MaxSeenKeys);
            }
        }
        Save();
    }

    internal IReadOnlyList<string> SeenKeys
    {
        get { lock (_gate) return [.. _seen]; }
    }

    private void Save()
    {
        if (_path is null)
        {
            return;
        }

        Saved snapshot;
        lock (_gate)
        {
            // The list is copied under the lock so the write never serializes a list that a later
            // MarkSeen is changing.
            snapshot = new Saved(_hintShown, [.. _seen]);
        }

        // Each Save replaces LastSave, so only the newest write task can be awaited.
        LastSave = WriteAsync(_path, snapshot);
    }

    private async Task WriteAsync(string path, Saved snapshot)
    {
        await _write.WaitAsync().ConfigureAwait(false);
        try
        {
            await AppPaths.WriteAtomicAsync(path, stream => JsonSerializer.SerializeAsync(stream, snapshot, Json))
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Write errors are logged and swallowed, so LastSave does not fault for them.
            _log.LogInformation("Zil tercihi kaydedilemedi: {Error}", ex.Message);
        }
        finally
        {
            _write.Release();
        }
    }

    /// <summary>
    /// With web defaults the file uses camelCase names, for example "hintShown" and "seen".
    /// </summary>
    private sealed record Saved(bool HintShown, List<string> Seen);
}
