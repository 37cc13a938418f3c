/*
 * Synchronises a central menu package into this branch's database by matching each central item to
 * a local record through CentralMenuLink entries, and creating and linking a local record when no
 * match exists. ApplyAsync runs in a fixed order: tax rates, categories, modifier groups with
 * their options, then products. Products come last because they resolve their category, tax and
 * modifier-group references through the maps and links built in the earlier steps. Linked local
 * records that the package no longer mentions are switched off rather than deleted, and unlinked
 * local records are left untouched. Per-kind counts are returned, and skipped products are
 * reported in the caller's warnings list.
 */
using Galvotec.Pos.Contracts.MultiBranch;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.MultiBranch;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Branch;

/// <summary>
/// Merkez → şube katalog akışının çekirdeği: merkezi menü kalemlerini bu şubenin SQL
/// veritabanına senkronize eder. Merkezi kalem Id'si ile CentralMenuLink üzerinden
/// şubedeki karşılığı izlenir; link yoksa yeni kayıt oluşturulup bağlanır. Merkezden
/// gelmeyen bağlı kayıtlar kaldırılmak yerine pasifleştirilir.
/// </summary>
public sealed partial class BranchService(PosDbContext database)
{
    /// <summary>
    /// Payload'u şubeye uygular. Eksik referans yüzünden atlanan ürünler warnings listesine yazılır.
    /// </summary>
    public async Task<BranchApplyCounts> ApplyAsync(
        MenuPackagePayload payload,
        string branchCode,
        List<string> warnings,
        CancellationToken ct = default)
    {
        var counts = new BranchApplyCounts();
        // Links are read once up front, and every LocalIdOf lookup in the method works against
        // this in-memory list rather than querying the database per item.
        var links = await database.CentralMenuLinks.ToListAsync(ct);

        // --- KDV oranları ---
        var taxes = await database.TaxRates.ToListAsync(ct);
        // Maps central tax id to local tax id, so the product step can resolve each product's tax
        // without another link lookup.
        var taxMap = new Dictionary<Guid, Guid>();
        foreach (var t in payload.TaxRates)
        {
            var localId = LocalIdOf(links, CentralMenuKind.TaxRate, t.Id);
            var tax = taxes.FirstOrDefault(x => x.Id == localId);

            // A linked tax is only mapped, never edited, so a changed central rate does not reach
            // an already linked tax. Without a link, a tax with the same name is adopted before a
            // new one is created; either way, the central id is then linked to it.
            if (tax is null)
            {
                tax = taxes.FirstOrDefault(x => x.Name == t.Name);
                if (tax is null)
                {
                    tax = new TaxRate(t.Name, t.RatePercent);
                    database.TaxRates.Add(tax);
                    // Adding the new tax to the local list lets a later payload entry with the
                    // same name match it instead of creating a duplicate.
                    taxes.Add(tax);
                }

                Link(links, CentralMenuKind.TaxRate, t.Id, tax.Id);
            }

            taxMap[t.Id] = tax.Id;
        }

        // --- Kategoriler ---
        var localCategories = await database.Categories.ToListAsync(ct);
        var catMap = new Dictionary<Guid, Guid>();
        foreach (var c in payload.Categories)
        {
            var localId = LocalIdOf(links, CentralMenuKind.Category, c.Id);
            var localCategory = localCategories.FirstOrDefault(x => x.Id == localId);

            if (localCategory is null)
            {
                localCategory = new Category(c.Name, c.SortOrder, c.Color, c.KitchenStation);
                database.Categories.Add(localCategory);
                Link(links, CentralMenuKind.Category, c.Id, localCategory.Id);
                counts.CategoriesCreated++;
            }
            else
            {
                // Passing true makes the category active again, which revives a category that an
                // earlier run deactivated in the clean-up at the end.
                localCategory.Update(c.Name, c.SortOrder, c.Color, c.KitchenStation, true);
                counts.CategoriesUpdated++;
            }

            // Stations are replaced only when ExtraStations is sent. The list is the main station
            // followed by the extras, or empty when there is no main station; a null ExtraStations
            // leaves the current stations as they are.
            if (c.ExtraStations is not null)
                localCategory.SetStations(c.KitchenStation is null ? [] : [c.KitchenStation, .. c.ExtraStations]);
            catMap[c.Id] = localCategory.Id;
        }

        // --- Modifier grupları + seçenekleri ---
        var localGroups = await database.ModifierGroups
            .Include(g => g.Modifiers)
            .ToListAsync(ct);
        var groupMap = new Dictionary<Guid, Guid>();
        foreach (var g in payload.ModifierGroups)
        {
            var localId = LocalIdOf(links, CentralMenuKind.ModifierGroup, g.Id);
            var localGroup = localGroups.FirstOrDefault(x => x.Id == localId);

            if (localGroup is null)
            {
                localGroup = new ModifierGroup(g.Name, g.MinSelect, g.MaxSelect, g.SortOrder);
                database.ModifierGroups.Add(localGroup);
                Link(links, CentralMenuKind.ModifierGroup, g.Id, localGroup.Id);
                counts.ModifierGroupsCreated++;
            }
            else
            {
                localGroup.Update(g.Name, g.MinSelect, g.MaxSelect, g.SortOrder, true);
                counts.ModifierGroupsUpdated++;
            }

            // Collects the local ids of this group's options that the package mentions, for the
            // deactivation pass below.
            var seen = new HashSet<Guid>();
            foreach (var m in g.Modifiers)
            {
                var localModifierId = LocalIdOf(links, CentralMenuKind.Modifier, m.Id);
                var localModifier = localGroup.Modifiers.FirstOrDefault(x => x.Id == localModifierId);
                if (localModifier is null)
                {
                    localModifier = localGroup.AddModifier(m.Name, m.Kind, m.PriceDelta, m.SortOrder);
                    Link(links, CentralMenuKind.Modifier, m.Id, localModifier.Id);
                }
                else
                {
                    localModifier.Update(m.Name, m.Kind, m.PriceDelta, m.SortOrder, true);
                }

                seen.Add(localModifier.Id);
            }

            // Options that are linked to central but were not in this package are deactivated.
            // Options created locally have no link, so they stay as they are.
            var centralModifierIds = links
                .Where(l => l.Kind == CentralMenuKind.Modifier)
                .Select(l => l.LocalId)
                .ToHashSet();
            foreach (var extra in localGroup.Modifiers
                                      .Where(m => !seen.Contains(m.Id) && centralModifierIds.Contains(m.Id)))
                extra.Update(extra.Name, extra.Kind, extra.PriceDelta, extra.SortOrder, false);

            groupMap[g.Id] = localGroup.Id;
        }

        // --- Ürünler ---
        var localProducts = await database.Products
            .Include(p => p.Portions)
            .Include(p => p.ModifierGroups)
            .Include(p => p.ChannelPrices)
            .AsSplitQuery()
            .ToListAsync(ct);

        // Only the overrides addressed to this branch apply.
        var overrides = payload.PriceOverrides
            .Where(o => string.Equals(o.BranchCode, branchCode, StringComparison.OrdinalIgnoreCase))
            .ToList();

        var seenProducts = new HashSet<Guid>();
        foreach (var p in payload.Products)
        {
            // A category missing from this payload can still resolve through an existing link from
            // an earlier run. Only when neither source knows it is the product skipped with a
            // warning.
            if (!catMap.TryGetValue(p.CategoryId, out var categoryId))
            {
                var centralCategory = LocalIdOf(links, CentralMenuKind.Category, p.CategoryId);
                if (!centralCategory.HasValue)
                {
                    warnings.Add($"Yerel kategori bulunamadı, ürün atlandı: {p.Name}.");
                    continue;
                }

                // The value taken here is already the local category id returned by the link
                // lookup, not the central one.
                categoryId = centralCategory.Value;
            }

            if (!taxMap.TryGetValue(p.TaxRateId, out var taxId))
            {
                var centralTax = LocalIdOf(links, CentralMenuKind.TaxRate, p.TaxRateId);
                if (!centralTax.HasValue)
                {
                    warnings.Add($"Yerel KDV oranı bulunamadı, ürün atlandı: {p.Name}.");
                    continue;
                }

                taxId = centralTax.Value;
            }

            var local = localProducts.FirstOrDefault(x => x.Id == LocalIdOf(links, CentralMenuKind.Product, p.Id));

            // The counter moves only when the resolved price differs from the central price. An
            // override equal to the base price is not counted, and portion overrides are never
            // counted.
            var correctedPrice = ResolveCentralPrice(p.Id, null, p.Price, overrides);
            if (correctedPrice != p.Price) counts.PriceOverridesApplied++;

            if (local is null)
            {
                local = new Product(
                    categoryId, p.Name,
                    correctedPrice,
                    taxId, p.SortOrder);
                database.Products.Add(local);
                Link(links, CentralMenuKind.Product, p.Id, local.Id);
                counts.ProductsCreated++;
            }
            else
            {
                counts.ProductsUpdated++;
            }

            // Update runs for new products as well, because the constructor does not take
            // description, barcode, short code, station, open-price or active values.
            local.Update(
                categoryId, p.Name, p.Description, correctedPrice,
                taxId, p.Barcode, p.ShortCode,
                p.KitchenStation, p.IsOpenPrice, p.SortOrder, p.IsActive);
            if (p.ExtraStations is not null)
                local.SetStations(p.KitchenStation is null ? [] : [p.KitchenStation, .. p.ExtraStations]);
            seenProducts.Add(local.Id);

            // Each central portion is paired with its linked local id, or null when it has none,
            // before being handed to SyncPortions.
            var portions = p.Portions
                .Select(po => (
                    po,
                    LocalId: LocalIdOf(links, CentralMenuKind.ProductPortion, po.Id)))
                .ToList();
            local.SyncPortions(portions.Select(x => (x.LocalId, x.po.Name,
                ResolveCentralPrice(p.Id, x.po.Id, x.po.Price, overrides), x.po.SortOrder)));

            var linkedPortionIds = links
                .Where(l => l.Kind == CentralMenuKind.ProductPortion)
                .Select(l => l.LocalId)
                .ToHashSet();
            // Central portions that are still unlinked are matched by name to a local portion that
            // has no link yet. Adding each match to linkedPortionIds stops a second central
            // portion with the same name from claiming the same local one. For example, two
            // central portions both named "Large" link to two different local portions, or the
            // second one stays unlinked.
            foreach (var (central, _) in portions.Where(x => x.LocalId is null))
            {
                var localPortion = local.Portions.FirstOrDefault(x =>
                    !linkedPortionIds.Contains(x.Id) && x.Name == central.Name);
                if (localPortion is null)
                    continue;
                Link(links, CentralMenuKind.ProductPortion, central.Id, localPortion.Id);
                linkedPortionIds.Add(localPortion.Id);
            }

            // A null list keeps the current channel prices. A non-null list replaces them all, and
            // an empty list clears them.
            if (p.ChannelPrices is not null)
            {
                var channelPrices = new List<(Guid? PortionId, OrderType Channel, decimal Price)>();
                foreach (var channelPrice in p.ChannelPrices)
                {
                    Guid? portionId = null;
                    // A portion-specific price is dropped without a warning when its portion has
                    // no link or does not belong to this product. A null PortionId keeps the price
                    // at product level.
                    if (channelPrice.PortionId is { } centralPortionId)
                    {
                        portionId = LocalIdOf(links, CentralMenuKind.ProductPortion, centralPortionId);
                        if (!portionId.HasValue ||
                            !local.Portions.Any(x => x.Id == portionId.Value))
                            continue;
                    }

                    channelPrices.Add((portionId, channelPrice.Channel, channelPrice.Price));
                }

                local.SetChannelPrices(channelPrices);
            }

            // Central group ids with no local link are dropped, so the product ends up attached
            // only to groups known to this branch.
            local.SetModifierGroups(p.ModifierGroupIds
                .Select(id => LocalIdOf(links, CentralMenuKind.ModifierGroup, id))
                .Where(id => id.HasValue)
                .Select(id => id!.Value));
        }

        // --- Pasifleştirme: merkezden artık gelmeyen bağlı kayıtlar ---
        var centralProducts = links
            .Where(l => l.Kind == CentralMenuKind.Product)
            .Select(l => l.LocalId)
            .ToHashSet();
        // Only linked, active products outside this run are deactivated. A linked product skipped
        // above for a missing category or tax is not in seenProducts, so it is deactivated as
        // well.
        foreach (var local in localProducts.Where(x =>
                     !seenProducts.Contains(x.Id) && centralProducts.Contains(x.Id) && x.IsActive))
        {
            local.Deactivate();
            counts.ProductsDeactivated++;
        }

        var seenCategories = catMap.Values.ToHashSet();
        var centralCategories = links
            .Where(l => l.Kind == CentralMenuKind.Category)
            .Select(l => l.LocalId)
            .ToHashSet();
        // Categories are deactivated in the same way, but no counter records it.
        foreach (var local in localCategories.Where(x =>
                     !seenCategories.Contains(x.Id) && centralCategories.Contains(x.Id) && x.IsActive))
            local.Deactivate();

        var seenGroups = groupMap.Values.ToHashSet();
        var centralGroups = links
            .Where(l => l.Kind == CentralMenuKind.ModifierGroup)
            .Select(l => l.LocalId)
            .ToHashSet();
        // Groups have no separate deactivate call, so they are switched off through Update with
        // their current values and false.
        foreach (var local in localGroups.Where(x =>
                     !seenGroups.Contains(x.Id) && centralGroups.Contains(x.Id) && x.IsActive))
            local.Update(local.Name, local.MinSelect, local.MaxSelect, local.SortOrder, false);

        // This method makes no SaveChanges call; the additions and edits stay tracked in the
        // context.
        return counts;
    }
}
