using Galvotec.Pos.Delivery.Model;

namespace Galvotec.Pos.Delivery.Relay;

/// <summary>Kalıcı olmayan outbox: süreç kapanınca bekleyenler kaybolur.</summary>
public sealed class InMemoryRelayOutboxStore : IRelayOutboxStore
{
    private IReadOnlyList<RelayStatusUpdate> _items = Array.Empty<RelayStatusUpdate>();

    public Task<IReadOnlyList<RelayStatusUpdate>> LoadAsync(CancellationToken ct = default) => Task.FromResult(_items);

    public Task SaveAsync(IReadOnlyList<RelayStatusUpdate> items, CancellationToken ct = default)
    {
        _items = items.ToArray();
        return Task.CompletedTask;
    }
}

/// <summary>Outbox'ı verilen klasördeki tek bir JSON dosyasında tutar; yazma geçici dosya üzerinden yapılır.</summary>
public sealed class FileRelayOutboxStore : IRelayOutboxStore
{
    private readonly string _file;

    public FileRelayOutboxStore(string directory) => _file = Path.Combine(directory, "outbox.json");

    public async Task<IReadOnlyList<RelayStatusUpdate>> LoadAsync(CancellationToken ct = default)
    {
        if (!File.Exists(_file))
            return Array.Empty<RelayStatusUpdate>();
        var json = await File.ReadAllTextAsync(_file, ct).ConfigureAwait(false);
        return DeliveryJson.Deserialize<List<RelayStatusUpdate>>(json) ?? new List<RelayStatusUpdate>();
    }

    public async Task SaveAsync(IReadOnlyList<RelayStatusUpdate> items, CancellationToken ct = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        var temp = _file + ".tmp";
        await File.WriteAllTextAsync(temp, DeliveryJson.Serialize(items), ct).ConfigureAwait(false);
        File.Move(temp, _file, overwrite: true);
    }
}
