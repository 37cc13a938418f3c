using System.Collections.Concurrent;

using Microsoft.AspNetCore.SignalR;

namespace Galvotec.Pos.Server.Realtime;

/// <summary>
/// Bağlı SignalR bağlantılarını cihaz bazında izler.
///
/// Cihaz pasifleştirildiğinde veya yedek geri yüklendikten sonra
/// ilgili bağlantılar Abort() ile sunucu tarafından kesilir.
/// </summary>
public sealed class HubConnectionRegistry
{
    /// <summary>
    /// Keyed by connection id, so one device may have several entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, (Guid DeviceId, HubCallerContext Context)> _connections = new();

    public void Add(Guid deviceId, HubCallerContext context)
    {
        // Re-adding the same connection id overwrites the earlier entry instead of duplicating it.
        _connections[context.ConnectionId] = (deviceId, context);
    }

    public void Remove(HubCallerContext context)
    {
        _connections.TryRemove(context.ConnectionId, out _);
    }

    /// <summary>
    /// This scans all connections, so the cost grows with the number of connected clients.
    /// </summary>
    public int Count(Guid deviceId) => _connections.Values.Count(c => c.DeviceId == deviceId);

    /// <summary>Tüm bağlı istemcilerin oturumunu kapatır (yedek geri yüklendikten sonra).</summary>
    public int AbortAll()
    {
        var count = 0;
        // A snapshot is taken so entries can be removed while iterating.
        foreach (var (connectionId, (_, context)) in _connections.ToArray())
        {
            // Each connection is aborted before its entry is removed; the later disconnect's
            // Remove then finds nothing, which is harmless.
            context.Abort();
            _connections.TryRemove(connectionId, out _);
            count++;
        }
        return count;
    }

    public int AbortDevice(Guid deviceId)
    {
        var count = 0;
        // Only connections registered for this device are aborted; the return value is how many
        // were cut, and 0 means none were found.
        foreach (var (connectionId, (connectionDeviceId, context)) in _connections.ToArray())
        {
            if (connectionDeviceId != deviceId)
            {
                continue;
            }
            context.Abort();
            _connections.TryRemove(connectionId, out _);
            count++;
        }
        return count;
    }
}
