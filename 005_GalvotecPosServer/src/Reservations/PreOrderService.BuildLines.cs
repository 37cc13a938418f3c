/*
 * Turns pre-order line requests into saveable reservation pre-order lines. It loads the requested
 * products with their portion and modifier-group links, then their categories, tax rates and
 * modifier groups, each with a separate no-tracking query, and builds one draft per request. When
 * a set menu is given, set-menu items are grouped by slot and the per-person price is shared
 * across each slot's items. A share can split one request into two saved lines.
 */
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Reservations;

public sealed partial class PreOrderService
{
    /// <summary>
    /// On siparis kalemlerini kaydedilebilir <see cref="ReservationPreOrderLine"/>'lara cevirir.
    /// Set menu verilmisse <c>FromSetMenu</c> olan kalemler icin set menunun kisi basi fiyati
    /// ayni slottaki kalemlere dagitilir.
    /// </summary>
    public async Task<List<ReservationPreOrderLine>> BuildLinesAsync(
        IReadOnlyList<PreOrderLineRequest> requests, SetMenu? setMenu, CancellationToken ct)
    {
        // Urun bilgileri portion + modifier baglariyla.
        var productIds = requests.Select(r => r.ProductId).ToList();

        // AsSplitQuery loads the two collection includes in separate SQL queries instead of one
        // joined query.
        var products = await _db.Products.AsNoTracking()
            .Include(p => p.Portions)
            .Include(p => p.ModifierGroups)
            .Where(p => productIds.Contains(p.Id))
            .AsSplitQuery()
            .ToDictionaryAsync(p => p.Id, ct);

        var categoryIds = products.Values.Select(p => p.CategoryId).Distinct().ToList();
        var categories = await _db.Categories.AsNoTracking()
            .Where(c => categoryIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, ct);

        var taxIds = products.Values.Select(p => p.TaxRateId).Distinct().ToList();
        var taxes = await _db.TaxRates.AsNoTracking()
            .Where(t => taxIds.Contains(t.Id))
            .ToDictionaryAsync(t => t.Id, t => t.RatePercent, ct);

        var groupIds = products.Values.SelectMany(p => p.ModifierGroups)
            .Select(g => g.ModifierGroupId).Distinct().ToList();
        var groups = await _db.ModifierGroups.AsNoTracking()
            .Include(g => g.Modifiers)
            .Where(g => groupIds.Contains(g.Id))
            .ToListAsync(ct);

        // Drafts stay in request order, and their positions are the keys of setShares below, so
        // reordering this list would attach shares to the wrong lines.
        var drafts = requests.Select(r => (Request: r, Draft: BuildLineDraft(r, products, categories, taxes, groups).Draft))
            .ToList();

        // Set menu varsa fiyat slot bazinda dagitilir.
        var setShares = new Dictionary<int, SetPriceShare>();
        if (setMenu is not null)
        {
            // The index is taken before filtering, so each share can be mapped back to its
            // position in drafts.
            foreach (var bySlot in drafts.Select((d, index) => (Item: d, Index: index))
                         .Where(x => x.Item.Request.FromSetMenu)
                         .GroupBy(x => x.Item.Request.SlotNo))
            {
                // A set-menu item with no slot number aborts the whole build.
                if (bySlot.Key is null)
                    throw new DomainException("Set menu baglamasiyla gelen kalemin SlotNo degeri eksik.");

                var batch = bySlot.ToList();
                var shares = PreOrderRules.DistributeSetPrice(setMenu.PerPersonPrice,
                    batch.Select(x => (baseUnitPrice: x.Item.Draft.UnitPrice, quantity: x.Item.Draft.Quantity))
                        .ToList());

                // Shares are matched to batch items by position, so DistributeSetPrice must return
                // them in input order.
                for (var i = 0; i < batch.Count; i++)
                    setShares[batch[i].Index] = shares[i];
            }
        }

        var result = new List<ReservationPreOrderLine>();
        for (var i = 0; i < drafts.Count; i++)
        {
            var r = drafts[i].Request;
            var draft = drafts[i].Draft;

            // Secilen seceneklerin toplam fiyat farki.
            var modifiers = draft.Modifiers;
            var delta = modifiers.Sum(m => m.PriceDelta);

            // Items that are not from the set menu have no entry here, so the override is null for
            // them.
            var shareOverride = setShares.GetValueOrDefault(i);

            // For example, quantity 3 with a split price gives a line of 2 at the share's unit
            // price and a line of 1 at the split price. Both lines carry the same modifier delta.
            if (shareOverride is { SplitUnitPrice: { } splitUnitPrice })
            {
                // Kalan fark tek adetlik ayri bir satira yazilir.
                result.Add(ToLine(draft.Quantity - Decimal.One, shareOverride.UnitPrice, r,
                    draft, delta));
                result.Add(ToLine(Decimal.One, splitUnitPrice, r, draft, delta));
            }
            else
            {
                // A null unit price is passed for lines that have no set-menu share.
                result.Add(ToLine(draft.Quantity, shareOverride?.UnitPrice, r,
                    draft, delta));
            }
        }

        return result;
    }
}
