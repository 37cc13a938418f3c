/*
 * Maps the menu HTTP API under /api/v1/menu. It serves a cacheable client snapshot and read and
 * write endpoints for tax rates, categories, products, product images, modifier groups and
 * product-scoped portions. Each write handler runs the same steps: Ctx builds an operation context
 * and requires ManageMenu, then the entity is created or loaded with tracking and changed through
 * its own domain methods. SaveChangesAsync then persists it, and MenuService.InvalidateAsync runs
 * after the save so a later snapshot request sees the new state. Product writes share
 * EnsureRefsAsync and Apply and answer with a DTO read back by ProductDtoAsync. Category, product
 * and modifier-group deletes only deactivate rows.
 */
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Delivery;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Plans;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Endpoints;

/// <summary>
/// Menü yönetimi uçları: KDV oranları, kategoriler, ürünler, seçenek grupları ve
/// porsiyonlar (ürün kapsamlı, dokunmatik CRUD). Tüm okumalar doğrudan veritabanından
/// (okuma-sonrası-yaz); her yazma <see cref="MenuService.InvalidateAsync"/> ile
/// istemci menü önbelleğini düşürür.
/// </summary>
public static class MenuEndpoints
{
    /// <summary>
    /// Registers every menu route on the given builder; call it once at startup, since each call
    /// maps the same routes again.
    /// </summary>
    public static void MapMenuEndpoints(this IEndpointRouteBuilder app)
    {
        // The validation filter and the write-permission rule are attached to the outer group, so
        // they also reach every nested group created from it below.
        var group = app.MapGroup("/api/v1/menu").WithTags("Menü")
            .AddEndpointFilter<ValidationFilter>().RequireManageForWrites();
        // The snapshot and its ETag both come from MenuService, so after InvalidateAsync the next
        // call can produce a new tag and clients holding the old one get the full body.
        group.MapGet("/snapshot", async (HttpContext http, MenuService s, CancellationToken ct) =>
        {
            var entry = await s.GetSnapshotAsync(ct);
            http.Response.Headers.ETag = entry.ETag;
            // "no-cache" lets the client store the snapshot but makes it revalidate every time,
            // which is what sends the If-None-Match header checked below.
            http.Response.Headers.CacheControl = "private, no-cache";
            // Each If-None-Match value is compared to the ETag as an exact string; a match returns
            // 304 with no body, while the ETag header set above is still sent.
            if (http.Request.Headers.IfNoneMatch.Any(v => v == entry.ETag))
            {
                return Microsoft.AspNetCore.Http.Results.StatusCode(StatusCodes.Status304NotModified);
            }
            return Microsoft.AspNetCore.Http.Results.Ok(entry.Snapshot);
        }).WithSummary("İstemci menüsü (ETag / If-None-Match → 304).");

        var taxes = group.MapGroup("/tax-rates");
        taxes.MapGet("/", async (PosDbContext db, CancellationToken ct) =>
            (await db.TaxRates.AsNoTracking().OrderBy(t => t.RatePercent).ToListAsync(ct)).Select(Mapping.ToDto).ToList());
        // The explicit RequirePermission on each write here is separate from the ManageMenu check
        // inside Ctx; both run.
        taxes.MapPost("/", async (TaxRateRequest r, PosDbContext db, OpContextFactory f, MenuService m, CancellationToken ct) =>
        {
            await Ctx(f, "menu.tax-create", ct);
            var tax = new TaxRate(r.Name, r.RatePercent);
            // The constructor takes no active flag, so an inactive request re-applies the same
            // name and rate with IsActive false after construction.
            if (!r.IsActive) tax.Update(r.Name, r.RatePercent, false); // yeni oran varsayılan olarak etkin
            db.TaxRates.Add(tax);
            await db.SaveChangesAsync(ct);
            await m.InvalidateAsync(ct);
            // Created returns 201 with a Location built from the id the new entity carries once it
            // has been saved.
            return Microsoft.AspNetCore.Http.Results.Created($"/api/v1/menu/tax-rates/{tax.Id}", tax.ToDto());
        }).RequirePermission(Permission.ManageMenu);
        taxes.MapPut("/{id:guid}", async (Guid id, TaxRateRequest r, PosDbContext db, OpContextFactory f, MenuService m, CancellationToken ct) =>
        {
            await Ctx(f, "menu.tax-update", ct);
            // A missing id throws NotFoundException before any change is made, so nothing is saved
            // and the cache is not invalidated.
            var tax = await db.TaxRates.FirstOrDefaultAsync(t => t.Id == id, ct) ?? throw new NotFoundException("KDV oranı", id);
            tax.Update(r.Name, r.RatePercent, r.IsActive);
            await db.SaveChangesAsync(ct);
            await m.InvalidateAsync(ct);
            return tax.ToDto();
        }).RequirePermission(Permission.ManageMenu);

        var categories = group.MapGroup("/categories");
        // Only includeInactive == true widens the filter; a missing (null) or false query value
        // returns active categories only.
        categories.MapGet("/", async (bool? includeInactive, PosDbContext db, CancellationToken ct) =>
            (await db.Categories.AsNoTracking()
                .Where(c => includeInactive == true || c.IsActive)
                .OrderBy(c => c.SortOrder).ToListAsync(ct)).Select(Mapping.ToDto).ToList());
        categories.MapPost("/", async (CategoryRequest r, PosDbContext db, OpContextFactory f, MenuService m, CancellationToken ct) =>
        {
            await Ctx(f, "menu.category-create", ct);
            var cat = new Category(r.Name, r.SortOrder, r.Color, r.KitchenStation);
            // Stations are applied only when the request sends a list; null leaves the category's
            // current stations as they are.
            if (r.Stations is not null) cat.SetStations(r.Stations);
            if (!r.IsActive) cat.Deactivate();
            db.Categories.Add(cat);
            await db.SaveChangesAsync(ct);
            await m.InvalidateAsync(ct);
            return Microsoft.AspNetCore.Http.Results.Created($"/api/v1/menu/categories/{cat.Id}", cat.ToDto());
        }).RequirePermission(Permission.ManageMenu);
        categories.MapPut("/{id:guid}", async (Guid id, CategoryRequest r, PosDbContext db, OpContextFactory f,
            MenuService m, CancellationToken ct) =>
        {
            await Ctx(f, "menu.category-update", ct);
            var cat = await db.Categories.FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw new NotFoundException("Kategori", id);
            // Update receives IsActive directly, so a PUT can also reactivate a category that
            // DELETE deactivated.
            cat.Update(r.Name, r.SortOrder, r.Color, r.KitchenStation, r.IsActive);
            if (r.Stations is not null) cat.SetStations(r.Stations);
            await db.SaveChangesAsync(ct);
            await m.InvalidateAsync(ct);
            return cat.ToDto();
        }).RequirePermission(Permission.ManageMenu);
        // DELETE does not remove the row; it calls Deactivate, which the list endpoint then hides
        // unless includeInactive is true.
        categories.MapDelete("/{id:guid}", async (Guid id, PosDbContext db, OpContextFactory f, MenuService m,
            CancellationToken ct) =>
        {
            await Ctx(f, "menu.category-deactivate", ct);
            var cat = await db.Categories.FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw new NotFoundException("Kategori", id);
            cat.Deactivate();
            await db.SaveChangesAsync(ct);
            await m.InvalidateAsync(ct);
            return Microsoft.AspNetCore.Http.Results.NoContent();
        }).RequirePermission(Permission.ManageMenu);

        var products = group.MapGroup("/products");
        products.MapGet("/", async (Guid? categoryId, string? search, bool? includeInactive,
            int? page, int? pageSize, PosDbContext db, CancellationToken ct) =>
        {
            // The page number is 1-based in the Skip below; for example page 3 with size 20 skips
            // 40 rows and takes rows 41 to 60.
            var (p, size) = Paging.Normalize(page, pageSize);
            // Split query loads portions and modifier groups in separate SQL statements instead of
            // one joined result that repeats product rows.
            var q = db.Products.AsNoTracking().AsSplitQuery().Include(x => x.Portions).Include(x => x.ModifierGroups).AsQueryable();
            if (!(includeInactive ?? false)) q = q.Where(x => x.IsActive);
            if (categoryId is { } cid) q = q.Where(x => x.CategoryId == cid);
            // Search matches a substring of the name, or an exact barcode or short code;
            // surrounding whitespace is trimmed first and a blank search adds no filter.
            if (!string.IsNullOrWhiteSpace(search))
            {
                var s = search.Trim();
                q = q.Where(x => x.Name.Contains(s) || x.Barcode == s || x.ShortCode == s);
            }
            // The total is counted on the filtered query before paging, so it reports all matches,
            // not just the rows on this page.
            var total = await q.CountAsync(ct);
            // Name is the tie-breaker after SortOrder, which keeps page boundaries stable when
            // several products share a sort value.
            var items = await q.OrderBy(x => x.SortOrder).ThenBy(x => x.Name)
                .Skip((p - 1) * size).Take(size).ToListAsync(ct);
            // All tax rates are loaded once into an id-to-percent map instead of one query per
            // product; a missing id yields the default value of the rate type.
            var taxes = await db.TaxRates.AsNoTracking().ToDictionaryAsync(t => t.Id, t => t.RatePercent, ct);
            return new PagedResult<ProductDto>(
                items.Select(x => x.ToDto(taxes.GetValueOrDefault(x.TaxRateId))).ToList(), p, size, total);
        });
        products.MapGet("/{id:guid}", async (Guid id, PosDbContext db, CancellationToken ct) =>
            await ProductDtoAsync(db, id, ct));
        products.MapPost("/", async (ProductRequest r, PosDbContext db, OpContextFactory f, MenuService m,
            PlanLimitService limits, CancellationToken ct) =>
        {
            await Ctx(f, "menu.product-create", ct);
            // Category, tax rate and modifier-group references are checked before the product is
            // built, so a bad id gives NotFound rather than a database error on save.
            await EnsureRefsAsync(db, r, ct);
            var product = new Product(r.CategoryId, r.Name, r.Price, r.TaxRateId, r.SortOrder);
            Apply(product, r);
            db.Products.Add(product);
            // The plan limit check runs after Add but before SaveChangesAsync; if it throws, the
            // save never runs and nothing is persisted.
            await limits.EnsureProductLimitAsync(db, ct);
            await db.SaveChangesAsync(ct);
            await m.InvalidateAsync(ct);
            var loc = $"/api/v1/menu/products/{product.Id}";
            // The response is re-read untracked from the database, so it contains stored ids and
            // the looked-up tax percent instead of echoing the request.
            var dto = await ProductDtoAsync(db, product.Id, ct);
            return Microsoft.AspNetCore.Http.Results.Created(loc, dto);
        }).RequirePermission(Permission.ManageMenu);
        products.MapPut("/{id:guid}", async (Guid id, ProductRequest r, PosDbContext db, OpContextFactory f,
            MenuService m, PlanLimitService limits, CancellationToken ct) =>
        {
            await Ctx(f, "menu.product-update", ct);
            await EnsureRefsAsync(db, r, ct);
            // Portions and modifier groups are loaded with tracking because Apply syncs both
            // collections, and changes to them must be visible to the change tracker.
            var product = await db.Products.Include(x => x.Portions).Include(x => x.ModifierGroups)
                .FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw new NotFoundException("Ürün", id);
            Apply(product, r);
            // The limit check also runs on update, for example when an inactive product is
            // switched back to active.
            await limits.EnsureProductLimitAsync(db, ct);
            await db.SaveChangesAsync(ct);
            await m.InvalidateAsync(ct);
            return await ProductDtoAsync(db, id, ct);
        }).RequirePermission(Permission.ManageMenu);
        products.MapDelete("/{id:guid}", async (Guid id, PosDbContext db, OpContextFactory f, MenuService m,
            CancellationToken ct) =>
        {
            await Ctx(f, "menu.product-deactivate", ct);
            var product = await db.Products.FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw new NotFoundException("Ürün", id);
            // Deactivation keeps the product row; the list hides it unless includeInactive is set.
            product.Deactivate();
            await db.SaveChangesAsync(ct);
            await m.InvalidateAsync(ct);
            return Microsoft.AspNetCore.Http.Results.NoContent();
        }).RequirePermission(Permission.ManageMenu);

        // This GET has no RequirePermission of its own; it reads the file from the data directory
        // and never queries the database.
        products.MapGet("/{id:guid}/image", async (Guid id, DataDirectory data, HttpContext http, CancellationToken ct) =>
        {
            // Görsel veri klasöründen sunulur; ETag ile koşullu.
            var file = ProductImages.Find(data.Path, id);
            if (file is null) return Microsoft.AspNetCore.Http.Results.NotFound();
            var bytes = await File.ReadAllBytesAsync(file.Value.Path, ct);
            // The ETag is the first 20 hex characters of the SHA-256 of the file bytes, wrapped in
            // quotes, so it changes only when the content does.
            var etag = $"\"{Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))[..20]}\"";
            // Clients may reuse the image for 86400 seconds, one day, before they ask again with
            // If-None-Match.
            http.Response.Headers.CacheControl = "private, max-age=86400";
            http.Response.Headers.ETag = etag;
            if (http.Request.Headers.IfNoneMatch.Any(v => v == etag))
                return Microsoft.AspNetCore.Http.Results.StatusCode(StatusCodes.Status304NotModified);
            return Microsoft.AspNetCore.Http.Results.File(bytes, file.Value.ContentType);
        }).WithSummary("Ürün görseli (yüklenmiş küçük görsel; ETag / If-None-Match → 304).");
        products.MapPut("/{id:guid}/image", async (Guid id, ProductImageUploadRequest r, PosDbContext db, OpContextFactory f,
            MenuService m, DataDirectory data, CancellationToken ct) =>
        {
            await Ctx(f, "menu.product-image", ct);
            var product = await db.Products.FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw new NotFoundException("Ürün", id);
            // ProductImages.Save writes the decoded bytes under the data directory and returns the
            // URL stored on the product; the save to the database runs only after that.
            var url = ProductImages.Save(data.Path, id, r.ContentType, r.Base64);
            product.SetImage(url);
            await db.SaveChangesAsync(ct);
            await m.InvalidateAsync(ct);
            return await ProductDtoAsync(db, id, ct);
        }).RequirePermission(Permission.ManageMenu).WithSummary("Küçük ürün görseli yükle (PNG/JPEG/WEBP, en çok 64 KB).");
        products.MapDelete("/{id:guid}/image", async (Guid id, PosDbContext db, OpContextFactory f,
            MenuService m, DataDirectory data, CancellationToken ct) =>
        {
            await Ctx(f, "menu.product-image-remove", ct);
            var product = await db.Products.FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw new NotFoundException("Ürün", id);
            // The file is deleted before the product's image URL is cleared and saved.
            ProductImages.Delete(data.Path, id);
            product.SetImage(null);
            await db.SaveChangesAsync(ct);
            await m.InvalidateAsync(ct);
            return Microsoft.AspNetCore.Http.Results.NoContent();
        }).RequirePermission(Permission.ManageMenu);

        var groups = group.MapGroup("/modifier-groups");
        groups.MapGet("/", async (PosDbContext db, CancellationToken ct) =>
            (await db.ModifierGroups.AsNoTracking().Include(g => g.Modifiers)
                .OrderBy(g => g.SortOrder).ToListAsync(ct)).Select(Mapping.ToDto).ToList());
        groups.MapPost("/", async (ModifierGroupRequest r, PosDbContext db, OpContextFactory f, MenuService m,
            CancellationToken ct) =>
        {
            await Ctx(f, "menu.modifier-group-create", ct);
            // The constructor takes no active flag, so Update is called right after it with the
            // same values plus IsActive; SyncModifiers then builds the group's options from the
            // request.
            var g = new ModifierGroup(r.Name, r.MinSelect, r.MaxSelect, r.SortOrder);
            g.Update(r.Name, r.MinSelect, r.MaxSelect, r.SortOrder, r.IsActive);
            g.SyncModifiers(r.Modifiers.Select(x => (x.Id, x.Name, x.Kind, x.PriceDelta, x.SortOrder, x.IsActive)));
            db.ModifierGroups.Add(g);
            await db.SaveChangesAsync(ct);
            await m.InvalidateAsync(ct);
            return Microsoft.AspNetCore.Http.Results.Created($"/api/v1/menu/modifier-groups/{g.Id}", g.ToDto());
        }).RequirePermission(Permission.ManageMenu);
        groups.MapPut("/{id:guid}", async (Guid id, ModifierGroupRequest r, PosDbContext db, OpContextFactory f,
            MenuService m, CancellationToken ct) =>
        {
            await Ctx(f, "menu.modifier-group-update", ct);
            // Modifiers are included with tracking so SyncModifiers can compare the request
            // against the existing options by Id.
            var g = await db.ModifierGroups.Include(x => x.Modifiers)
                .FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw new NotFoundException("Seçenek grubu", id);
            g.Update(r.Name, r.MinSelect, r.MaxSelect, r.SortOrder, r.IsActive);
            g.SyncModifiers(r.Modifiers.Select(x => (x.Id, x.Name, x.Kind, x.PriceDelta, x.SortOrder, x.IsActive)));
            await db.SaveChangesAsync(ct);
            await m.InvalidateAsync(ct);
            return g.ToDto();
        }).RequirePermission(Permission.ManageMenu);
        groups.MapGet("/{id:guid}", async (Guid id, PosDbContext db, CancellationToken ct) =>
            (await db.ModifierGroups.AsNoTracking().Include(x => x.Modifiers)
                .FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw new NotFoundException("Seçenek grubu", id)).ToDto());
        groups.MapDelete("/{id:guid}", async (Guid id, PosDbContext db, OpContextFactory f, MenuService m,
            CancellationToken ct) =>
        {
            await Ctx(f, "menu.modifier-group-delete", ct);
            var g = await db.ModifierGroups.Include(x => x.Modifiers).FirstOrDefaultAsync(x => x.Id == id, ct)
                ?? throw new NotFoundException("Seçenek grubu", id);
            // Only IsActive changes; name, limits and sort order are passed back unchanged, and
            // the row and its modifiers stay in the database.
            g.Update(g.Name, g.MinSelect, g.MaxSelect, g.SortOrder, false); // pasif — geçmiş sipariş kayıtları bütün kalır
            await db.SaveChangesAsync(ct);
            await m.InvalidateAsync(ct);
            return Microsoft.AspNetCore.Http.Results.NoContent();
        }).RequirePermission(Permission.ManageMenu).WithSummary("Seçenek grubunu pasifleştirir (menüde görünmez; geçmiş kayıtlar korunur).");

        // Porsiyon — ürün kapsamlı CRUD (dokunmatik yönetici). Değişiklik
        // ürünün SyncPortions'u üzerinden uygulanır; siparişte kullanılmış porsiyon
        // silinemez (409 record_immutable).
        var portions = group.MapGroup("/products/{productId:guid}/portions");
        // The product is loaded untracked and portions are sorted by SortOrder here, since the
        // include itself sets no order.
        portions.MapGet("/", async (Guid productId, PosDbContext db, CancellationToken ct) =>
        {
            var product = await LoadProductAsync(db, productId, tracking: false, ct);
            return product.Portions.OrderBy(p => p.SortOrder)
                .Select(p => new PortionDto(p.Id, p.Name, p.Price, p.SortOrder)).ToList();
        });
        portions.MapPost("/", async (Guid productId, PortionRequest r, PosDbContext db, OpContextFactory f,
            MenuService m, CancellationToken ct) =>
        {
            await Ctx(f, "menu.portion-create", ct);
            var product = await LoadProductAsync(db, productId, tracking: true, ct);
            // Existing portion ids are captured first so the new portion can be found after the
            // sync, because the request carries no id for it.
            var before = product.Portions.Select(p => p.Id).ToHashSet();
            // SyncPortions receives the full list: every current portion with its id and values,
            // plus one entry with a null id, which stands for the portion to add.
            product.SyncPortions(product.Portions
                .Select(p => ((Guid?)p.Id, p.Name, p.Price, p.SortOrder))
                .Append((null, r.Name, r.Price, r.SortOrder)).ToList());
            await db.SaveChangesAsync(ct);
            await m.InvalidateAsync(ct);
            // After the save, the new portion is the only one whose id was not in the set captured
            // before the sync.
            var p = product.Portions.First(p => !before.Contains(p.Id));
            return Microsoft.AspNetCore.Http.Results.Created($"/api/v1/menu/products/{productId}/portions/{p.Id}",
                new PortionDto(p.Id, p.Name, p.Price, p.SortOrder));
        }).RequirePermission(Permission.ManageMenu);
        portions.MapPut("/{portionId:guid}", async (Guid productId, Guid portionId, PortionRequest r,
            PosDbContext db, OpContextFactory f, MenuService m, CancellationToken ct) =>
        {
            await Ctx(f, "menu.portion-update", ct);
            var product = await LoadProductAsync(db, productId, tracking: true, ct);
            // A portion id that does not belong to this product is reported as NotFound even if it
            // exists under another product.
            if (product.Portions.All(p => p.Id != portionId)) throw new NotFoundException("Porsiyon", portionId);
            // The whole list is sent back with only the matching entry replaced by the request
            // values, so the other portions keep their ids and values.
            product.SyncPortions(product.Portions.Select(p => p.Id == portionId
                ? ((Guid?)p.Id, r.Name, r.Price, r.SortOrder)
                : ((Guid?)p.Id, p.Name, p.Price, p.SortOrder)).ToList());
            await db.SaveChangesAsync(ct);
            await m.InvalidateAsync(ct);
            var p = product.Portions.First(x => x.Id == portionId);
            return new PortionDto(p.Id, p.Name, p.Price, p.SortOrder);
        }).RequirePermission(Permission.ManageMenu);
        portions.MapDelete("/{portionId:guid}", async (Guid productId, Guid portionId, PosDbContext db,
            OpContextFactory f, MenuService m, CancellationToken ct) =>
        {
            await Ctx(f, "menu.portion-delete", ct);
            var product = await LoadProductAsync(db, productId, tracking: true, ct);
            if (product.Portions.All(p => p.Id != portionId)) throw new NotFoundException("Porsiyon", portionId);
            // Adisyonda kullanılmış porsiyon fiziksel silinmez (record_immutable).
            if (await db.OrderLines.AsNoTracking().AnyAsync(l => l.PortionId == portionId, ct))
                throw new DomainException("record_immutable");
            // Sending every portion except the target to SyncPortions is how the portion is
            // removed from the product.
            product.SyncPortions(product.Portions.Where(p => p.Id != portionId)
                .Select(p => ((Guid?)p.Id, p.Name, p.Price, p.SortOrder)).ToList());
            await db.SaveChangesAsync(ct);
            await m.InvalidateAsync(ct);
            return Microsoft.AspNetCore.Http.Results.NoContent();
        }).RequirePermission(Permission.ManageMenu)
          .WithSummary("Porsiyonu siler (adisyonda kullanılmışsa 409 record_immutable).");
    }

