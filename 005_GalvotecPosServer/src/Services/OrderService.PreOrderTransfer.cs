/*
 * Moves a reservation's pre-order lines into an existing order and sends them to the kitchen. It
 * first checks that the reservation has arrived and that its pre-order exists and is not yet
 * transferred. It then batch-loads the products, categories, tax rates and modifier groups the
 * lines need and builds each line through LineBuilder and order.AddLine. The lines that were added
 * go to the kitchen together. Finally the pre-order is stamped as transferred and a security event
 * is recorded.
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
    /// <summary>Prebacuje stavke PreOrder-a u Order i šalje ih na kuhinju. Vraća poslate stavke i da li je to prvi kuhinjski tiket.</summary>
    public async Task<(IReadOnlyList<OrderLine> Lines, bool First)> TransferPreOrderAsync(Guid reservationId, Order order, OpContext ctx, CancellationToken ct)
    {
        var reservation = await db.Reservations.FirstOrDefaultAsync(r => r.Id == reservationId, ct) ?? throw new NotFoundException("Rezervacija", reservationId);
        // Reservations in any other status are rejected, so a pre-order can only be transferred
        // once the guests are marked as arrived.
        if (reservation.Status != ReservationStatus.Arrived) throw new DomainException("PRE_ORDER_NOT_ARRIVED");

        var po = await db.ReservationPreOrders.Include(p => p.Lines).FirstOrDefaultAsync(p => p.ReservationId == reservationId, ct);
        if (po == null) throw new DomainException("PRE_ORDER_NOT_FOUND", "PreOrder za ovu rezervaciju nije aktivan.");
        // This guard stops the same pre-order lines from being added to an order a second time.
        if (po.IsTransferred) throw new DomainException("PRE_ORDER_ALREADY_TRANSFERRED");

        // This stays an empty list when the pre-order has no lines, so the returned count is then
        // zero.
        IReadOnlyList<OrderLine> created = Array.Empty<OrderLine>();
        if (po.Lines.Count > 0)
        {
            var ids = po.Lines.Select(l => l.ProductId).Distinct().ToList();
            // Products are loaded once for all lines. AsSplitQuery keeps the two Includes from
            // producing one joined row per portion-and-group combination.
            var products = await db.Products.AsNoTracking().Include(p => p.Portions).Include(p => p.ModifierGroups).Where(p => ids.Contains(p.Id)).AsSplitQuery().ToDictionaryAsync(p => p.Id, ct);
            var categoryIds = products.Values.Select(p => p.CategoryId).Distinct().ToList();
            var categories = await db.Categories.AsNoTracking().Where(c => categoryIds.Contains(c.Id)).ToDictionaryAsync(c => c.Id, ct);
            var taxIds = products.Values.Select(p => p.TaxRateId).Distinct().ToList();
            var taxes = await db.TaxRates.AsNoTracking().Where(t => taxIds.Contains(t.Id)).ToDictionaryAsync(t => t.Id, t => t.RatePercent, ct);
            var groupIds = products.Values.SelectMany(p => p.ModifierGroups.Select(g => g.ModifierGroupId)).Distinct().ToList();
            var groups = await db.ModifierGroups.AsNoTracking().Include(g => g.Modifiers).Where(g => groupIds.Contains(g.Id)).ToListAsync(ct);

            var createdList = new List<OrderLine>();
            // Redosled po SlotNo (linije bez slot-a idu na kraj), zatim po SortOrder.
            foreach (var pl in po.Lines.OrderBy(l => l.SlotNo ?? int.MaxValue).ThenBy(l => l.SortOrder))
            {
                // A product deleted since pre-ordering only drops its own line, not the whole
                // transfer.
                if (!products.TryGetValue(pl.ProductId, out var product))
                {
                    logger.LogWarning("Sync: produkt {Name} iz PreOrder-a više ne postoji — preskočen", pl.ProductName);
                    continue;
                }
                try
                {
                    var category = categories.GetValueOrDefault(product.CategoryId);
                    var taxRate = taxes.GetValueOrDefault(product.TaxRateId);
                    var draft = LineBuilder.Build(product, category, taxRate, pl.Quantity, pl.PortionId, pl.ModifierIdList,
                        groups.Where(g => product.ModifierGroups.Any(x => x.ModifierGroupId == g.Id)).ToList(), pl.Note, pl.SlotNo);
                    // The override replaces the unit price LineBuilder computed; the other fields
                    // of the built draft are kept.
                    if (pl.PriceOverride is decimal priceOverride) draft = draft with { UnitPrice = priceOverride };
                    createdList.Add(order.AddLine(draft, ctx));
                }
                catch (DomainException dex)
                {
                    // Only DomainException is caught, so a rejected line is skipped while other
                    // exceptions still abort the transfer.
                    logger.LogWarning("Sync: stavka {Name} odbijena ({Code}) — preskočena", pl.ProductName, dex.Code);
                }
            }
            // Only the lines that were actually added are sent. With three pre-order lines and one
            // skipped, two go to the kitchen.
            created = order.SendToKitchen(createdList, ctx);
        }

        // This must be read before MarkKitchenSent on the next line, or it would always be false.
        var first = po.KitchenTicketSentAt == null;
        // An empty pre-order is still marked as transferred but never as sent to the kitchen.
        if (po.Lines.Count > 0) po.MarkKitchenSent(ctx.Now);
        po.MarkTransferred(order.Id, ctx.Now);
        db.AddSecurityEvent("PreOrder", "PreOrderTransferKitchen", order.Id.ToString(), new { reservationId, transferred = created.Count, depositInRsd = po.DepositRemaining });
        return (created, first);
    }
}
