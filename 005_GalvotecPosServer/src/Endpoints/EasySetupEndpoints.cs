/*
 * Maps the setup-wizard and management HTTP endpoints for the menu (/api/v1/menu) and the floor
 * plan (/api/v1/floor). Each handler builds an operation context and checks its permission, then
 * loads entities through PosDbContext and changes them. It commits with one SaveChangesAsync, and
 * menu handlers then invalidate the MenuService cache. Product and category deletion share
 * RemoveProductsAsync, which only stages removals or deactivations and leaves the save to its
 * caller. Floor handlers check generated table names with EnsureNames before adding tables. Table
 * removal, deactivation and activation save the table first and then update QrMenuStore's
 * passive-table list.
 */
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Delivery;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.MultiBranch;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Delivery;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.QrMenu;
using Galvotec.Pos.Server.Plans;
using Galvotec.Pos.Server.Realtime;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;

namespace Galvotec.Pos.Server.Endpoints;

/// <summary>POS Kurulum sihirbazı: hazır menü, toplu fiyat ve toplu masa uçları.</summary>
public static class EasySetupEndpoints
{
    /// <summary>
    /// Extension entry point that mounts both route groups, each with its own filters and license
    /// requirements.
    /// </summary>
    public static void MapEasySetupEndpoints(this IEndpointRouteBuilder app)
    {
        MapMenu(app);
        MapFloor(app);
    }