    /// <summary>
    /// Includes only Portions; tracking is on for portion writes, which change the collection, and
    /// off for the read-only GET.
    /// </summary>
    private static async Task<Product> LoadProductAsync(PosDbContext db, Guid id, bool tracking,
        CancellationToken ct) =>
        await (tracking ? db.Products : db.Products.AsNoTracking())
                  .Include(x => x.Portions).FirstOrDefaultAsync(x => x.Id == id, ct)
              ?? throw new NotFoundException("Ürün", id);

    /// <summary>
    /// Creates the operation context for the named operation with false as its second argument,
    /// then calls Require(ManageMenu) on it before the handler touches any data.
    /// </summary>
    private static async Task Ctx(OpContextFactory f, string operation, CancellationToken ct) =>
        (await f.CreateAsync(operation, false, ct)).Require(Permission.ManageMenu);

    /// <summary>
    /// Copies a ProductRequest onto a tracked product; create and update both use it, so they
    /// follow the same rules for optional fields.
    /// </summary>
    private static void Apply(Product product, ProductRequest r)
    {
        product.Update(r.CategoryId, r.Name, r.Description, r.Price, r.TaxRateId, r.Barcode, r.ShortCode,
            r.KitchenStation, r.IsOpenPrice, r.SortOrder, r.IsActive);
        if (r.Stations is not null) product.SetStations(r.Stations);
        // SyncPortions runs before channel prices are set because those prices point at portions
        // by their position in the list it returns.
        var portions = product.SyncPortions(r.Portions
            .Select(p => ((Guid?)p.Id, p.Name, p.Price, p.SortOrder)));
        // Kanal fiyatı PortionIndex ile eşitlenmiş porsiyon listesindeki sıraya bağlanır;
        // PortionIndex null → porsiyonsuz.
        if (r.ChannelPrices is { } cps)
        {
            // Each PortionIndex is an index into the synced list; with two portions, index 1 maps
            // to the second portion's id and index 2 throws portion_invalid, while a null index
            // sets a price with no portion.
            product.SetChannelPrices(cps.Select(c => (
                c.PortionIndex is { } i
                    ? (i < portions.Count
                        ? (Guid?)portions[i].Id
                        : throw new DomainException("portion_invalid"))
                    : null,
                c.Channel, c.Price)).ToList());
        } // null → dokunma
        // Modifier groups and weighing fields are always overwritten, unlike stations, channel
        // prices and image, which stay unchanged when the request leaves them null.
        product.SetModifierGroups(r.ModifierGroupIds);
        // The request's sale unit is cast from its contract value to the Core ProductSaleUnit
        // type.
        product.SetWeighing((Galvotec.Pos.Core.Menu.ProductSaleUnit)r.SaleUnit, r.ScalePlu);
        // A null ImageUrl leaves the image unchanged; an empty string clears it to null.
        if (r.ImageUrl is not null) product.SetImage(r.ImageUrl.Length == 0 ? null : r.ImageUrl); // null → dokunma, "" → temizle
    }

