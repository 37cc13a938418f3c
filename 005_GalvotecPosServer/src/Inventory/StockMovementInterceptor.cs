using Galvotec.Pos.Core.Inventory;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Galvotec.Pos.Server.Inventory;

/// <summary>
/// Her kayıtta eklenen stok hareketlerini (belge, satış tüketimi, iade, iptal) toplar ve kayıt
/// başarıyla bittikten sonra kalem bazında miktar farkını <see cref="StockAlertMonitor"/>
/// kuyruğuna verir. Kayıt başarısız olursa hiçbir şey kuyruğa girmez.
/// </summary>
public sealed class StockMovementInterceptor(StockAlertMonitor monitor) : SaveChangesInterceptor
{
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<DbContext, Dictionary<Guid, decimal>> _pending = new();

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        Capture(eventData.Context);
        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        Capture(eventData.Context);
        return base.SavingChanges(eventData, result);
    }

    public override ValueTask<int> SavedChangesAsync(
        SaveChangesCompletedEventData eventData, int result, CancellationToken cancellationToken = default)
    {
        Flush(eventData.Context);
        return base.SavedChangesAsync(eventData, result, cancellationToken);
    }

    public override int SavedChanges(SaveChangesCompletedEventData eventData, int result)
    {
        Flush(eventData.Context);
        return base.SavedChanges(eventData, result);
    }

    public override void SaveChangesFailed(DbContextErrorEventData eventData)
    {
        if (eventData.Context is { } context) _pending.Remove(context);
        base.SaveChangesFailed(eventData);
    }

    public override Task SaveChangesFailedAsync(DbContextErrorEventData eventData, CancellationToken cancellationToken = default)
    {
        if (eventData.Context is { } context) _pending.Remove(context);
        return base.SaveChangesFailedAsync(eventData, cancellationToken);
    }

    private void Capture(DbContext? context)
    {
        if (context is null) return;
        var deltas = new Dictionary<Guid, decimal>();
        foreach (var entry in context.ChangeTracker.Entries<StockMovement>().Where(e => e.State == EntityState.Added))
            deltas[entry.Entity.StockItemId] = deltas.GetValueOrDefault(entry.Entity.StockItemId) + entry.Entity.Quantity;
        _pending.AddOrUpdate(context, deltas);
    }

    private void Flush(DbContext? context)
    {
        if (context is null || !_pending.TryGetValue(context, out var deltas)) return;
        _pending.Remove(context);
        monitor.Enqueue(deltas);
    }
}
