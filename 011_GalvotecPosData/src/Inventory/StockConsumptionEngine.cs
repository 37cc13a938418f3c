/*
 * Stages stock consumption from the EF Core change tracker for order lines whose current
 * consumption differs from what was last recorded. ApplyAsync gathers added or modified order
 * lines, plus every line of an order whose Status changed. It resolves each order's status and
 * business date, then compares StockConsumptionRules.Desired against the stored StockLineState.
 * For each line that differs, it loads posted movement totals, recipes, modifier effects, stock
 * items and warehouses, and lets StockConsumptionPlanner.Plan build movements. Movements and
 * states are added to the context but not saved, and are returned as a batch that Rollback can
 * undo on the same context.
 */
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Data.Auditing;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Data.Inventory;

/// <summary>
/// Records exactly what ApplyAsync added to or changed in the context, so Rollback can reverse
/// those entries and no others.
/// </summary>
public sealed record StockConsumptionBatch
{
    public List<StockMovement> Movements { get; } = [];
    public List<StockLineState> AddedStates { get; } = [];
    public List<StockLineState> ModifiedStates { get; } = [];
}

internal static class StockConsumptionEngine
{
    public static async Task<StockConsumptionBatch?> ApplyAsync(
        PosDbContext db,
        IAuditContext audit,
        CancellationToken ct,
        bool recipesEnabled = true)
    {
        var tracker = db.ChangeTracker;
        var lines = tracker.Entries<OrderLine>()
            .Where(e => e.State is EntityState.Added or EntityState.Modified)
            .Select(e => e.Entity)
            .ToList();
        var changed = tracker.Entries<Order>()
            .Where(e => e.State == EntityState.Modified && e.Property(o => o.Status).IsModified)
            .ToList();
        foreach (var e in changed)
            lines.AddRange(e.Entity.Lines);
        // A line can appear twice, once as a tracked modified entry and again through its order's
        // Lines, so lines are deduplicated by Id.
        lines = [.. lines.DistinctBy(l => l.Id)];
        if (lines.Count == 0)
            return null;

        // Takes the first entry per Id so ToDictionary cannot throw on a repeated key.
        var orders = tracker.Entries<Order>()
            .Select(e => e.Entity)
            .GroupBy(o => o.Id)
            .ToDictionary(g => g.Key, g => (g.First().Status, g.First().BusinessDate));
        // Orders that are not tracked are read without tracking; an id the database does not
        // return stays absent, and its lines are skipped in the loop below.
        var missing = lines.Select(l => l.OrderId).Distinct().Where(id => !orders.ContainsKey(id)).ToList();
        if (missing.Count > 0)
        {
            var loaded = await db.Orders.AsNoTracking()
                .Where(o => missing.Contains(o.Id))
                .Select(o => new { o.Id, o.Status, o.BusinessDate })
                .ToListAsync(ct);
            foreach (var id in loaded)
                orders[id.Id] = (id.Status, id.BusinessDate);
        }

        var lineIds = lines.Select(l => l.Id).ToList();
        var states = await db.StockLineStates.Where(s => lineIds.Contains(s.OrderLineId))
            .ToDictionaryAsync(s => s.OrderLineId, ct);

        var candidates = new List<(OrderLine Line, ConsumptionKind Kind, decimal Qty, DateOnly Date, StockLineState? State)>();
        foreach (var line in lines)
        {
            if (!orders.TryGetValue(line.OrderId, out var o)) continue;
            var (want, qty) = StockConsumptionRules.Desired(line, o.Status);
            states.TryGetValue(line.Id, out var recorded);
            // With no recorded state, a line is skipped only when nothing is wanted. With a
            // recorded state, it is skipped when recorded.Matches accepts the wanted kind and
            // quantity, so an unchanged line produces no movements.
            if (recorded is null ? want == ConsumptionKind.None : recorded.Matches(want, qty)) continue;
            candidates.Add((line, want, qty, o.BusinessDate, recorded));
        }
        if (candidates.Count == 0)
            return null;

        // Only lines that already have a state can have earlier movements. These are summed per
        // line, item, warehouse and movement type, and each line's sums go to the planner as what
        // is already posted for it.
        var postedIds = candidates.Where(c => c.State is not null).Select(c => c.Line.Id).ToList();
        var postedDecrement = postedIds.Count == 0
            ? new List<(Guid OrderLineId, PostedNet Net)>()
            : (await db.StockMovements.AsNoTracking()
                .Where(m => m.OrderLineId != null && postedIds.Contains(m.OrderLineId!.Value))
                .GroupBy(m => new { m.OrderLineId, m.StockItemId, m.WarehouseId, m.Type })
                .Select(g => new
                {
                    g.Key.OrderLineId,
                    g.Key.StockItemId,
                    g.Key.WarehouseId,
                    g.Key.Type,
                    Quantity = g.Sum(x => x.Quantity),
                    Value = g.Sum(x => x.TotalCost)
                })
                .ToListAsync(ct))
                .Select(x => (OrderLineId: x.OrderLineId!.Value, Net: new PostedNet(x.StockItemId, x.WarehouseId, x.Type, x.Quantity, x.Value)))
                .ToList();

        // Lines whose wanted kind is None need no recipes, so only products still consuming stock
        // are looked up.
        var productIds = candidates.Where(c => c.Kind != ConsumptionKind.None).Select(c => c.Line.ProductId).Distinct().ToList();
        var recipes = productIds.Count == 0
            ? new List<Recipe>()
            : await db.Recipes.AsNoTracking().Include(r => r.Lines)
                .Where(r => productIds.Contains(r.ProductId) && r.IsActive)
                .ToListAsync(ct);
        // With recipes disabled, only resale-link recipes remain, and modifier effects are not
        // loaded at all.
        if (!recipesEnabled)
            recipes = recipes.Where(IsResaleLink).ToList();

        var modifierIds = recipesEnabled
            ? candidates.Where(c => c.Kind != ConsumptionKind.None)
                .SelectMany(c => c.Line.Modifiers.Select(m => m.ModifierId)).Distinct().ToList()
            : [];
        var effects = modifierIds.Count == 0
            ? new List<ModifierStockEffect>()
            : await db.ModifierStockEffects.AsNoTracking()
                .Where(e => modifierIds.Contains(e.ModifierId)).ToListAsync(ct);

        var itemIds = recipes.SelectMany(r => r.Lines.Select(l => l.StockItemId))
            .Concat(effects.Select(e => e.StockItemId)).Distinct().ToList();
        var items = itemIds.Count == 0
            ? new Dictionary<Guid, StockItem>()
            : await db.StockItems.AsNoTracking().Include(i => i.Conversions)
                .Where(i => itemIds.Contains(i.Id)).ToDictionaryAsync(i => i.Id, ct);

        // Warehouses are needed only when at least one stock item is involved.
        var warehouses = itemIds.Count == 0
            ? new List<Warehouse>()
            : await db.Warehouses.AsNoTracking().ToListAsync(ct);
        var warehouseResolver = new WarehouseResolver(warehouses);

        var batch = new StockConsumptionBatch();
        // One timestamp is shared by every movement and state in this batch.
        var now = DateTimeOffset.Now;
        foreach (var c in candidates)
        {
            var movements = StockConsumptionPlanner.Plan(
                new ConsumptionLineInput(c.Line.OrderId, c.Line.Id, c.Line.ProductId, c.Line.PortionId,
                    c.Line.Modifiers.Select(m => m.ModifierId).ToList(),
                    c.Line.KitchenStation, c.Date, c.Kind, c.Qty),
                postedDecrement.Where(p => p.OrderLineId == c.Line.Id).Select(p => p.Net),
                recipes.Where(r => r.ProductId == c.Line.ProductId),
                effects, items, warehouseResolver, now, audit.UserId, audit.UserName);
            // Movements are only added to the context here; persisting them is left to the
            // caller's save.
            foreach (var m in movements)
                db.StockMovements.Add(m);
            batch.Movements.AddRange(movements);

            // A line without a state gets a new one; an existing state was loaded with tracking
            // above, so Set changes it in place and the context sees it as modified.
            if (c.State is null)
            {
                var state = new StockLineState(c.Line.Id, c.Line.OrderId, c.Kind, c.Qty, now);
                db.StockLineStates.Add(state);
                batch.AddedStates.Add(state);
            }
            else
            {
                c.State.Set(c.Kind, c.Qty, now);
                batch.ModifiedStates.Add(c.State);
            }
        }
        // Null is returned instead when no line needs processing or no line's consumption changed.
        return batch;
    }

    /// <summary>
    /// A recipe that is only a purchase-to-stock link: one ingredient, quantity 1, no
    /// waste, no portion, no batch scaling.
    /// </summary>
    internal static bool IsResaleLink(Recipe r)
        => r is { PortionId: null, ScaleOfBase: null, IsActive: true, Lines.Count: 1 }
           && r.Lines[0] is { Quantity: 1, WastePercent: 0 };

    /// <summary>
    /// Detaches the batch's new movements and states so they are not inserted, and restores each
    /// modified state to its original values, marked Unchanged so it is not updated.
    /// </summary>
    public static void Rollback(PosDbContext db, StockConsumptionBatch batch)
    {
        foreach (var m in batch.Movements)
            db.Entry(m).State = EntityState.Detached;
        foreach (var s in batch.AddedStates)
            db.Entry(s).State = EntityState.Detached;
        foreach (var s in batch.ModifiedStates)
        {
            var entry = db.Entry(s);
            entry.CurrentValues.SetValues(entry.OriginalValues);
            entry.State = EntityState.Unchanged;
        }
    }
}