    private static async Task EnsureRefsAsync(PosDbContext db, ProductRequest r, CancellationToken ct)
    {
        // Each reference is checked with a separate existence query, and the first one that fails
        // throws NotFound.
        if (!await db.Categories.AnyAsync(c => c.Id == r.CategoryId, ct))
            throw new NotFoundException("Kategori", r.CategoryId);
        if (!await db.TaxRates.AnyAsync(t => t.Id == r.TaxRateId, ct))
            throw new NotFoundException("KDV oranı", r.TaxRateId);
        // Duplicates are removed before the count, so [A, B, A] counts as two ids; if only A
        // exists the count is 1, and NotFound lists "A,B".
        var ids = r.ModifierGroupIds.Distinct().ToList();
        if (ids.Count > 0 && await db.ModifierGroups.CountAsync(g => ids.Contains(g.Id), ct) != ids.Count)
            throw new NotFoundException("Seçenek grubu", string.Join(",", ids));
    }

    private static async Task<ProductDto> ProductDtoAsync(PosDbContext db, Guid id, CancellationToken ct)
    {
        // Loads the product untracked with portions and modifier groups through a split query,
        // matching the shape of the list endpoint.
        var product = await db.Products.AsNoTracking().AsSplitQuery().Include(x => x.Portions)
            .Include(x => x.ModifierGroups).FirstOrDefaultAsync(x => x.Id == id, ct)
            ?? throw new NotFoundException("Ürün", id);
        // Only the rate percent is selected; if the product's tax rate row is missing,
        // FirstOrDefaultAsync returns the default value, which goes into the DTO.
        var tax = await db.TaxRates.AsNoTracking().Where(t => t.Id == product.TaxRateId)
            .Select(t => t.RatePercent).FirstOrDefaultAsync(ct);
        return product.ToDto(tax);
    }
}