    private static void MapMenu(IEndpointRouteBuilder app)
    {
        // Sihirbaz ilk kurulum + sonrasındaki menü yönetimi (silme/toplu fiyat/sıra/sihirbaz) aynı menü yetkisiyle iner.
        var g = app.MapGroup("/api/v1/menu").WithTags("Menü").AddEndpointFilter<ValidationFilter>().RequireManageForWrites();

        // Imports wizard categories and products in one save. Categories are matched by trimmed
        // name, ignoring case under the current culture. A matched inactive category is
        // reactivated and keeps its own name, order and station. Products whose trimmed name is
        // empty or already present in that category are counted as skipped, not rejected.
        g.MapPost("/bulk", async (MenuBulkRequest r, PosDbContext db, OpContextFactory f, MenuService m, PlanLimitService limits, CancellationToken ct) =>
        {
            (await f.CreateAsync("menu.bulk", false, ct)).Require(Permission.ManageMenu);
            // Every product added here gets this one tax rate. If there are no active rates,
            // DefaultTaxRateAsync returns null and the whole request fails before anything is
            // staged.
            var taxRate = await DefaultTaxRateAsync(db, await db.TaxRates.AsNoTracking().Where(t => t.IsActive).ToListAsync(ct), ct)
                          ?? throw new DomainException("validation_failed");

            // Loaded tracked so that reactivations are saved. Categories created below are
            // appended to this list, so a later request entry with the same name reuses them
            // instead of creating a duplicate.
            var categories = await db.Categories.ToListAsync(ct);
            // A lightweight projection of the products already stored; products added during this
            // request are not in it.
            var products = await db.Products.AsNoTracking().Select(p => new { p.CategoryId, p.Name, p.SortOrder }).ToListAsync(ct);
            int catsAdded = 0, prodsAdded = 0, skipped = 0;
            // New categories go after the current highest SortOrder: with existing orders 0 and 3,
            // the first new category gets 4; with no categories it starts at 0.
            var nextCatOrder = categories.Count == 0 ? 0 : categories.Max(c => c.SortOrder) + 1;

            foreach (var b in r.Categories)
            {
                var name = b.Name.Trim();
                // A request entry named " Tatlılar " matches a stored "tatlılar", because the name
                // is trimmed first and compared without case.
                var cat = categories.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.CurrentCultureIgnoreCase));
                if (cat is null)
                {
                    // Only new categories take the next free slot, so existing categories are
                    // never renumbered.
                    cat = new Category(name, nextCatOrder++, b.Color, b.KitchenStation);   // mevcut kategorileri sıralama bozulmasın diye koru
                    db.Categories.Add(cat);
                    categories.Add(cat);
                    catsAdded++;
                }
                else if (!cat.IsActive)
                    cat.Update(cat.Name, cat.SortOrder, cat.Color ?? b.Color, cat.KitchenStation, true);

                // Names already in this category. The set is also filled as products are added
                // below, so duplicates within one request entry are caught too.
                var existing = products.Where(p => p.CategoryId == cat.Id).Select(p => p.Name).ToHashSet(StringComparer.CurrentCultureIgnoreCase);
                // Next product slot in this category: with stored orders 2 and 5 it is 6; for an
                // empty category, DefaultIfEmpty(-1) makes it 0.
                var nextProdOrder = products.Where(p => p.CategoryId == cat.Id).Select(p => p.SortOrder).DefaultIfEmpty(-1).Max() + 1;

                foreach (var p in b.Products)
                {
                    var pname = p.Name.Trim();
                    // HashSet.Add returns false for a name already seen, so "Çay" followed by "çay
                    // " adds one product and counts one as skipped.
                    if (pname.Length == 0 || !existing.Add(pname)) { skipped++; continue; }
                    db.Products.Add(new Product(cat.Id, pname, p.Price, taxRate.Id, nextProdOrder++));
                    prodsAdded++;
                }
            }

            // Plan ürün tavanı (bulk varsayılan planı da geçemez).
            await limits.EnsureProductLimitAsync(db, ct);
            // One save commits the new categories, the reactivations and the products together,
            // after the plan-limit check above has passed.
            await db.SaveChangesAsync(ct);
            // The cache is invalidated only when something was added; a run where every product
            // was skipped leaves it untouched.
            if (catsAdded + prodsAdded > 0) await m.InvalidateAsync(ct);
            // Reports how many categories and products were added and how many products were
            // skipped.
            return new MenuBulkResultDto(catsAdded, prodsAdded, skipped);
        }).WithSummary("Hazır menü / toplu kategori + ürün (aynı adlı ürün atlanır; KDV kurulumdaki varsayılan).")
          .RequirePermission(Permission.ManageMenu).AddEndpointFilter<IdempotencyFilter>();

        // Sets each category's SortOrder to its index in the request list: Ids [B, A] give B = 0
        // and A = 1. Categories left out of the list keep their current value.
        g.MapPut("/categories/order", async (ReorderRequest r, PosDbContext db, OpContextFactory f, MenuService m, CancellationToken ct) =>
        {
            await MenuCtx(f, "menu.category-order", ct);
            // One query loads all the listed categories; ids that do not exist are simply not
            // returned.
            var cats = await db.Categories.Where(c => r.Ids.Contains(c.Id)).ToListAsync(ct);
            for (int i = 0; i < r.Ids.Count; i++)
            {
                // An unknown id is skipped but still uses up its index, so the next category takes
                // the following position.
                var c = cats.FirstOrDefault(c => c.Id == r.Ids[i]);
                // Only categories whose order actually changes are updated; Update is given their
                // current values for everything else.
                if (c is not null && c.SortOrder != i)
                    c.Update(c.Name, i, c.Color, c.KitchenStation, c.IsActive);
            }
            await db.SaveChangesAsync(ct);
            // Invalidated unconditionally, even when no order changed.
            await m.InvalidateAsync(ct);
            return Results.NoContent();
        }).WithSummary("Kategori sırası (verilen sırayla).").RequirePermission(Permission.ManageMenu);

        // Same scheme as category ordering: each listed product's SortOrder becomes its list
        // index, whatever its category.
        g.MapPut("/products/order", async (ReorderRequest r, PosDbContext db, OpContextFactory f, MenuService m, CancellationToken ct) =>
        {
            await MenuCtx(f, "menu.product-order", ct);
            var products = await db.Products.Where(p => r.Ids.Contains(p.Id)).ToListAsync(ct);
            for (int i = 0; i < r.Ids.Count; i++)
            {
                var p = products.FirstOrDefault(p => p.Id == r.Ids[i]);
                // Update takes the full product state, so every current field is passed back
                // unchanged and only the sort position is new.
                if (p is not null && p.SortOrder != i)
                    p.Update(p.CategoryId, p.Name, p.Description, p.Price, p.TaxRateId, p.Barcode, p.ShortCode, p.KitchenStation, p.IsOpenPrice, i, p.IsActive);
            }
            await db.SaveChangesAsync(ct);
            await m.InvalidateAsync(ct);
            return Results.NoContent();
        }).WithSummary("Ürün sırası (verilen sırayla).").RequirePermission(Permission.ManageMenu);

        // Further routes mounted on this same group, so they inherit its tag, validation filter
        // and write-permission convention.
        ProductBulkEndpoints.Map(g);

        // Scope: explicit ProductIds take precedence over CategoryId, and with neither given every
        // product is considered. Inactive products are left out unless IncludeInactive is set.
        g.MapPost("/products/price-change", async (PriceChangeRequest r, PosDbContext db, OpContextFactory f, MenuService m, CancellationToken ct) =>
        {
            await MenuCtx(f, "menu.price-change", ct);
            // Portions are loaded because their prices are rescaled together with the product.
            var query = db.Products.Include(p => p.Portions).AsQueryable();
            if (r.ProductIds.Count > 0)
                query = query.Where(p => r.ProductIds.Contains(p.Id));
            else if (r.CategoryId is { } cid)
                query = query.Where(p => p.CategoryId == cid);
            if (!r.IncludeInactive)
                query = query.Where(p => p.IsActive);

            // The order fixes the sequence of the returned lines, which follows menu order and
            // then name.
            var products = await query.OrderBy(p => p.SortOrder).ThenBy(p => p.Name).ToListAsync(ct);
            var lines = new List<PriceChangeLineDto>();
            foreach (var p in products)
            {
                // New base price from the requested percentage and rounding step; the same
                // calculation is applied to portions and channel prices below.
                var np = MenuPriceMath.Apply(p.Price, r.Percent, r.RoundTo);
                // Porsiyonlar ürün fiyatından bağımsız değerlendirilir: ürün fiyatı değişmese de
                // porsiyon fiyatı değişiyorsa ürün güncellenir.
                var portionsChange = p.Portions.Any(x => MenuPriceMath.Apply(x.Price, r.Percent, r.RoundTo) != x.Price);
                // A product whose price and portion prices are all unchanged is skipped entirely,
                // so its channel prices are not scaled either.
                if (np == p.Price && !portionsChange) continue;   // sıfır / değişmeyen / yuvarlaması sıfırlanan
                // When only portions change, the line shows the same old and new base price.
                lines.Add(new PriceChangeLineDto(p.Id, p.Name, p.Price, np));
                // Update receives the new price and the product's other current values.
                p.Update(p.CategoryId, p.Name, p.Description, np, p.TaxRateId, p.Barcode, p.ShortCode, p.KitchenStation, p.IsOpenPrice, p.SortOrder, p.IsActive);
                // Portions are passed back with their existing ids, so they keep their identity
                // and get only a new price.
                if (portionsChange)
                    p.SyncPortions(p.Portions
                        .Select(x => ((Guid?)x.Id, x.Name, MenuPriceMath.Apply(x.Price, r.Percent, r.RoundTo), x.SortOrder))
                        .ToList());
                // Kanal fiyatları da aynı yüzdeyle ve yuvarlamayla değişir.
                p.ScaleChannelPrices(x => MenuPriceMath.Apply(x, r.Percent, r.RoundTo));
            }
            // One save for all changed products, portions and channel prices.
            await db.SaveChangesAsync(ct);
            // The cache is invalidated only if at least one product changed.
            if (lines.Count > 0) await m.InvalidateAsync(ct);
            return new PriceChangeResultDto(lines.Count, lines);
        }).WithSummary("Toplu fiyat: % artış/azalış + yuvarlama (porsiyonlar dahil; fiyatı 0 olan ürün değişmez).")
          .RequirePermission(Permission.ManageMenu).AddEndpointFilter<IdempotencyFilter>();

        // Despite the "permanent" route, the shared helper decides whether the product is deleted
        // or only deactivated; the returned counts show which happened.
        g.MapDelete("/products/{id:guid}/permanent", async (Guid id, PosDbContext db, OpContextFactory f, MenuService m, DataDirectory data, CancellationToken ct) =>
        {
            await MenuCtx(f, "menu.product-delete", ct);
            // Loaded tracked, because RemoveProductsAsync either removes or deactivates this
            // entity.
            var p = await db.Products.FirstOrDefaultAsync(p => p.Id == id, ct) ?? throw new NotFoundException("Ürün", id);
            // Wrapped in a one-element array so the single-product path uses the same rules as
            // category deletion.
            var result = await RemoveProductsAsync(db, data.Path, new[] { p }, ct);
            // RemoveProductsAsync only stages changes; this save commits them.
            await db.SaveChangesAsync(ct);
            await m.InvalidateAsync(ct);
            return result;
        }).WithSummary("Ürünü siler: satışta/stokta hiç kullanılmadıysa kalıcı, kullanıldıysa pasifleştirir (raporlar bozulmaz).")
          .RequirePermission(Permission.ManageMenu);

        // Removes a category together with all its products, active or not, and keeps whatever
        // must stay for history.
        g.MapDelete("/categories/{id:guid}/permanent", async (Guid id, PosDbContext db, OpContextFactory f, MenuService m, DataDirectory data, CancellationToken ct) =>
        {
            await MenuCtx(f, "menu.category-delete", ct);
            var category = await db.Categories.FirstOrDefaultAsync(c => c.Id == id, ct) ?? throw new NotFoundException("Kategori", id);
            var products = await db.Products.Where(p => p.CategoryId == id).ToListAsync(ct);

            // Every product of the category goes through the same keep-or-delete rule.
            var result = await RemoveProductsAsync(db, data.Path, products, ct);
            int deleted = result.Deleted, deactivated = result.Deactivated;

            // A category linked to the central menu is kept even when all its products could be
            // deleted.
            bool centralDependency = await db.CentralMenuLinks.AsNoTracking().AnyAsync(l => l.LocalId == id, ct);
            // The category is deleted only if no product had to be kept and no central link
            // exists. Example: three products, one of them sold, gives deleted 2 and deactivated
            // 1; the category is then deactivated too, so the result is (2, 2).
            if (deactivated == 0 && !centralDependency)
            {
                db.Categories.Remove(category);
                deleted++;
            }
            else
            {
                // The category stays because kept products still point to it.
                category.Deactivate();
                deactivated++;
            }

            await db.SaveChangesAsync(ct);
            await m.InvalidateAsync(ct);
            return new MenuDeleteResultDto(deleted, deactivated);
        }).WithSummary("Kategoriyi ürünleriyle siler (satışta kullanılmış ürün ve kategorisi pasifleşir).")
          .RequirePermission(Permission.ManageMenu);

        // Modifier-group links live under the same menu group and use the same ManageMenu rules.
        MapModifierGroupLinks(g);
    }

    /// <summary>Seçenek grubunun bağlı olduğu ürünler (Product.ModifierGroups): istekteki ürünlere grup
    /// eklenir, listede olmayan ürünlerden çıkarılır.</summary>
    private static void MapModifierGroupLinks(RouteGroupBuilder menu)
    {
        // Set semantics: after the call, exactly the listed products carry this modifier group.
        // Products not listed lose it, and the group's own definition is untouched.
        menu.MapPut("/modifier-groups/{id:guid}/products", async (Guid id, ModifierGroupProductsRequest r,
            PosDbContext db, OpContextFactory f, MenuService m, CancellationToken ct) =>
        {
            await MenuCtx(f, "menu.modifier-group-products", ct);
            // Fails before touching any product if the group does not exist.
            if (!await db.ModifierGroups.AnyAsync(g => g.Id == id, ct)) throw new NotFoundException("Seçenek grubu", id);

            // Duplicate ids in the request count once.
            var wanted = r.ProductIds.Distinct().ToHashSet();
            // Eklenecek (istekteki) ve çıkarılacak (şu an bağlı) ürünler tek sorguda.
            var touched = await db.Products.Include(p => p.ModifierGroups)
                .Where(p => wanted.Contains(p.Id) || p.ModifierGroups.Any(x => x.ModifierGroupId == id))
                .ToListAsync(ct);
            // Every requested product must exist. Example: wanted {A, B, C} with only A and B
            // found throws NotFound naming C; several missing ids are joined with commas.
            if (touched.Count(p => wanted.Contains(p.Id)) != wanted.Count)
                throw new NotFoundException("Ürün", string.Join(",", wanted.Except(touched.Select(p => p.Id))));

            // Counters for the result and for deciding whether the cache needs invalidating.
            int added = 0, removed = 0;
            foreach (var p in touched)
            {
                // Current links in SortOrder, so appending keeps the existing order and puts the
                // new group last.
                var current = p.ModifierGroups.OrderBy(x => x.SortOrder).Select(x => x.ModifierGroupId).ToList();
                bool has = current.Contains(id);
                if (wanted.Contains(p.Id) && !has)
                {
                    // A product may carry at most 20 groups. The throw happens before
                    // SaveChangesAsync, so changes staged for earlier products in this loop are
                    // not saved here.
                    if (current.Count >= 20) throw new DomainException("validation_failed");
                    // SetModifierGroups gets the complete new list, not a single addition.
                    p.SetModifierGroups(current.Append(id));
                    added++;
                }
                else if (!wanted.Contains(p.Id) && has)
                {
                    // Rebuilds the list without this group, keeping the order of the rest.
                    p.SetModifierGroups(current.Where(x => x != id));
                    removed++;
                }
            }
            await db.SaveChangesAsync(ct);
            if (added + removed > 0) await m.InvalidateAsync(ct);
            // The third value is the number of distinct requested products, not the number
            // changed.
            return new ModifierGroupProductsResultDto(added, removed, wanted.Count);
        }).WithSummary("Seçenek grubunu verilen ürünlere bağlar, listede olmayanlardan kaldırır.")
          .RequirePermission(Permission.ManageMenu);
    }

    /// <summary>Ürün kümesini siler: satışta/stokta kullanılmış ya da merkez menüye bağlı ürünü pasifleştirir,
    /// kalanı kalıcı siler (raporlar bozulmaz). Silinen ürünün görseli de diskten atılır.</summary>
    private static async Task<MenuDeleteResultDto> RemoveProductsAsync(
        PosDbContext db, string dataPath, IReadOnlyList<Product> products, CancellationToken ct)
    {
        // An empty set returns zero counts without running any query.
        if (products.Count == 0) return new MenuDeleteResultDto(0, 0);
        var ids = products.Select(p => p.Id).ToList();

        // Products that appear on any order line. These must be kept so that past orders and
        // reports still resolve.
        var sold = (await db.OrderLines.AsNoTracking().Where(l => ids.Contains(l.ProductId)).Select(l => l.ProductId).Distinct().ToListAsync(ct)).ToHashSet();
        // Products with stock movements; ProductId is nullable there, so rows without a product
        // are filtered out first.
        var moved = (await db.StockMovements.AsNoTracking().Where(s => s.ProductId != null && ids.Contains(s.ProductId.Value)).Select(s => s.ProductId!.Value).Distinct().ToListAsync(ct)).ToHashSet();
        // Products linked to the central menu.
        var inCentral = (await db.CentralMenuLinks.AsNoTracking().Where(l => ids.Contains(l.LocalId)).Select(l => l.LocalId).ToListAsync(ct)).ToHashSet();

        int deleted = 0, deactivated = 0;
        var removable = new List<Guid>();
        foreach (var p in products)
        {
            // Any one of the three reasons is enough to keep the product.
            if (sold.Contains(p.Id) || moved.Contains(p.Id) || inCentral.Contains(p.Id))
            {
                // An already inactive product is still counted as deactivated, so the counts cover
                // every product passed in.
                if (p.IsActive) p.Deactivate();
                deactivated++;
            }
            else
                removable.Add(p.Id);
        }

        // Dependent rows are cleared only for products that will really be deleted.
        if (removable.Count > 0)
        {
            // Silinecek ürünlerin reçeteleri ve kanal menü eşlemeleri de silinir.
            var recipes = await db.Recipes.Include(x => x.Lines).Where(x => removable.Contains(x.ProductId)).ToListAsync(ct);
            // Recipes are loaded with their lines, so the lines are tracked along with the recipes
            // being removed.
            db.Recipes.RemoveRange(recipes);

            // Channel menu mappings pointing at the deleted products are removed; mappings without
            // a product are ignored.
            var mappings = await db.ChannelMenuMappings.Where(x => x.ProductId != null && removable.Contains(x.ProductId.Value)).ToListAsync(ct);
            db.ChannelMenuMappings.RemoveRange(mappings);

            // Only the tracked products that passed the keep check are removed here.
            foreach (var p in products.Where(p => removable.Contains(p.Id)))
            {
                db.Products.Remove(p);
                // The image file is deleted at once, while the database rows go only when the
                // caller saves.
                ProductImages.Delete(dataPath, p.Id);
                deleted++;
            }
        }

        // Counts cover every input product: each one is either deleted or deactivated.
        return new MenuDeleteResultDto(deleted, deactivated);
    }

    /// <summary>
    /// Shared guard for menu handlers: creates the operation context under the given operation name
    /// and requires ManageMenu.
    /// </summary>
    private static async Task MenuCtx(OpContextFactory f, string operation, CancellationToken ct)
        => (await f.CreateAsync(operation, false, ct)).Require(Permission.ManageMenu);

    /// <summary>Varsayılan KDV: ayar "menu.default-tax-rate" ({Percent}); yoksa %10.</summary>
    internal static async Task<TaxRate?> DefaultTaxRateAsync(PosDbContext db, List<TaxRate> taxRates, CancellationToken ct)
    {
        // The default rate is read from the integration setting stored under this key.
        var setting = await db.IntegrationSettings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == "menu.default-tax-rate", ct);
        decimal? percent = null;
        if (setting is not null)
        {
            // Expects JSON such as {"percent": 20}. Unparsable JSON, a missing property, a
            // non-number or an overflowing value are all ignored, which leaves the 10 percent
            // fallback in effect.
            try { percent = System.Text.Json.JsonDocument.Parse(setting.ValueJson).RootElement.GetProperty("percent").GetDecimal(); }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or KeyNotFoundException or InvalidOperationException or FormatException) { }
        }
        // Exact match first, for the configured percent or else 10. If there is no exact match,
        // the rate closest to 10 (not to the configured value) is used: with rates 1, 8 and 18 and
        // a setting of 20, the result is 8. Null only when the list is empty.
        return taxRates.FirstOrDefault(t => t.RatePercent == (percent ?? 10m))
               ?? taxRates.OrderBy(t => Math.Abs(t.RatePercent - 10m)).FirstOrDefault();
    }

    /// <summary>
    /// Every floor route needs the Tables license module; handlers add their own permission and
    /// capability checks.
    /// </summary>
    private static void MapFloor(IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/v1/floor").WithTags("Salon").AddEndpointFilter<ValidationFilter>()
            .RequireLicenseModule(LicenseModule.Tables);

        // Adds a numbered batch of tables, either to an existing area or to a new area created in
        // the same save.
        g.MapPost("/quick-tables", async (QuickTablesRequest r, PosDbContext db, OpContextFactory f, CancellationToken ct) =>
        {
            (await f.CreateAsync("floor.quick-tables", false, ct)).Require(Permission.ManageFloor);
            Area area;
            if (r.AreaId is { } areaId)
            {
                // An inactive area is treated as not found.
                area = await db.Areas.FirstOrDefaultAsync(a => a.Id == areaId && a.IsActive, ct) ?? throw new NotFoundException("Salon", areaId);
            }
            else
            {
                // Without an AreaId a new area is created, so a name is required.
                if (string.IsNullOrWhiteSpace(r.AreaName)) throw new DomainException("name_required");
                // The new area goes after the highest active area; with none, -1 + 1 gives 0.
                var order = await db.Areas.Where(a => a.IsActive).Select(a => (int?)a.SortOrder).MaxAsync(ct) ?? -1;
                area = new Area(r.AreaName.Trim(), order + 1);
                db.Areas.Add(area);
            }
            // Names are checked before any table is staged. If the check fails, nothing has been
            // saved yet, including a newly created area.
            EnsureNames(r.Prefix, r.StartNumber, r.TableCount);
            // Table sort orders continue after the highest active table, which is 0 for a new or
            // empty area. Because of the pre-increment, an area whose highest order is 4 gets 5, 6
            // and 7 for three tables.
            var order2 = await db.Tables.Where(t => t.AreaId == area.Id && t.IsActive).Select(t => (int?)t.SortOrder).MaxAsync(ct) ?? 0;
            for (int i = 0; i < r.TableCount; i++)
                db.Tables.Add(new Table(area.Id, FloorTemplates.TableName(r.Prefix, r.StartNumber + i), r.Capacity, ++order2));
            // The area (if new) and all tables are committed together.
            await db.SaveChangesAsync(ct);
            // The response lists the area's active tables as they are after the save.
            return Results.Created($"/api/v1/floor/areas/{area.Id}", await AreaDtoAsync(db, area, ct));
        }).WithSummary("Toplu masa: yeni salon + N masa ya da var olan salona N masa (ad = ön ek + numara).")
          .RequirePermission(Permission.ManageFloor).RequireLicenseCapability(LicenseCapability.Manage).AddEndpointFilter<IdempotencyFilter>()
          .PublishesFloorChanged("area", "created");

        // Creates a new area with the same number of active tables, in the same order and with the
        // same capacities. Names are renumbered from 1 with the new prefix.
        g.MapPost("/areas/{id:guid}/copy", async (Guid id, CopyAreaRequest r, PosDbContext db, OpContextFactory f, CancellationToken ct) =>
        {
            (await f.CreateAsync("floor.area-copy", false, ct)).Require(Permission.ManageFloor);
            var source = await db.Areas.AsNoTracking().FirstOrDefaultAsync(a => a.Id == id && a.IsActive, ct) ?? throw new NotFoundException("Salon", id);
            var tables = await db.Tables.AsNoTracking().Where(t => t.AreaId == id && t.IsActive).OrderBy(t => t.SortOrder).ToListAsync(ct);
            // Math.Max keeps the name check meaningful when the source has no tables, by checking
            // the name for number 1.
            EnsureNames(r.Prefix, 1, Math.Max(1, tables.Count));

            // The copy is placed after the last active area.
            var order = await db.Areas.Where(a => a.IsActive).Select(a => (int?)a.SortOrder).MaxAsync(ct) ?? -1;
            var area = new Area(r.Name.Trim(), order + 1);
            // The constructor has no service-charge argument, so it is copied with a follow-up
            // Update that keeps the area active.
            area.Update(area.Name, area.SortOrder, source.ServiceChargePercent, true);   // servis ücreti de kopyalanır
            db.Areas.Add(area);
            // Sort orders 1..n follow the source's table order, not its original values.
            for (int i = 0; i < tables.Count; i++)
                db.Tables.Add(new Table(area.Id, FloorTemplates.TableName(r.Prefix, i + 1), tables[i].Capacity, i + 1));
            await db.SaveChangesAsync(ct);
            return Results.Created($"/api/v1/floor/areas/{area.Id}", await AreaDtoAsync(db, area, ct));
        }).WithSummary("Salonu çoğaltır (aynı sayıda ve kişilikte masa).")
          .RequirePermission(Permission.ManageFloor).RequireLicenseCapability(LicenseCapability.Manage).AddEndpointFilter<IdempotencyFilter>()
          .PublishesFloorChanged("area", "created");

        // Soft removal: the area and its active tables are deactivated, not deleted.
        g.MapDelete("/areas/{id:guid}", async (Guid id, bool? confirm, PosDbContext db, OpContextFactory f, CancellationToken ct) =>
        {
            (await f.CreateAsync("floor.area-delete", false, ct)).Require(Permission.ManageFloor);
            var area = await db.Areas.FirstOrDefaultAsync(a => a.Id == id, ct) ?? throw new NotFoundException("Salon", id);
            // Only active tables are checked and deactivated; tables already inactive are left as
            // they are.
            var tables = await db.Tables.Where(t => t.AreaId == id && t.IsActive).ToListAsync(ct);
            // The occupancy check runs first, so an occupied area reports table_occupied even when
            // a QR check would also fail.
            if (tables.Any(t => t.CurrentOrderId.HasValue)) throw new DomainException("table_occupied");
            // QR menü yayındayken masalı salon ancak onayla (?confirm=true) kaldırılır.
            if (tables.Count > 0 && !confirm.GetValueOrDefault() && await QrMenuStore.IsQrLiveAsync(db, ct))
                throw new DomainException("table_qr_printed");
            // Each table is deactivated with its layout and name kept.
            foreach (var t in tables)
                t.Update(t.Name, t.Capacity, t.SortOrder, t.PosX, t.PosY, false);
            // The area is deactivated last and saved together with its tables.
            area.Update(area.Name, area.SortOrder, area.ServiceChargePercent, false);
            await db.SaveChangesAsync(ct);
            return Results.NoContent();
        }).WithSummary("Salonu ve masalarını kaldırır (açık adisyonlu masa varsa 409 table_occupied).")
          .RequirePermission(Permission.ManageFloor).RequireLicenseCapability(LicenseCapability.Manage)
          .PublishesFloorChanged("area", "removed");

        // Deactivates the table and then removes it from the QR passive list, so it no longer
        // counts as a passive table with a valid QR code.
        g.MapDelete("/tables/{id:guid}", async (Guid id, bool? confirm, PosDbContext db, OpContextFactory f, CancellationToken ct) =>
        {
            var ctx = await f.CreateAsync("floor.table-delete", false, ct);
            ctx.Require(Permission.ManageFloor);
            var table = await db.Tables.FirstOrDefaultAsync(t => t.Id == id, ct) ?? throw new NotFoundException("Masa", id);
            // A table with an open order cannot be removed.
            if (table.CurrentOrderId is not null) throw new DomainException("table_occupied");
            // QR menü yayındayken masa ancak onayla (?confirm=true) kaldırılır.
            if (!confirm.GetValueOrDefault() && await QrMenuStore.IsQrLiveAsync(db, ct))
                throw new DomainException("table_qr_printed");
            // Removal is a soft deactivation; all other fields are kept.
            table.Update(table.Name, table.Capacity, table.SortOrder, table.PosX, table.PosY, false);
            // Saved before the QR store update, which takes the operation's time and user name.
            await db.SaveChangesAsync(ct);
            // Kaldırılan masa pasif masa listesinde tutulmaz.
            await QrMenuStore.SetTablePassiveAsync(db, id, false, ctx.Now, ctx.UserName, ct);
            // The call succeeds with no body.
            return Results.NoContent();
        }).WithSummary("Masayı kaldırır (açık adisyonu varsa 409 table_occupied; QR kartı yayında ise 409 table_qr_printed — pasifleştirin ya da ?confirm=true).")
          .RequirePermission(Permission.ManageFloor).RequireLicenseCapability(LicenseCapability.Manage)
          .PublishesFloorChanged("table", "removed");

        // Unlike removal, this needs no QR confirmation and records the table as passive, so it
        // appears in the passive list below.
        g.MapPost("/tables/{id:guid}/deactivate", async (Guid id, PosDbContext db, OpContextFactory f, CancellationToken ct) =>
        {
            var ctx = await f.CreateAsync("floor.table-deactivate", false, ct);
            ctx.Require(Permission.ManageFloor);
            var table = await db.Tables.FirstOrDefaultAsync(t => t.Id == id, ct) ?? throw new NotFoundException("Masa", id);
            if (table.CurrentOrderId is not null) throw new DomainException("table_occupied");
            table.Update(table.Name, table.Capacity, table.SortOrder, table.PosX, table.PosY, false);
            await db.SaveChangesAsync(ct);
            await QrMenuStore.SetTablePassiveAsync(db, id, true, ctx.Now, ctx.UserName, ct);
            // Returns the now inactive table's DTO.
            return Mapping.ToDto(table, null);
        }).WithSummary("Masayı pasifleştirir: salonda görünmez, QR kodu geçerli kalır (açık adisyonlu masa 409 table_occupied).")
          .RequirePermission(Permission.ManageFloor).RequireLicenseCapability(LicenseCapability.Manage)
          .PublishesFloorChanged("table", "deactivated");

        // Reactivation clears the passive mark.
        g.MapPost("/tables/{id:guid}/activate", async (Guid id, PosDbContext db, OpContextFactory f, CancellationToken ct) =>
        {
            var ctx = await f.CreateAsync("floor.table-activate", false, ct);
            ctx.Require(Permission.ManageFloor);
            var table = await db.Tables.FirstOrDefaultAsync(t => t.Id == id, ct) ?? throw new NotFoundException("Masa", id);
            // A table whose area is inactive cannot be reactivated; the error names the area, not
            // the table.
            if (!await db.Areas.AnyAsync(a => a.Id == table.AreaId && a.IsActive, ct)) throw new NotFoundException("Salon", table.AreaId);
            table.Update(table.Name, table.Capacity, table.SortOrder, table.PosX, table.PosY, true);
            await db.SaveChangesAsync(ct);
            // Saved first, then the table is taken off the passive list.
            await QrMenuStore.SetTablePassiveAsync(db, id, false, ctx.Now, ctx.UserName, ct);
            return Mapping.ToDto(table, null);
        }).WithSummary("Pasif masayı yeniden etkinleştirir (salonda görünür).")
          .RequirePermission(Permission.ManageFloor).RequireLicenseCapability(LicenseCapability.Manage)
          .PublishesFloorChanged("table", "activated");

        // Lists tables that are both inactive and on the QR passive list. Tables removed through
        // the delete route are inactive but were taken off that list, so they do not appear.
        g.MapGet("/tables/passive", async (PosDbContext db, CancellationToken ct) =>
        {
            var passive = await QrMenuStore.GetPassiveTablesAsync(db, ct);
            return (await db.Tables.AsNoTracking().Where(t => !t.IsActive && passive.Contains(t.Id))
                .OrderBy(t => t.SortOrder).ThenBy(t => t.Name).ToListAsync(ct)).Select(t => Mapping.ToDto(t, null)).ToList();
        }).WithSummary("Pasifleştirilmiş masalar (QR kartı geçerli).")
          .RequirePermission(Permission.ManageFloor);
    }

    /// <summary>Masa adı = ön ek + numara; en uzun ad 30 karakteri geçerse istek tümüyle
    /// REDDEDİLİR (kısmi üretim yok).</summary>
    private static void EnsureNames(string prefix, int start, int count)
    {
        // Only the name for the highest number, start + count - 1, is checked: a start of 8 with a
        // count of 3 checks the name for 10.
        if (FloorTemplates.TableName(prefix, start + count - 1).Length > 30)   // son ad en uzun olanı
            throw new DomainException("validation_failed");
    }

    /// <summary>
    /// Builds the area DTO from its active tables, read fresh in sort order.
    /// </summary>
    private static async Task<AreaDto> AreaDtoAsync(PosDbContext db, Area area, CancellationToken ct)
    {
        var tables = await db.Tables.AsNoTracking().Where(t => t.AreaId == area.Id && t.IsActive)
            .OrderBy(t => t.SortOrder).ToListAsync(ct);
        return new AreaDto(area.Id, area.Name, area.SortOrder, area.ServiceChargePercent, area.IsActive,
            tables.Select(t => Mapping.ToDto(t, null)).ToList());
    }
}
