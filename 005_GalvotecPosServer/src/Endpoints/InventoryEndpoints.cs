/*
 * Registers the HTTP API for the inventory module under /api/v1/stock: item, setup, warehouse,
 * supplier, recipe and modifier-effect routes, plus document, count-session, view and report
 * routes. Each route is a thin lambda that binds route, query and body values and passes them with
 * a CancellationToken to InventoryService, StockMenuService, CashOpsService or InventoryQueries.
 * Access rules are stacked onto each route or group: license module and capability gates,
 * permission checks, RequireManageForWrites, RequireRecipeCost and the idempotency filter. Routes
 * that write stock documents answer 201 through the shared Created helper, which points the
 * Location header at the document read route.
 */
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Inventory;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;

namespace Galvotec.Pos.Server.Endpoints;

/// <summary>
/// Static holder for the extension method, so Program setup can call app.MapInventoryEndpoints() on
/// its route builder.
/// </summary>
public static class InventoryEndpoints
{
    /// <summary>
    /// Each sub-group is built from the root group g, so the ValidationFilter and the Inventory
    /// license requirement set on g reach every route mapped here, including those in nested
    /// groups.
    /// </summary>
    public static void MapInventoryEndpoints(this IEndpointRouteBuilder app)
    {
        // The root group carries the path prefix, the "Stok" OpenAPI tag, the validation filter
        // and the license module gate; removing any of these changes every route below at once.
        var g = app.MapGroup("/api/v1/stock").WithTags("Stok").AddEndpointFilter<ValidationFilter>()
            .RequireLicenseModule(LicenseModule.Inventory);

        // Routes with {id:guid} only match GUID-shaped segments, so a request like /items/abc
        // matches no route here and routing answers 404 before the service is called.
        var items = g.MapGroup("/items").RequireManageForWrites();
        // All list filters are nullable and are passed through unchanged, so defaults for paging,
        // search and inactive items are decided inside ListItemsAsync. Read routes accept either
        // StockView or StockCount, so a counting-only user can still look up items.
        items.MapGet("/", (string? search, string? group, bool? includeInactive, int? page, int? pageSize, InventoryService s, CancellationToken ct) =>
            s.ListItemsAsync(search, group, includeInactive, page, pageSize, ct)).RequireAnyPermission(Permission.StockView, Permission.StockCount);
        items.MapGet("/{id:guid}", (Guid id, InventoryService s, CancellationToken ct) => s.GetItemAsync(id, ct))
            .RequireAnyPermission(Permission.StockView, Permission.StockCount);
        // Create returns 201 with a Location built from the new Id, e.g. an item with Id X yields
        // /api/v1/stock/items/X, which the GET route above serves.
        items.MapPost("/", async (StockItemRequest r, InventoryService s, CancellationToken ct) =>
        {
            var created = await s.CreateItemAsync(r, ct);
            return Results.Created($"/api/v1/stock/items/{created.Id}", created);
        }).RequirePermission(Permission.StockManage);
        items.MapPut("/{id:guid}", (Guid id, StockItemRequest r, InventoryService s, CancellationToken ct) => s.UpdateItemAsync(id, r, ct))
            .RequirePermission(Permission.StockManage);
        // DELETE maps to DeactivateItemAsync, not a hard delete, and returns 204 with no body once
        // the service call completes.
        items.MapDelete("/{id:guid}", async (Guid id, InventoryService s, CancellationToken ct) =>
        {
            await s.DeactivateItemAsync(id, ct);
            return Results.NoContent();
        }).RequirePermission(Permission.StockManage).WithSummary("Pasifleştirir (hareketli kalem silinmez).");

        // Menu linking goes through StockMenuService rather than InventoryService; PUT creates or
        // replaces the link, and the DELETE below removes it for the same item id.
        items.MapPut("/{id:guid}/menu-link", (Guid id, StockItemMenuLinkRequest r, StockMenuService m, CancellationToken ct) =>
                m.LinkAsync(id, r, ct))
            .RequirePermission(Permission.StockManage)
            .WithSummary("Ticari mal kalemini menü ürününe bağlar (mevcut ürün ya da yeni ürün) ve 1 birimlik reçeteyi kurar.");
        items.MapDelete("/{id:guid}/menu-link", (Guid id, StockMenuService m, CancellationToken ct) => m.UnlinkAsync(id, ct))
            .RequirePermission(Permission.StockManage)
            .WithSummary("Menü bağlantısını kaldırır; otomatik reçete satırı birlikte kalkar.");
        // The item is loaded first with GetItemAsync and the loaded object is handed to
        // ItemCardAsync, so any lookup failure for the id happens before the card query runs.
        // Unlike the plain item read, the card needs StockManage.
        items.MapGet("/{id:guid}/card", async (Guid id, InventoryService s, InventoryQueries q, CancellationToken ct) =>
                await q.ItemCardAsync(await s.GetItemAsync(id, ct), ct))
            .RequirePermission(Permission.StockManage);
        // Cost correction is a separate PUT from the general item update, so a price change goes
        // through CorrectItemCostAsync instead of UpdateItemAsync.
        items.MapPut("/{id:guid}/cost", (Guid id, StockItemCostRequest r, InventoryService s, CancellationToken ct) =>
                s.CorrectItemCostAsync(id, r, ct))
            .RequirePermission(Permission.StockManage)
            .WithSummary("Alış fiyatını düzeltir: miktar ve geçmiş hareketler değişmez, eski/yeni denetim kaydında kalır.");

        // Hazır satılan (ticari mal) kurulumu
        var setup = g.MapGroup("/setup").RequireManageForWrites();
        // Setup routes work in bulk on menu products through StockMenuService; each takes one
        // request object describing many products.
        setup.MapPost("/resale", (SetupResaleRequest r, StockMenuService m, CancellationToken ct) => m.SetupResaleAsync(r, ct))
            .RequirePermission(Permission.StockManage)
            .WithSummary("Menü ürünlerini hazır satılan (ticari mal) olarak işaretler: kalem + 1 adet reçete.");
        // Recipe setup adds RequireRecipeCost on top of StockManage, matching the other
        // recipe-writing routes in this file.
        setup.MapPost("/recipes", (SetupRecipesRequest r, StockMenuService m, CancellationToken ct) => m.SetupRecipesAsync(r, ct))
            .RequireRecipeCost()
            .RequirePermission(Permission.StockManage)
            .WithSummary("Ürün reçetelerini ve eksik hammaddeleri toplu oluşturur (var olan reçete ezilmez).");
        // The setup state read needs only StockView, while every setup write in this group needs
        // StockManage.
        setup.MapGet("/menu", (StockMenuService m, CancellationToken ct) => m.GetSetupStateAsync(ct))
            .RequirePermission(Permission.StockView)
            .WithSummary("Kurulum durumu: hangi ürün hazır satılıyor, hangisi reçeteli, hangisi için stok takibi yok dendi.");
        // Per-product stock decisions are applied in one call, covering both the resale and recipe
        // choices that the two routes above handle separately.
        setup.MapPost("/menu", (SetupMenuRequest r, StockMenuService m, CancellationToken ct) => m.SetupMenuAsync(r, ct))
            .RequirePermission(Permission.StockManage)
            .WithSummary("Ürün başına stok kararını toplu uygular: ticari mal ve bağ, reçete ve malzeme ya da takip yok (idempotent).");

        // Warehouse create and update share SaveWarehouseAsync; the first argument decides which
        // one runs.
        var warehouses = g.MapGroup("/warehouses").RequireManageForWrites();
        warehouses.MapGet("/", (bool? includeInactive, InventoryService s, CancellationToken ct) => s.ListWarehousesAsync(includeInactive, ct))
            .RequireAnyPermission(Permission.StockView, Permission.StockCount);
        warehouses.MapPost("/", async (WarehouseRequest r, InventoryService s, CancellationToken ct) =>
        {
            // Passing null as the id makes SaveWarehouseAsync create a new warehouse; the PUT
            // below passes the route id to update that one instead.
            var w = await s.SaveWarehouseAsync(null, r, ct);
            return Results.Created($"/api/v1/stock/warehouses/{w.Id}", w);
        }).RequirePermission(Permission.StockManage);
        warehouses.MapPut("/{id:guid}", (Guid id, WarehouseRequest r, InventoryService s, CancellationToken ct) =>
            s.SaveWarehouseAsync(id, r, ct)).RequirePermission(Permission.StockManage);

        // Suppliers follow the same pattern as warehouses: SaveSupplierAsync with null creates and
        // with an id updates. Their list needs StockView only, not StockCount.
        var suppliers = g.MapGroup("/suppliers").RequireManageForWrites();
        suppliers.MapGet("/", (string? search, bool? includeInactive, InventoryService s, CancellationToken ct) =>
            s.ListSuppliersAsync(search, includeInactive, ct)).RequirePermission(Permission.StockView);
        suppliers.MapPost("/", async (SupplierRequest r, InventoryService s, CancellationToken ct) =>
        {
            var created = await s.SaveSupplierAsync(null, r, ct);
            return Results.Created($"/api/v1/stock/suppliers/{created.Id}", created);
        }).RequirePermission(Permission.StockManage);
        suppliers.MapPut("/{id:guid}", (Guid id, SupplierRequest r, InventoryService s, CancellationToken ct) =>
            s.SaveSupplierAsync(id, r, ct)).RequirePermission(Permission.StockManage);

        // Recipes are upserted with PUT on the collection path rather than created with POST, so
        // the request body, not the route, identifies which recipe is written.
        var recipes = g.MapGroup("/recipes").RequireManageForWrites();
        recipes.MapGet("/", (Guid? productId, InventoryService s, CancellationToken ct) => s.ListRecipesAsync(productId, ct))
            .RequirePermission(Permission.StockView);
        recipes.MapGet("/{id:guid}", (Guid id, InventoryService s, CancellationToken ct) => s.GetRecipeAsync(id, ct))
            .RequirePermission(Permission.StockView);
        // This route chains RequireRecipeCost after StockManage, so both gates must pass before
        // UpsertRecipeAsync is reached.
        recipes.MapPut("/", (RecipeRequest r, InventoryService s, CancellationToken ct) => s.UpsertRecipeAsync(r, ct))
            .RequirePermission(Permission.StockManage)
            .RequireRecipeCost()
            .WithSummary("Ürün + porsiyon reçetesini oluşturur ya da değiştirir (Karar 194: Reçete ve maliyet).");
        // Recipe deletion returns 204 once DeleteRecipeAsync completes and is also gated by
        // RequireRecipeCost.
        recipes.MapDelete("/{id:guid}", async (Guid id, InventoryService s, CancellationToken ct) =>
        {
            await s.DeleteRecipeAsync(id, ct);
            return Results.NoContent();
        }).RequirePermission(Permission.StockManage).RequireRecipeCost();

        // Modifier stock effects are listed per optional modifierId and replaced as a whole set
        // per modifier by the PUT below.
        var productEffects = g.MapGroup("/modifier-effects").RequireManageForWrites();
        productEffects.MapGet("/", (Guid? modifierId, InventoryService s, CancellationToken ct) => s.ListModifierEffectsAsync(modifierId, ct))
            .RequirePermission(Permission.StockView);
        // The modifier id comes from the route and the effect set from the body; both are handed
        // to SetModifierEffectsAsync together.
        productEffects.MapPut("/{modifierId:guid}", (Guid modifierId, ModifierStockEffectsRequest r, InventoryService s, CancellationToken ct) =>
            s.SetModifierEffectsAsync(modifierId, r, ct)).RequirePermission(Permission.StockManage).RequireRecipeCost();

        // Belge işlemleri
        g.MapPost("/purchases", async (PurchaseRequest r, InventoryService s, CancellationToken ct) =>
                Created(await s.PurchaseAsync(r, ct))).RequirePermission(Permission.StockManage).WithSummary("Alım (tedarikçi faturası; KDV hariç birim fiyat).")
            .AddEndpointFilter<IdempotencyFilter>();
        // Every stock-document write in this block follows one shape: the service returns a
        // StockDocumentDto, the Created helper wraps it as 201, and IdempotencyFilter is added to
        // the endpoint.
        g.MapPost("/opening", async (OpeningStockRequest r, InventoryService s, CancellationToken ct) =>
                Created(await s.OpeningAsync(r, ct))).RequirePermission(Permission.StockManage)
            .AddEndpointFilter<IdempotencyFilter>();
        g.MapPost("/transfers", async (TransferRequest r, InventoryService s, CancellationToken ct) =>
                Created(await s.TransferAsync(r, ct))).RequirePermission(Permission.StockManage)
            .AddEndpointFilter<IdempotencyFilter>();
        g.MapPost("/waste", async (WasteRequest r, InventoryService s, CancellationToken ct) =>
                Created(await s.WasteAsync(r, ct))).RequirePermission(Permission.StockManage).WithSummary("Fire / zayi (sebepli).")
            .AddEndpointFilter<IdempotencyFilter>();
        g.MapPost("/returns", async (SupplierReturnRequest r, InventoryService s, CancellationToken ct) =>
                Created(await s.SupplierReturnAsync(r, ct))).RequirePermission(Permission.StockManage).WithSummary("Tedarikçiye iade.")
            .AddEndpointFilter<IdempotencyFilter>();
        // Outgoing and incoming branch transfers share one request type and one service method;
        // the boolean is true for the outgoing route and false for the incoming one below.
        g.MapPost("/branch-transfers/out", async (BranchTransferRequest r, InventoryService s, CancellationToken ct) =>
                Created(await s.BranchTransferAsync(r, true, ct))).RequirePermission(Permission.StockManage)
            .AddEndpointFilter<IdempotencyFilter>();
        g.MapPost("/branch-transfers/in", async (BranchTransferRequest r, InventoryService s, CancellationToken ct) =>
                Created(await s.BranchTransferAsync(r, false, ct))).RequirePermission(Permission.StockManage)
            .AddEndpointFilter<IdempotencyFilter>();
        // Supplier payments are handled by CashOpsService, not InventoryService, and return a
        // payment object rather than a stock document, so the Created helper is not used here.
        g.MapPost("/supplier-payments", async (SupplierPaymentRequest r, CashOpsService c, CancellationToken ct) =>
        {
            var p = await c.PaySupplierAsync(r, ct);
            // The Location header points at the payment list route, because no per-payment GET
            // route is mapped in this file.
            return Results.Created("/api/v1/stock/supplier-payments", p);
        }).RequirePermission(Permission.StockManage).WithSummary("Nakit açık kasadan çıkar; banka/kart yalnız kayıttır.")
            .AddEndpointFilter<IdempotencyFilter>();
        // Balances and the payment list need StockManage, not StockView, unlike most other read
        // routes here.
        g.MapGet("/supplier-balances", (CashOpsService c, CancellationToken ct) => c.SupplierBalancesAsync(ct))
            .RequirePermission(Permission.StockManage);
        g.MapGet("/supplier-payments", (Guid? supplierId, CashOpsService c, CancellationToken ct) => c.ListSupplierPaymentsAsync(supplierId, ct))
            .RequirePermission(Permission.StockManage);
        // Reversing a payment is a POST on a sub-path of the payment id, and it returns the
        // service result directly, without Created or IdempotencyFilter.
        g.MapPost("/supplier-payments/{id:guid}/reverse", (Guid id, CashOpsService c, CancellationToken ct) =>
                c.ReverseSupplierPaymentAsync(id, ct))
            .RequirePermission(Permission.StockManage)
            .WithSummary("Ödemeyi geri alır: PIN ister, nakitse kasaya girer, kapanmış günde reddedilir.");
        // Item adjustment is mapped on the root group rather than the items group, so
        // RequireManageForWrites from the items group does not apply to it; StockManage is still
        // required.
        g.MapPost("/items/{id:guid}/adjust", async (Guid id, StockItemAdjustRequest r, InventoryService s, CancellationToken ct) =>
                    Created(await s.AdjustItemAsync(id, r, ct)))
             .RequirePermission(Permission.StockManage).WithSummary("Elimde olan miktar: fark sayım belgesiyle işlenir.")
             .AddEndpointFilter<IdempotencyFilter>();

        // Belge okuma ve geri alma
        g.MapGet("/documents", (StockDocumentType? type, StockDocumentStatus? status, DateOnly? from, DateOnly? to, Guid? supplierId, int? page, int? pageSize, InventoryService s, CancellationToken ct) =>
                s.ListDocumentsAsync(type, status, from, to, supplierId, page, pageSize, ct))
            .RequireAnyPermission(Permission.StockView, Permission.StockCount);
        // Single documents are served here for any document id, which is the target of every
        // Location header built by Created.
        g.MapGet("/documents/{id:guid}", (Guid id, InventoryService s, CancellationToken ct) => s.GetDocumentAsync(id, ct))
            .RequireAnyPermission(Permission.StockView, Permission.StockCount);
        // Reversal takes the id of the document being reversed and returns the new document
        // through Created, so the Location names the new document rather than the original one.
        g.MapPost("/documents/{id:guid}/reverse", async (Guid id, ReverseDocumentRequest r, InventoryService s, CancellationToken ct) =>
                Created(await s.ReverseAsync(id, r, ct)))
            .RequirePermission(Permission.StockManage).WithSummary("Geri alma: ters belge (aynı tür, ters işaret, aynı maliyet).")
            .AddEndpointFilter<IdempotencyFilter>();

        // Sayım oturumu akışı
        var counts = g.MapGroup("/counts");
        // Starting a count returns the session as a document through Created, so the session can
        // also be read through the documents route, as the GET below does by calling
        // GetDocumentAsync.
        counts.MapPost("/", async (StartCountRequest r, InventoryService s, CancellationToken ct) => Created(await s.StartCountAsync(r, ct))).RequirePermission(Permission.StockCount);
        counts.MapGet("/{id:guid}", (Guid id, InventoryService s, CancellationToken ct) => s.GetDocumentAsync(id, ct))
            .RequireAnyPermission(Permission.StockView, Permission.StockCount);
        counts.MapPut("/{id:guid}/lines", (Guid id, CountLinesRequest r, InventoryService s, CancellationToken ct) =>
            s.SetCountLinesAsync(id, r, ct)).RequirePermission(Permission.StockCount);
        // Approval takes only the route id and no body, and it adds IdempotencyFilter like the
        // other document-producing writes.
        counts.MapPost("/{id:guid}/approve", (Guid id, InventoryService s, CancellationToken ct) =>
                s.ApproveCountAsync(id, ct))
            .WithSummary("Sayım farkını onaylar (düzeltme hareketi). StockApproveCount + PIN onayı.")
            .AddEndpointFilter<IdempotencyFilter>();
        // Cancellation takes a CancelCountRequest body and returns CancelCountAsync's result
        // directly.
        counts.MapPost("/{id:guid}/cancel", (Guid id, CancelCountRequest r, InventoryService s, CancellationToken ct) => s.CancelCountAsync(id, r, ct));

        // Görünüm okuma
        g.MapGet("/levels", (Guid? warehouseId, string? search, string? group, bool? onlyCritical, InventoryQueries q, CancellationToken ct) =>
                q.LevelsAsync(warehouseId, search, group, onlyCritical ?? false, ct))
            .RequireAnyPermission(Permission.StockView, Permission.StockCount);
        // When days is absent the alert window defaults to 7, e.g. GET /alerts passes 7 and GET
        // /alerts?days=3 passes 3. The levels route above likewise turns a missing onlyCritical
        // into false before calling LevelsAsync.
        g.MapGet("/alerts", (int? days, InventoryQueries q, CancellationToken ct) => q.AlertsAsync(days ?? 7, ct)).RequirePermission(Permission.StockView).WithSummary("Kritik stok ve yaklaşan SKT.");
        // Movement listing needs the AdvancedReport license capability as well as StockView, while
        // the chain verification route below needs only StockView.
        g.MapGet("/movements", (Guid? itemId, Guid? warehouseId, StockMovementType? type, DateOnly? from, DateOnly? to, Guid? documentId, Guid? orderId, int? page, int? pageSize, InventoryQueries q, CancellationToken ct) =>
                q.MovementsAsync(itemId, warehouseId, type, from, to, documentId, orderId, page, pageSize, ct))
            .RequirePermission(Permission.StockView).RequireLicenseCapability(LicenseCapability.AdvancedReport);
        // Chain verification takes no filters and checks the whole movement ledger in one call to
        // VerifyChainAsync.
        g.MapGet("/movements/verify", (InventoryQueries q, CancellationToken ct) => q.VerifyChainAsync(ct)).RequirePermission(Permission.StockView).WithSummary("Hareket defteri zincir doğrulaması.");

        // Raporlar — AdvancedReport lisans yetkisi.
        var reports = g.MapGroup("/reports").RequireLicenseCapability(LicenseCapability.AdvancedReport);
        // Every report route inherits the AdvancedReport capability from the reports group; the
        // variance report adds StockView and RequireRecipeCost.
        reports.MapGet("/variance", (DateOnly? from, DateOnly? to, Guid? warehouseId, InventoryQueries q, CancellationToken ct) => q.VarianceAsync(from, to, warehouseId, ct)).RequirePermission(Permission.StockView).RequireRecipeCost().WithSummary("Reçeteye göre teorik tüketim vs sayım farkı (Karar 194: Reçete ve maliyet).");
        // Recipe-cost and profitability reports chain both StockView and ViewReports permission
        // checks as well as RequireRecipeCost.
        reports.MapGet("/recipe-costs", (InventoryQueries q, CancellationToken ct) => q.RecipeCostsAsync(ct)).RequirePermission(Permission.StockView).RequirePermission(Permission.ViewReports).RequireRecipeCost().WithSummary("Ürün maliyeti: satış fiyatı − reçete maliyeti.");
        reports.MapGet("/profitability", (DateOnly? from, DateOnly? to, InventoryQueries q, CancellationToken ct) =>
                q.ProfitabilityAsync(from, to, ct))
            .RequirePermission(Permission.StockView).RequirePermission(Permission.ViewReports).RequireRecipeCost().WithSummary("Dönem kârlılığı (gelir − satış maliyeti − ikram).");
        reports.MapGet("/purchases", (DateOnly? from, DateOnly? to, Guid? supplierId, InventoryQueries q, CancellationToken ct) =>
            q.PurchasesAsync(from, to, supplierId, ct)).RequirePermission(Permission.StockView).RequirePermission(Permission.ViewReports).WithSummary("Tedarikçi alımları.");
    }

    /// <summary>
    /// Shared 201 builder for document writes: a document with Id X yields Location
    /// /api/v1/stock/documents/X and echoes the DTO as the body.
    /// </summary>
    internal static IResult Created(StockDocumentDto d) => Results.Created($"/api/v1/stock/documents/{d.Id}", d);
}
