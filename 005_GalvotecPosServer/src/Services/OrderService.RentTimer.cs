/*
 * Starts a timed rental charge on an order. It loads the rented product with its portions, the
 * product's category and its tax rate percentage, builds one order line from them, and passes that
 * line with the rent rule to the order to start the timer.
 */
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Services;

public sealed partial class OrderService
{
    /// <summary>
    /// Kreira timed-rent liniju na orderu: učita Product (s porcijama) + Category + TaxRate,
    /// materijalizira liniju preko <see cref="LineBuilder.Build"/> i pokreće timer u agregatu
    /// (<see cref="Order.StartTimeCharge"/>).
    /// </summary>
    public async Task StartRentTimerAsync(Order order, Galvotec.Pos.Core.Floor.EffectiveTimeCharge rent, OpContext ctx, CancellationToken ct)
    {
        var productId = rent.ProductId;
        var rule = rent.Rule;
        // A missing product throws NotFoundException. No-tracking reads keep these lookups out of
        // the context's change tracking.
        var product = await db.Products.AsNoTracking().Include(p => p.Portions).FirstOrDefaultAsync(p => p.Id == productId, ct)
            ?? throw new NotFoundException(nameof(Product), productId);
        // Category may come back null and is passed on unchanged.
        var category = await db.Categories.AsNoTracking().FirstOrDefaultAsync(c => c.Id == product.CategoryId, ct);
        // With no matching tax rate row, this yields the default value of RatePercent's type.
        var taxRatePct = await db.TaxRates.AsNoTracking().Where(t => t.Id == product.TaxRateId).Select(t => t.RatePercent).FirstOrDefaultAsync(ct);
        var line = LineBuilder.Build(product, category, taxRatePct, 1, null, null, Array.Empty<ModifierGroup>());
        order.StartTimeCharge(line, rule, ctx);
    }
}
