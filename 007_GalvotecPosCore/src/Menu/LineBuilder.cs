/*
 * Turns a product selection into an OrderLineDraft. It first checks that the product and any
 * category are active and that quantity is positive. The unit price is then built in layers:
 * portion or base price, an optional channel price, and last an entered price for open-price
 * products. Chosen modifier ids are matched against the product's linked, active groups, and each
 * such group then checks its own selection count. The kitchen station comes from the product if it
 * has one, otherwise from the category.
 */
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;

namespace Galvotec.Pos.Core.Menu;

public static class LineBuilder
{
    public static OrderLineDraft Build(Product product, Category? category, decimal taxRatePercent,
        decimal quantity, Guid? portionId, IReadOnlyCollection<Guid> modifierIds,
        IReadOnlyCollection<ModifierGroup> productModifierGroups, string? note = null,
        int? guestNo = null, decimal? openPrice = null, OrderType? priceChannel = null)
    {
        ArgumentNullException.ThrowIfNull(product);
        // A null category is allowed; only a category that is present and inactive blocks the
        // line.
        if (!product.IsActive || (category is { IsActive: false }))
            throw new DomainException("product_inactive");
        if (quantity <= 0)
            throw new DomainException("quantity_invalid");

        // --- base price ---
        decimal unitPrice;
        ProductPortion? portion = null;
        if (portionId is { } pid)
        {
            // An explicit portion id must belong to this product, otherwise portion_invalid is
            // thrown.
            portion = product.Portions.FirstOrDefault(p => p.Id == pid)
                      ?? throw new DomainException("portion_invalid");
            unitPrice = portion.Price;
        }
        else if (product.Portions.Count > 0)
        {
            // With no portion given but portions present, the lowest SortOrder wins; portions at
            // sort 2 and 1 price the line from the sort-1 one.
            portion = product.Portions.OrderBy(p => p.SortOrder).First();
            unitPrice = portion.Price;
        }
        else
        {
            unitPrice = product.Price;
        }

        // --- channel price: when the order's channel has its own price for this product/portion,
        //     it wins; otherwise the menu price above stays ---
        if (priceChannel is { } channel)
        {
            // The lookup uses the resolved portion, including the default picked above, so a
            // portion's channel price applies even when no portionId was passed.
            var channelPrice = product.ChannelPriceFor(channel, portion?.Id);
            if (channelPrice.HasValue)
                unitPrice = channelPrice.Value;
        }

        // This runs last, so an entered price replaces both menu and channel price.
        if (product.IsOpenPrice)
        {
            if (openPrice is null or <= 0)
                throw new DomainException("open_price_required");
            unitPrice = MoneyMath.Round(openPrice.Value);
        }

        // --- modifier resolution ---
        var allowedGroupIds = product.ModifierGroups.Select(g => g.ModifierGroupId).ToHashSet();
        // A group that is linked but inactive is dropped, so its modifiers are refused and its
        // minimum is not checked.
        var groups = productModifierGroups.Where(g => allowedGroupIds.Contains(g.Id) && g.IsActive).ToList();
        // Null becomes empty, and duplicates are removed so one id is resolved and counted once.
        var chosenIds = (modifierIds ?? []).Distinct().ToList();
        var resolved = new List<OrderLineModifierDraft>();
        foreach (var id in chosenIds)
        {
            // The modifier must be active and in a kept group; if several kept groups contain it,
            // the first one is used.
            var group = groups.FirstOrDefault(g => g.Modifiers.Any(m => m.Id == id && m.IsActive))
                        ?? throw new DomainException("modifier_not_allowed");
            var modifier = group.Modifiers.First(m => m.Id == id);
            resolved.Add(new OrderLineModifierDraft(modifier.Id, modifier.Name, modifier.Kind, modifier.PriceDelta));
        }
        foreach (var group in groups)
        {
            // Every kept group is checked, including ones with nothing chosen, so a required group
            // with no selection throws here.
            var selected = chosenIds.Count(id => group.Modifiers.Any(m => m.Id == id));
            group.ValidateSelectionCount(selected);
        }

        // --- kitchen station: product override wins, else category; extras follow the same source ---
        var station = product.KitchenStation ?? category?.KitchenStation;
        // Extras follow whichever side supplied the station, so a product without a station takes
        // the category's extras too.
        var extra = product.KitchenStation is null ? category?.ExtraStations : product.ExtraStations;

        return new OrderLineDraft(
            product.Id, product.Name, portion?.Id, portion?.Name, unitPrice,
            TaxRate.ValidateRate(taxRatePercent), MoneyMath.RoundQuantity(quantity),
            resolved, note, guestNo, station, extra);
    }
}
