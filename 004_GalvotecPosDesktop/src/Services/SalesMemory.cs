using System.Text.Json;
using Galvotec.Pos.Desktop.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Desktop.Services;

/// <summary>
/// What this till sells most (for the favourites tile) and the options last chosen for each
/// product. Kept in a small file under the app data root; demo mode keeps it in memory only.
/// </summary>
public sealed class SalesMemory : ISalesMemory
{
    private readonly object _gate = new();
    private readonly string? _path;
    private readonly Dictionary<Guid, Entry> _entries;

    private SalesMemory(string? path)
    {
        _path = path;
        _entries = Read(path);
    }

    public static string FilePath => Path.Combine(AppPaths.Root, "sales-memory.json");

    public static ISalesMemory Create(IServiceProvider services) =>
        new SalesMemory(services.GetRequiredService<StartupOptions>().Demo ? null : FilePath);

    public IReadOnlyList<Guid> TopProducts(int count)
    {
        lock (_gate)
            return _entries.OrderByDescending(e => e.Value.Quantity).Take(count).Select(e => e.Key).ToList();
    }

    public ProductChoice? LastChoice(Guid productId)
    {
        lock (_gate)
            return _entries.TryGetValue(productId, out var entry) ? entry.Choice : null;
    }

    public void RecordAdd(Guid productId, decimal quantity, ProductChoice? choice)
    {
        string json;
        lock (_gate)
        {
            var entry = _entries.TryGetValue(productId, out var found) ? found : new Entry(0m, null);
            // A product added without options keeps the options chosen last time.
            _entries[productId] = new Entry(entry.Quantity + quantity, choice ?? entry.Choice);
            json = JsonSerializer.Serialize(_entries);
        }

        if (_path is null) return;
        // Written off the UI thread; a failed write only loses this add.
        _ = Task.Run(() =>
        {
            try
            {
                AppPaths.EnsureDirectory(_path);
                File.WriteAllText(_path, json);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        });
    }

    private static Dictionary<Guid, Entry> Read(string? path)
    {
        try
        {
            if (path is not null && File.Exists(path))
                return JsonSerializer.Deserialize<Dictionary<Guid, Entry>>(File.ReadAllText(path)) ?? [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }

        return [];
    }

    private sealed record Entry(decimal Quantity, ProductChoice? Choice);
}
