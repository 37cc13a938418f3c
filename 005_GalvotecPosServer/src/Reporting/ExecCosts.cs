/*
 * Builds per-product cost totals for the executive reports from sale and comp stock movements tied
 * to a caller-supplied orders query, optionally narrowed to one product category.
 */
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Reporting;

/// <summary>Karışık SaleCost sorguları — Executive Reports.</summary>
public static class ExecCosts
{
    /// Menü-çıkan satışların (FK <c>StockMovement.OrderId</c> → <c>Order.Id</c>) maliyet kırılımı.
    /// Yalnız Order-FK olan hareketler: FK'sız kayıtlar dışarıda kalır — satış maliyeti
    /// menü satışlarından gelir.
    public static async Task<List<SaleCostRow>> SaleCostsAsync(
        PosDbContext db,
        IQueryable<Order> orders,
        Guid? categoryId,
        CancellationToken ct)
    {
        // The caller's orders query sets the scope, such as period or area, because a movement
        // counts only when its OrderId matches an order in that query.
        var movements = db.StockMovements.AsNoTracking()
            .Join(orders, m => m.OrderId, o => (Guid?)o.Id, (m, o) => new { m, o })
            .Where(x =>
                x.m.Type == StockMovementType.Sale ||
                x.m.Type == StockMovementType.Comp)
            .Select(x => x.m);

        if (categoryId is { } cat)
        {
            // A correlated product lookup filters by category, so movements whose product is
            // missing or in another category drop out.
            movements = movements.Where(m => db.Products.Any(p =>
                p.Id == m.ProductId && p.CategoryId == cat));
        }

        // Grouping by product and type gives separate Sale and Comp rows; for example, Sale
        // movements costing 3 and 4 for one product yield a single row with a total of 7.
        return await movements
            .GroupBy(m => new { m.ProductId, m.Type })
            .Select(g => new SaleCostRow(g.Key.ProductId, g.Key.Type, g.Sum(m => m.TotalCost)))
            .ToListAsync(ct);
    }
}
