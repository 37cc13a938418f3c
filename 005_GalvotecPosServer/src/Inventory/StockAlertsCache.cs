using System.Collections.Concurrent;
using Galvotec.Pos.Contracts.Inventory;

namespace Galvotec.Pos.Server.Inventory;

/// <summary>
/// Kritik stok ve SKT uyarılarının kısa ömürlü önbelleği: bildirim kartları her istekte stok
/// defterini taramaz. Alarm ve SKT servisleri olay yayımlamadan önce <see cref="RefreshNowAsync"/>
/// ile önbelleği tazeler.
/// </summary>
public sealed class StockAlertsCache(IServiceScopeFactory scopes, TimeProvider time)
{
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(1);

    private readonly ConcurrentDictionary<int, (DateTimeOffset At, StockAlertsDto Alerts)> _entries = new();

    /// <summary>Verilen SKT penceresi için uyarılar; bir dakikadan eski sonuç yeniden hesaplanır.</summary>
    public async Task<StockAlertsDto> GetAsync(int days, CancellationToken ct)
    {
        if (_entries.TryGetValue(days, out var entry) && time.GetUtcNow() - entry.At < Lifetime)
            return entry.Alerts;
        return await LoadAsync(days, ct);
    }

    /// <summary>Önbellekteki her pencereyi hemen yeniden hesaplar.</summary>
    public async Task RefreshNowAsync(CancellationToken ct)
    {
        foreach (var days in _entries.Keys.ToList())
            await LoadAsync(days, ct);
    }

    private async Task<StockAlertsDto> LoadAsync(int days, CancellationToken ct)
    {
        using var scope = scopes.CreateScope();
        var alerts = await scope.ServiceProvider.GetRequiredService<InventoryQueries>().AlertsAsync(days, ct);
        _entries[days] = (time.GetUtcNow(), alerts);
        return alerts;
    }
}
