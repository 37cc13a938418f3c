/*
 * Converts a delivery-channel order's lines into POS order-line drafts. The channel's menu
 * mappings and every product, category, tax rate and mapped modifier the lines could need are
 * loaded first, so the per-line loop works only from memory. Each line's product is found through
 * its product mapping or else its POS product code, and its options become modifier drafts. The
 * unit price is worked back out of the channel's line total. Lines with no product become a
 * generic unmapped item with a note. The order's lines and options get their PosProductCode
 * overwritten as a side effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Delivery;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Delivery.Model;
using ChannelMappingKind = Galvotec.Pos.Contracts.Delivery.ChannelMappingKind;
using DeliveryChannel = Galvotec.Pos.Core.Delivery.DeliveryChannel;
using MoneyMath = Galvotec.Pos.Core.Common.MoneyMath;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Integration.Delivery;

public sealed partial class DeliveryOrderService
{
    private async Task<List<DeliveryLineDraft>> BuildDeliveryLinesAsync(DeliveryOrder order, CancellationToken ct)
    {
        // The channel kinds carry the same numbers as the stored channel.
        var channel = (DeliveryChannel)order.Channel;
        // A mapping stored with an empty store id or AnyStore is kept alongside the exact-store
        // ones, so this order's store and store-wide mappings are both candidates.
        var mappings = await _db.ChannelMenuMappings.AsNoTracking()
            .Where(m => m.Channel == channel
                        && (m.ChannelStoreId == "" || m.ChannelStoreId == ChannelMenuMapping.AnyStore || m.ChannelStoreId == order.ChannelStoreId))
            .ToListAsync(ct);

        var codes = order.Lines.Select(l => l.PosProductCode)
            .Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c!).ToList();
        var mappedIds = mappings.Where(m => m.ProductId.HasValue).Select(m => m.ProductId!.Value).ToList();
        // Codes that parse as GUIDs are also tried as product ids; codes that do not parse are
        // dropped here but still match on ShortCode below.
        var guidCodes = codes.Select(c => Guid.TryParse(c, out var g) ? g : Guid.Empty)
            .Where(g => g != Guid.Empty).ToList();

        var products = await _db.Products.AsNoTracking().Include(p => p.Portions)
            .Where(p => mappedIds.Contains(p.Id) || guidCodes.Contains(p.Id)
                        || (p.ShortCode != null && codes.Contains(p.ShortCode)))
            .ToListAsync(ct);
        var categoryIds = products.Select(p => p.CategoryId).Distinct().ToList();
        var categories = await _db.Categories.AsNoTracking().Where(c => categoryIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, ct);
        var taxRates = await _db.TaxRates.AsNoTracking().ToDictionaryAsync(t => t.Id, t => t.RatePercent, ct);

        var modifierIds = mappings.Where(m => m.ModifierId.HasValue).Select(m => m.ModifierId!.Value).ToList();
        var modifiers = await _db.Modifiers.AsNoTracking()
            .Where(m => modifierIds.Contains(m.Id)).ToDictionaryAsync(m => m.Id, ct);

        var drafts = new List<DeliveryLineDraft>();
        foreach (var line in order.Lines)
        {
            var mapping = FindMapping(mappings, line.ChannelProductId, ChannelMappingKind.Product);
            Product? product = null;
            Guid? portionId = null;
            // Only taken when a product mapping exists and names a product; its portion is kept as
            // well.
            if (mapping is { ProductId: { } pid })
            {
                product = products.FirstOrDefault(p => p.Id == pid);
                portionId = mapping.PortionId;
            }
            // Also reached when a mapped product id matched no loaded product.
            if (product == null && !string.IsNullOrWhiteSpace(line.PosProductCode))
            {
                product = Guid.TryParse(line.PosProductCode, out var guid)
                    ? products.FirstOrDefault(p => p.Id == guid)
                    : products.FirstOrDefault(p => string.Equals(p.ShortCode, line.PosProductCode, StringComparison.OrdinalIgnoreCase));
            }

            var modifierDrafts = new List<OrderLineModifierDraft>();
            var unmappedOptions = new List<string>();
            foreach (var opt in line.Options)
            {
                // Removals are never looked up and never priced.
                if (opt.IsRemoval)
                {
                    modifierDrafts.Add(new OrderLineModifierDraft(Guid.Empty, opt.Name, ModifierKind.Remove, 0m));
                    continue;
                }

                var optMapping = FindMapping(mappings, opt.ChannelOptionId, ChannelMappingKind.Option);
                Modifier? modifier = optMapping?.ModifierId is { } mid ? modifiers.GetValueOrDefault(mid) : null;
                if (modifier != null)
                {
                    // An option that has no mapped modifier but already has a code is not reported
                    // as unmapped.
                    opt.PosProductCode = modifier.Id.ToString();
                }
                else if (string.IsNullOrEmpty(opt.PosProductCode))
                {
                    unmappedOptions.Add(opt.Name);
                }

                // A priced option counts as an Extra, otherwise as an Option; for example, a price
                // of 1.50 at quantity 2 gives an Extra of 3.00.
                var lineTotal = MoneyMath.Round(opt.Price * opt.Quantity);
                modifierDrafts.Add(new OrderLineModifierDraft(
                    modifier?.Id ?? Guid.Empty,
                    modifier?.Name ?? opt.Name,
                    lineTotal > 0 ? ModifierKind.Extra : ModifierKind.Option,
                    lineTotal));
            }

            // Zero or negative quantities are treated as 1.
            var quantity = MoneyMath.RoundQuantity(line.Quantity <= 0 ? 1 : line.Quantity);
            var modifierUnitSum = modifierDrafts.Sum(m => m.PriceDelta);
            // The modifier sum is treated as a per-unit add-on, so it is taken off after dividing.
            // For example, a total of 20.00 with quantity 2 and modifiers of 3.00 gives 20.00 / 2
            // - 3.00 = 7.00. When the channel sends no total, the calculation rebuilds it from
            // UnitPrice, so the result comes back to the rounded UnitPrice.
            var baseLine = line.LineTotal > 0 ? line.LineTotal : MoneyMath.Round((line.UnitPrice + modifierUnitSum) * quantity);
            var unitPrice = MoneyMath.Round(baseLine / quantity - modifierUnitSum);
            // Clamped in case the modifiers cost more per unit than the line does.
            if (unitPrice < 0) unitPrice = 0;

            string? note = null;
            OrderLineDraft orderDraft;
            if (product != null)
            {
                // A mapped portion id that is not among the product's portions leaves the portion
                // null; with no mapped portion, the lowest SortOrder wins.
                var portion = portionId.HasValue
                    ? product.Portions.FirstOrDefault(p => p.Id == portionId.Value)
                    : product.Portions.OrderBy(p => p.SortOrder).FirstOrDefault();
                var category = categories.GetValueOrDefault(product.CategoryId);
                line.PosProductCode = product.ShortCode ?? product.Id.ToString();
                orderDraft = new OrderLineDraft(
                    product.Id,
                    product.Name,
                    portion?.Id,
                    portion?.Name,
                    unitPrice,
                    taxRates.GetValueOrDefault(product.TaxRateId, _options.CurrentValue.UnmappedItemVatRate),
                    quantity,
                    modifierDrafts,
                    line.Note,
                    GuestNo: null,
                    KitchenStation: product.KitchenStation ?? category?.KitchenStation ?? string.Empty,
                    ExtraStations: product.KitchenStation == null ? category?.ExtraStations : product.ExtraStations);

                // The note lists the option names that had neither a mapping nor a code.
                if (unmappedOptions.Count > 0)
                    note = $"{line.Name}: without mapping — " + string.Join(", ", unmappedOptions);
            }
            else
            {
                note = $"{line.ChannelProductId} — {line.Name} is not mapped (stored as a generic VAT item)";
                // The name is prefixed and passed through Truncate with a limit of 100, and the
                // line carries an empty kitchen station.
                orderDraft = new OrderLineDraft(
                    UnmappedProductId,
                    Truncate("Unmapped: " + line.Name, 100),
                    null, null, unitPrice, _options.CurrentValue.UnmappedItemVatRate, quantity,
                    modifierDrafts, line.Note, null, string.Empty);
            }

            // The discount is rounded and kept beside the draft rather than inside it.
            drafts.Add(new DeliveryLineDraft(orderDraft, MoneyMath.Round(line.Discount), note));
        }
        return drafts;
    }
}
