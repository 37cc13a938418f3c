/*
 * Registers the minimal-API routes for orders, kitchen lines, the payment list and the floor plan,
 * as two extension methods on the route builder. Most order routes are thin lambdas that bind the
 * route ids and request body and hand off to OrderService; each route adds its own filters for
 * idempotency, plan report history or sales-closed access. Floor routes work on PosDbContext
 * directly: each creates an OpContext for its operation, checks a permission, changes Area or
 * Table entities, saves, and may also update QR-menu table state or publish a table status event.
 * The floor view builds one FloorDto from batched queries over areas, tables, open orders, running
 * time-charge lines and reservations locked to tables.
 */
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Plans;
using Galvotec.Pos.Server.QrMenu;
using Galvotec.Pos.Server.Realtime;
using Galvotec.Pos.Server.Reservations;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using static Galvotec.Pos.Server.Security.PermissionPolicies;
using static Galvotec.Pos.Server.QrMenu.QrMenuStore;
using Microsoft.Extensions.Primitives;
using static Galvotec.Pos.Server.Realtime.ChangeEventFilters;
using static Galvotec.Pos.Server.Services.TableRentFeature;

namespace Galvotec.Pos.Server.Endpoints;

/// <summary>Adisyon/sipariş uçları.</summary>
public static class OrderEndpoints
{
    /// <summary>
    /// Maps every order-related route; the kitchen and payment routes at the end go on app itself,
    /// so they get only the filters and requirements chained onto each of them, not the group's.
    /// </summary>
    public static void MapOrderEndpoints(this IEndpointRouteBuilder app)
    {
        // ValidationFilter is added at group level, so every route under /api/v1/orders runs
        // through it before its handler.
        var orders = app.MapGroup("/api/v1/orders").WithTags("Adisyon").AddEndpointFilter<ValidationFilter>();

        // The query-string fields are bound into OrderQueryParameters through AsParameters; the
        // PlanReportHistoryFilter on this route also runs on top of the group's validation.
        orders.MapGet("/", async ([AsParameters] OrderQueryParameters q, OrderService s,
            PlanLimitService limits, PosDbContext db, BusinessClock clock, CancellationToken ct) =>
        {
            // Whatever MinBusinessDate ToQuery produces is always overwritten by the day from
            // EarliestReportDayAsync, so the list can't start earlier than that day.
            var query = q.ToQuery() with { MinBusinessDate = await limits.EarliestReportDayAsync(db, clock, ct) };
            return await s.GetPagedAsync(query, ct);
        })
                .AddEndpointFilter<PlanReportHistoryFilter>();

        // The service result is returned as is, so the status code and body for an unknown id come
        // from GetAsync.
        orders.MapGet("/{id:guid}", (Guid id, OrderService s, CancellationToken ct) => s.GetAsync(id, ct));

        // Opening an order is idempotent through IdempotencyFilter, so a retried POST with the
        // same key does not open a second tab.
        orders.MapPost("/", async (OpenOrderRequest r, OrderService s, CancellationToken ct) =>
        {
            var created = await s.OpenAsync(r, ct);
            // The Location header is built from the new order's Id, and the created DTO is sent as
            // the body.
            return Results.Created($"/api/v1/orders/{created.Id}", created);
        }).AddEndpointFilter<IdempotencyFilter>();

        // Adding lines is guarded by IdempotencyFilter, so a retry after a lost response doesn't
        // add the same lines twice.
        orders.MapPost("/{id:guid}/lines", (Guid id, AddLinesRequest r, OrderService s, CancellationToken ct) =>
                s.AddLinesAsync(id, r, ct))
                .AddEndpointFilter<IdempotencyFilter>();

        // Line edits use PATCH with no idempotency filter; how a repeated call behaves depends on
        // UpdateLineAsync.
        orders.MapPatch("/{id:guid}/lines/{lineId:guid}", (Guid id, Guid lineId, UpdateLineRequest r, OrderService s, CancellationToken ct) =>
                s.UpdateLineAsync(id, lineId, r, ct));

        // Voiding a single line is idempotent here; approval and kitchen cancel ticket handling
        // happen inside VoidLineAsync.
        orders.MapPost("/{id:guid}/lines/{lineId:guid}/void", (Guid id, Guid lineId, VoidLineRequest r, OrderService s, CancellationToken ct) =>
                s.VoidLineAsync(id, lineId, r, ct))
                .AddEndpointFilter<IdempotencyFilter>()
                .WithSummary("Satır iptali. Mutfağa gitmiş satırda sebep + X-Approval-Pin gerekir; mutfağa İPTAL fişi gider.");

        // Sending to the kitchen is idempotent, so a repeated send with the same key doesn't print
        // the tickets again.
        orders.MapPost("/{id:guid}/send", (Guid id, OrderService s, CancellationToken ct) =>
                s.SendToKitchenAsync(id, ct))
                .AddEndpointFilter<IdempotencyFilter>();

        // A single route carries every time-charge action; the request decides whether it starts,
        // pauses, resumes, stops or corrects.
        orders.MapPost("/{id:guid}/time-charge", (Guid id, TimeChargeRequest r, OrderService s, CancellationToken ct) =>
                s.TimeChargeAsync(id, r, ct))
                .AddEndpointFilter<IdempotencyFilter>()
                .WithSummary("Masa kirası (saatlik ücret, 1.1.16): başlat / duraklat / sürdür / durdur / başlangıcı düzelt (düzeltme: indirim yetkisi + gerekçe).");

        // Reprinting has no idempotency filter, so each call reaches ReprintKitchenTicketsAsync.
        orders.MapPost("/{id:guid}/kitchen-reprint", (Guid id, OrderService s, CancellationToken ct) =>
                s.ReprintKitchenTicketsAsync(id, ct))
                .WithSummary("Mutfağa gitmiş satırların fişini yeniden basar (adisyon değişmez, mutfak ekranına olay gitmez).");

        // Sets the kitchen status of one line; the bulk, ticket-level version is the
        // /api/v1/kitchen/status route further down.
        orders.MapPost("/{id:guid}/lines/{lineId:guid}/kitchen-status", (Guid id, Guid lineId, KitchenStatusRequest r, OrderService s, CancellationToken ct) =>
                s.SetLineKitchenStatusAsync(id, lineId, r, ct));

        // Line discount and its removal below both use IdempotencyFilter and share DiscountRequest
        // with the order-level discount.
        orders.MapPost("/{id:guid}/lines/{lineId:guid}/discount", (Guid id, Guid lineId, DiscountRequest r, OrderService s, CancellationToken ct) =>
                s.ApplyLineDiscountAsync(id, lineId, r, ct))
                .AddEndpointFilter<IdempotencyFilter>();

        // Removes a line discount; takes no body, only the two route ids.
        orders.MapDelete("/{id:guid}/lines/{lineId:guid}/discount", (Guid id, Guid lineId, OrderService s, CancellationToken ct) =>
                s.RemoveLineDiscountAsync(id, lineId, ct))
                .AddEndpointFilter<IdempotencyFilter>();

        // Comp has no idempotency filter; the PIN and daily comp limit are checked inside
        // CompLineAsync.
        orders.MapPost("/{id:guid}/lines/{lineId:guid}/comp", (Guid id, Guid lineId, CompRequest r, OrderService s, CancellationToken ct) =>
                s.CompLineAsync(id, lineId, r, ct))
                .WithSummary("İkram (PIN onaylı, rol günlük ikram sınırı).");

        // Undoes a comp on one line through DELETE on the same path.
        orders.MapDelete("/{id:guid}/lines/{lineId:guid}/comp", (Guid id, Guid lineId, OrderService s, CancellationToken ct) =>
                s.UncompLineAsync(id, lineId, ct));

        // Order-level discount, paired with the DELETE route below on the same path.
        orders.MapPost("/{id:guid}/discount", (Guid id, DiscountRequest r, OrderService s, CancellationToken ct) =>
                s.ApplyDiscountAsync(id, r, ct))
                .AddEndpointFilter<IdempotencyFilter>();

        // Removes the order-level discount; idempotent like the apply route.
        orders.MapDelete("/{id:guid}/discount", (Guid id, OrderService s, CancellationToken ct) =>
                s.RemoveDiscountAsync(id, ct))
                .AddEndpointFilter<IdempotencyFilter>();

        // PUT sets the service charge from the request rather than adding to it.
        orders.MapPut("/{id:guid}/service-charge", (Guid id, ServiceChargeRequest r, OrderService s, CancellationToken ct) =>
                s.SetServiceChargeAsync(id, r, ct));

        // PATCH on the order itself updates its info fields through UpdateInfoAsync.
        orders.MapPatch("/{id:guid}", (Guid id, UpdateOrderInfoRequest r, OrderService s, CancellationToken ct) =>
                s.UpdateInfoAsync(id, r, ct));

        // Müşteri adisyona bağla/ayır (1.1.18).
        orders.MapPut("/{id:guid}/customer", (Guid id, SetCustomerRequest r, OrderService s, CancellationToken ct) =>
                s.SetCustomerAsync(id, r, ct));

        // Garson değiştir (1.1.22).
        orders.MapPut("/{id:guid}/waiter", (Guid id, ChangeWaiterRequest r, OrderService s, CancellationToken ct) =>
                s.ChangeWaiterAsync(id, r, ct));

        // "Hesap istendi" sinyali → masa durumu değişir. print=true: hesap fişi her durumda basılır.
        // print verilmezse eski istemciye true geçilir, yenisinde Yönetim ayarı uygulanır.
        orders.MapPost("/{id:guid}/request-bill", async (Guid id, [FromQuery] bool? print,
            OrderService s, ClientCapabilities clients, HttpContext http, CancellationToken ct) =>
        {
            // Picks the print flag: an explicit print query value always wins, e.g. ?print=false
            // passes false even for a legacy client; with no value, a legacy bill client gets true
            // and any other client gets null, leaving BillAsync to apply the setting.
            return await s.BillAsync(id,
                print ?? (await clients.IsLegacyBillClientAsync(http, ct) ? true : null), ct);
        })
        .WithSummary(
            "Masa \"Hesap istendi\" olur. print=true: hesap fişi her durumda basılır (kasadaki \"Hesap yazdır\"); " +
            "boşsa Yönetim ayarı (otomatik baskı, varsayılan açık; aynı adisyon değişmediyse kısa aralıkta bir kez).");

        // Ödeme ekranı: kaporanın kalanı nakit ön ödeme olarak düşülür; 204 = düşülecek kapora yok.
        orders.MapPost("/{id:guid}/deposit", async (Guid id, OrderService s, ClientCapabilities clients,
            HttpContext http, CancellationToken ct) =>
        {
            // The client is marked deposit-aware before the deposit is applied, so the mark stays
            // even when the result is 204 or ApplyDepositAsync throws.
            await clients.MarkDepositAwareAsync(http, ct);
            var dep = await s.ApplyDepositAsync(id, ct);
            // A null result from ApplyDepositAsync becomes 204 No Content; otherwise the deposit
            // DTO is returned with 200.
            return dep is null ? Results.NoContent() : Results.Ok(dep);
        }).WithSummary("Ödeme ekranı: rezervasyon kaporasının kalanı nakit ön ödeme olarak düşülür (indirim değil; mali fiş tam tutardan). " +
                       "Kasa oturumu yoksa 409 cash_session_required; bağlı kapora yoksa 204.");

        // The preview uses its own request type (SplitPreviewRequest) and is not
        // idempotency-filtered.
        orders.MapPost("/{id:guid}/split/preview", (Guid id, SplitPreviewRequest r, OrderService s, CancellationToken ct) =>
                s.PreviewSplitAsync(id, r, ct));

        orders.MapPost("/{id:guid}/split", async (Guid id, SplitToOrderRequest r, OrderService s,
            HttpContext http, CancellationToken ct) =>
        {
            // SplitToOrderAsync takes the request before the source id; the kept deposit goes in
            // an X-Deposit-Kept header only when above zero, written with the invariant culture so
            // a value such as 150.5 is sent as "150.5", not as "150,5".
            var (order, depositKept) = await s.SplitToOrderAsync(r, id, ct);
            // Kaynak adisyonda kalan kapora tutarı başlıkla bildirilir.
            if (depositKept > 0m)
                http.Response.Headers["X-Deposit-Kept"] = depositKept.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The body is the order returned by the split; the source order's kept deposit travels
            // only in the header.
            return Results.Ok(order);
        });

        // Moving an order to another table is idempotent through IdempotencyFilter.
        orders.MapPost("/{id:guid}/move", (Guid id, MoveOrderRequest r, OrderService s, CancellationToken ct) =>
                s.MoveAsync(id, r, ct))
                .AddEndpointFilter<IdempotencyFilter>();

        // Merging is idempotent as well; the id in the route is the order the request refers to.
        orders.MapPost("/{id:guid}/merge", (Guid id, MergeOrderRequest r, OrderService s, CancellationToken ct) =>
                s.MergeAsync(id, r, ct))
                .AddEndpointFilter<IdempotencyFilter>();

        // Ödeme (karma = çoklu çağrı); satış kapalıyken de izinli.
        orders.MapPost("/{id:guid}/payments", async (Guid id, AddPaymentRequest r, OrderService s,
            ClientCapabilities clients, HttpContext http, CancellationToken ct) =>
            (await s.CloseOrderAsync(id, r, () => clients.KnowsDepositsAsync(http, ct), ct)).ToHttp())
                .AddEndpointFilter<IdempotencyFilter>()
                .AllowWhenSalesClosed()
                .WithSummary("Ödeme (karma ödeme = birden çok çağrı). Kalan sıfırlanınca ÖKC fişiyle kapanır (iş istekten bağımsız; bitmediyse 202 + fiscalJob). Idempotency-Key ile çift ödeme engellenir.");

        // Voiding a payment is idempotent and, like taking payment, allowed while sales are
        // closed.
        orders.MapPost("/{id:guid}/payments/{paymentId:guid}/void", (Guid id, Guid paymentId, VoidPaymentRequest r, OrderService s, CancellationToken ct) =>
                s.VoidPaymentAsync(id, paymentId, r, ct))
                .AddEndpointFilter<IdempotencyFilter>()
                .AllowWhenSalesClosed();

        // ÖKC fişiyle kapanış (manuel/yeniden deneme); iş bitmediyse 202 + FiscalJobDto.
        orders.MapPost("/{id:guid}/close", async (Guid id, OrderService s, CancellationToken ct) =>
            (await s.CloseFiscalAsync(id, ct)).ToHttp())
                .AddEndpointFilter<IdempotencyFilter>()
                .WithSummary("ÖKC fişiyle kapanış / yeniden deneme. Süren ÖKC işine bağlanır (ikinci fiş yok); kapalı adisyonda 200. Bitmediyse 202 + FiscalJobDto.")
                .AllowWhenSalesClosed();

        // Kapanış 202 sonrası yoklama hedefi.
        orders.MapGet("/{id:guid}/fiscal-status", (Guid id, OrderService s, CancellationToken ct) => s.GetFiscalStatusAsync(id, ct))
                .WithSummary("Adisyonun mali durumu + son ÖKC işi (202 akışında yoklama).");

        // Cancelling an order is idempotent, so a repeated cancel with the same key is not
        // processed twice.
        orders.MapPost("/{id:guid}/cancel", (Guid id, CancelOrderRequest r, OrderService s, CancellationToken ct) =>
                s.CancelAsync(id, r, ct))
                .AddEndpointFilter<IdempotencyFilter>();

        // Reopen takes no body; approval comes from the X-Approval-Pin header checked inside
        // ReopenAsync.
        orders.MapPost("/{id:guid}/reopen", (Guid id, OrderService s, CancellationToken ct) =>
                s.ReopenAsync(id, ct))
                .WithSummary("Kapanmış adisyonu yeniden açma (ReopenOrder + X-Approval-Pin; kapatılmış iş gününde 409 business_day_closed).");

        // Mali kurtarma: yeniden dene / ÖKC'de iptal / kart iade / cihazda tamamlandı (5.2e).
        orders.MapPost("/{id:guid}/fiscal-recovery/resolve", (Guid id, ResolveFiscalRecoveryRequest r, OrderService s, CancellationToken ct) =>
                s.ResolveFiscalRecoveryAsync(id, r, ct))
                .WithSummary("ÖKC kurtarma çözümü: fişi yeniden dene (RetryClose), ÖKC'de iptal (VoidOnDevice), kart iade edildi, cihazda tamamlandı (RefundPayment + onay).")
                .AllowWhenSalesClosed();

        // Belge tipi (Fiş / e-Arşiv / e-Fatura) + alıcı (5.2d).
        orders.MapPut("/{id:guid}/fiscal-document", (Guid id, FiscalDocumentRequest r, OrderService s, CancellationToken ct) =>
                s.SetFiscalDocumentAsync(id, r, ct))
                .WithSummary("Belge tipi (Fiş / e-Arşiv / e-Fatura) ve alıcı VKN/TCKN.")
                .AllowWhenSalesClosed();

        // Prints the bill without the print flag logic of request-bill, and is allowed while sales
        // are closed.
        orders.MapPost("/{id:guid}/print-bill", (Guid id, OrderService s, CancellationToken ct) =>
                s.PrintBillAsync(id, ct))
                .WithSummary("Hesap fişi yazdır (masa durumu değişmez).")
                .AllowWhenSalesClosed();

        // station is a non-nullable query parameter, so minimal APIs reject a request without it
        // with 400; either permission is enough, and the KitchenDisplay license module is needed
        // too.
        app.MapGet("/api/v1/kitchen/lines", (string station, OrderService s, CancellationToken ct) =>
                s.GetKitchenQueueAsync(station, ct))
                .WithTags("Mutfak")
                .RequireAnyPermission(Permission.KitchenDisplay, Permission.OrderCreate)
                .RequireLicenseModule(LicenseModule.KitchenDisplay);

        // Mapped outside the orders group, so ValidationFilter is added here explicitly; it takes
        // either permission like the queue route.
        app.MapPost("/api/v1/kitchen/status", (KitchenBulkStatusRequest r, OrderService s, CancellationToken ct) =>
                s.SetLinesKitchenStatusAsync(r, ct))
                .WithTags("Mutfak")
                .AddEndpointFilter<ValidationFilter>()
                .RequireAnyPermission(Permission.KitchenDisplay, Permission.OrderCreate)
                .WithSummary("Fiş düzeyi toplu mutfak durumu (Hazırlanıyor / Hazır / Servis edildi).");

        // Lists payments for one business day, paged, needing ViewReports and passing through the
        // plan report history filter.
        app.MapGet("/api/v1/payments", async (DateOnly? businessDate, int? page, int? pageSize,
            PosDbContext db, BusinessClock clock, CancellationToken ct) =>
        {
            // Paging.Normalize turns the optional page and pageSize into the page number and size
            // used below.
            var (pageNo, size) = Paging.Normalize(page, pageSize);
            // With no businessDate given, the current business date from BusinessClock is used.
            DateOnly date = businessDate ?? await clock.GetBusinessDateAsync(db, ct);
            // Payments are picked by the business date of their order, not by when the payment was
            // made, via a join on OrderId.
            var query = from pay in db.Payments.AsNoTracking()
                        join o in db.Orders.AsNoTracking() on pay.OrderId equals o.Id
                        where o.BusinessDate == date
                        select pay;
            // The total is counted over the whole filtered set before paging, so it reports all
            // matching payments, not just this page.
            int total = await query.CountAsync(ct);
            // Newest first; e.g. page 3 with size 20 skips 40 rows and takes the next 20.
            var items = await query.OrderByDescending(x => x.CreatedAt)
                .Skip((pageNo - 1) * size).Take(size).ToListAsync(ct);
            // The page number and size in the result are the normalized ones, not the raw query
            // values.
            return new PagedResult<PaymentDto>(items.Select(x => Mapping.ToDto(x)).ToList(), pageNo, size, total);
        })
                .WithTags("Ödeme")
                .RequirePermission(Permission.ViewReports)
                .AddEndpointFilter<PlanReportHistoryFilter>();
    }

    /// <summary>
    /// Every floor route needs the Tables license module and runs through ValidationFilter, both
    /// set on the group.
    /// </summary>
    public static void MapFloorEndpoints(this IEndpointRouteBuilder app)
    {
        // Group setup for /api/v1/floor; routes below add their own permission and capability
        // requirements.
        var floor = app.MapGroup("/api/v1/floor").WithTags("Salon")
            .AddEndpointFilter<ValidationFilter>()
            .RequireLicenseModule(LicenseModule.Tables);

        // Builds the whole floor view in a fixed number of queries, however many tables there are.
        floor.MapGet("/", async (PosDbContext db, ReservationService reservations, CancellationToken ct) =>
        {
            // Only active areas are loaded, so tables in an inactive area are left out of the view
            // even when active.
            var areas = await db.Areas.AsNoTracking().Where(a => a.IsActive)
                .OrderBy(a => a.SortOrder).ToListAsync(ct);
            // Only active tables, in SortOrder; they are matched to areas in memory below.
            var tables = await db.Tables.AsNoTracking().Where(t => t.IsActive)
                .OrderBy(t => t.SortOrder).ToListAsync(ct);
            // Süren masa kirası yalnız adisyona bağlı masalarda var → toplu çek (1.1.16; N+1 yok).
            var orderIds = tables.Where(t => t.CurrentOrderId is not null)
                .Select(t => t.CurrentOrderId!.Value).ToList();
            // Bulunamayan adisyon = az önce kapanmış: masa adisyonsuz gibi gösterilir.
            var orders = (await db.Orders.AsNoTracking()
                .Where(o => orderIds.Contains(o.Id)).ToListAsync(ct))
                .ToDictionary(o => o.Id);
            // Only lines carrying a TimeCharge are read, for all occupied tables in one query.
            var timeLines = await db.OrderLines.AsNoTracking()
                .Where(l => orderIds.Contains(l.OrderId) && l.TimeCharge != null).ToListAsync(ct);
            // A lookup gives an empty sequence for an order with no time lines, so TableTimeCharge
            // is always called with a sequence, never null.
            var timeByOrder = timeLines.ToLookup(l => l.OrderId);
            // Masaya kilitli rezervasyonlar salon görünümüne işlenir (1.1.35).
            var locked = await reservations.LockedByTableAsync(null, reservations.Now, ct);
            // The no-show grace period from reservation settings is passed to Overlay for each
            // table.
            int grace = (await reservations.GetSettingsAsync(ct)).NoShowGraceMinutes;
            // Pre-order flags for all locked reservations are fetched in one call and checked with
            // Contains below.
            var withPreOrder = await reservations.WithPreOrderAsync(locked.Values.Select(r => r.Id), ct); // N+1 yok
            // The table-rent flag goes into FloorDto once for the whole floor.
            bool rentEnabled = await TableRentFeature.EnabledAsync(db, ct);
            // Each active area gets its tables by AreaId, keeping the SortOrder from the query.
            return new FloorDto(areas.Select(a => Mapping.ToDto(a,
                tables.Where(t => t.AreaId == a.Id).Select(t =>
                {
                    // o stays null when the table has no current order or that order was not
                    // found.
                    Order? o = t.CurrentOrderId is { } oid ? orders.GetValueOrDefault(oid) : null;
                    // Time charge is computed only for tables with a current order, from that
                    // order's time lines.
                    var tr = t.CurrentOrderId is { } oid2 ? Mapping.TableTimeCharge(timeByOrder[oid2]) : null;
                    var dto = Mapping.ToDto(t, o, tr);
                    // Overlay gets the table's locked reservation, or null if none, and the
                    // pre-order flag is true only when one exists and is in withPreOrder.
                    return ReservationService.Overlay(dto, locked.GetValueOrDefault(t.Id), grace,
                        locked.GetValueOrDefault(t.Id) is { } lr && withPreOrder.Contains(lr.Id));
                }).ToList())).ToList(),
                rentEnabled);
        });

        // Reads only whether table rent is on; any user with access to the floor group can call
        // it.
        floor.MapGet("/table-rent",
            async (PosDbContext db, CancellationToken ct) => new TableRentSettingsDto(await EnabledAsync(db, ct)));

        // Switching table rent on or off needs ManageSettings on the endpoint and on the
        // OpContext, plus the Manage license capability.
        floor.MapPut("/table-rent", async (TableRentSettingsRequest r, PosDbContext db,
                OpContextFactory f, CancellationToken ct) =>
        {
            // The OpContext supplies the time and user name stored with the setting.
            OpContext op = await f.CreateAsync("floor.table-rent", ct: ct);
            op.Require(Permission.ManageSettings); // Masa kirasını aç/kapa = yapılandırma.
            await SetAsync(db, r.Enabled, op.Now, op.UserName, ct);
            // SetAsync is followed by one SaveChangesAsync, so the change is written only here.
            await db.SaveChangesAsync(ct);
            // The response echoes the requested value rather than reading it back.
            return new TableRentSettingsDto(r.Enabled);
        }).RequirePermission(Permission.ManageSettings)
            .RequireLicenseCapability(LicenseCapability.Manage)
            .PublishesFloorChanged("floor", "settings");

        // Creating an area needs ManageSettings, checked both as endpoint metadata and through the
        // OpContext.
        floor.MapPost("/areas", async (AreaRequest r, PosDbContext db, OpContextFactory f,
            CancellationToken ct) =>
        {
            (await f.CreateAsync("floor.area-create", ct: ct)).Require(Permission.ManageSettings);
            // The constructor takes only name and sort order, so Update is called at once to set
            // service charge and active state too.
            var area = new Area(r.Name, r.SortOrder);
            area.Update(r.Name, r.SortOrder, r.ServiceChargePercent, r.IsActive);
            // A missing or inactive time-charge product throws before the area is added, so
            // nothing is saved.
            await ApplyTimeChargeAsync(area, r.TimeCharge, db, ct);
            db.Areas.Add(area);
            await db.SaveChangesAsync(ct);
            // The new area is returned with an empty table list, since it can't have tables yet.
            return Results.Created($"/api/v1/floor/areas/{area.Id}",
                Mapping.ToDto(area, Array.Empty<Galvotec.Pos.Contracts.Floor.TableDto>()));
        }).RequirePermission(Permission.ManageSettings)
            .RequireLicenseCapability(LicenseCapability.Manage)
            .PublishesFloorChanged("area", "created");

        // Updates an existing area; 404 if the id isn't found, with inactive areas included.
        floor.MapPut("/areas/{id:guid}", async (Guid id, AreaRequest r, PosDbContext db, OpContextFactory f,
            CancellationToken ct) =>
        {
            (await f.CreateAsync("floor.area-update", ct: ct)).Require(Permission.ManageSettings);
            // The area is loaded tracked so Update and SaveChangesAsync persist the change.
            Area area = await db.Areas.FirstOrDefaultAsync(a => a.Id == id, ct)
                ?? throw new NotFoundException("Salon", id);
            area.Update(r.Name, r.SortOrder, r.ServiceChargePercent, r.IsActive);
            // A null TimeCharge in the request leaves the area's current setting alone.
            await ApplyTimeChargeAsync(area, r.TimeCharge, db, ct);
            await db.SaveChangesAsync(ct);
            // Returned with no tables, like create; clients reload the floor for table data.
            return Mapping.ToDto(area, Array.Empty<Galvotec.Pos.Contracts.Floor.TableDto>());
        }).RequirePermission(Permission.ManageSettings)
            .RequireLicenseCapability(LicenseCapability.Manage)
            .PublishesFloorChanged("area", "updated");

        // The target area must exist, active or not, before a table is created in it.
        floor.MapPost("/tables", async (TableRequest r, PosDbContext db, OpContextFactory f,
            CancellationToken ct) =>
        {
            (await f.CreateAsync("floor.table-create", ct: ct)).Require(Permission.ManageSettings);
            if (!await db.Areas.AnyAsync(a => a.Id == r.AreaId, ct))
                throw new NotFoundException("Salon", r.AreaId);
            var table = new Table(r.AreaId, r.Name, r.Capacity, r.SortOrder);
            // As with areas, the constructor is followed by Update to set position and active
            // state.
            table.Update(r.Name, r.Capacity, r.SortOrder, r.PosX, r.PosY, r.IsActive);
            db.Tables.Add(table);
            await db.SaveChangesAsync(ct);
            // A new table is returned with no order and no time charge.
            return Results.Created($"/api/v1/floor/tables/{table.Id}",
                Mapping.ToDto(table, order: null, timeCharge: null));
        }).RequirePermission(Permission.ManageSettings)
            .RequireLicenseCapability(LicenseCapability.Manage)
            .PublishesFloorChanged("table", "created");

        // Updates a table, with checks for deactivation, area change and time-charge product.
        floor.MapPut("/tables/{id:guid}", async (Guid id, TableRequest r, PosDbContext db,
            OpContextFactory f, CancellationToken ct) =>
        {
            // The OpContext is kept because its time and user name are used for the QR-menu update
            // after saving.
            OpContext op = await f.CreateAsync("floor.table-update", ct: ct);
            op.Require(Permission.ManageSettings);
            Table table = await db.Tables.FirstOrDefaultAsync(t => t.Id == id, ct)
                ?? throw new NotFoundException("Masa", id);
            // Yalnız adisyonsuz masa pasifleştirilir.
            if (!r.IsActive && table.CurrentOrderId is not null)
                throw new DomainException("table_occupied");
            // The area is checked and changed only when it differs, so an unchanged AreaId costs
            // no extra query.
            if (table.AreaId != r.AreaId)
            {
                if (!await db.Areas.AnyAsync(a => a.Id == r.AreaId, ct))
                    throw new NotFoundException("Salon", r.AreaId);
                table.MoveToArea(r.AreaId);
            }
            // IsActive is read before Update, which overwrites it; the QR branch below needs the
            // old value.
            bool wasActive = table.IsActive;
            table.Update(r.Name, r.Capacity, r.SortOrder, r.PosX, r.PosY, r.IsActive);
            // A null TimeCharge leaves the table's setting untouched; the product, if set, must
            // exist and be active.
            if (r.TimeCharge is { } tc)
            {
                if (tc.ProductId is { } rpid && !await db.Products.AnyAsync(
                    p => p.Id == rpid && p.IsActive, ct))
                    throw new NotFoundException("Ürün", rpid);
                // The contract enum is cast numerically to the core enum, so both must keep the
                // same underlying values.
                table.SetTimeCharge((Galvotec.Pos.Core.Floor.TableTimeChargeMode)tc.Mode, tc.ProductId);
            } // null = dokunma
            // Table changes are saved before the QR-menu passive state is changed.
            await db.SaveChangesAsync(ct);
            // Aktif masa pasife çekildiyse ve QR menü canlıysa masa QR'da pasiflenir; aktif masada pasiflik kaldırılır.
            if (wasActive && !r.IsActive && await IsQrLiveAsync(db, ct))
                await SetTablePassiveAsync(db, id, true, op.Now, op.UserName, ct);
            else if (r.IsActive)
                await SetTablePassiveAsync(db, id, false, op.Now, op.UserName, ct);
            // The response has no order or time charge even if the table is occupied.
            return Mapping.ToDto(table, order: null, timeCharge: null);
        }).RequirePermission(Permission.ManageSettings)
            .RequireLicenseCapability(LicenseCapability.Manage)
            .PublishesFloorChanged("table", "updated");

        // Returns 404 when the table has no active order rather than an empty body.
        floor.MapGet("/tables/{id:guid}/order", async (Guid id, OrderService s, CancellationToken ct) =>
        {
            // FindActiveOrderByTableAsync returns null when there is no active order on the table.
            OrderDto? o = await s.FindActiveOrderByTableAsync(id, ct);
            return o is not null ? Results.Ok(o) : Results.NotFound();
        });

        // Masayı notla ayır.
        floor.MapPost("/tables/{id:guid}/reserve", (Guid id, ReserveTableRequest r, PosDbContext db,
            OpContextFactory f, PosEventPublisher ev, CancellationToken ct) =>
            ChangeTableAsync(id, "floor.reserve", t => t.Reserve(r.Note), db, f, ev, ct));

        // Cancelling a reservation goes through the same load, change, save and publish path as
        // reserving.
        floor.MapPost("/tables/{id:guid}/cancel-reservation", (Guid id, PosDbContext db,
            OpContextFactory f, PosEventPublisher ev, CancellationToken ct) =>
            ChangeTableAsync(id, "floor.cancel-reservation", t => t.CancelReservation(), db, f, ev, ct));
    }

    /// <summary>Salonun masa kirası tanımı (1.1.16): ürün aktif olmalı (yoksa 404); null istek = dokunma.</summary>
    private static async Task ApplyTimeChargeAsync(Area area, AreaTimeChargeRequest? r,
        PosDbContext db, CancellationToken ct)
    {
        // A null request is a no-op, so the area keeps its current time-charge setting.
        if (r is null) return;
        // Only an active product may be used; a missing or inactive one gives NotFoundException
        // before any change.
        if (r.ProductId is { } pid && !await db.Products.AnyAsync(p => p.Id == pid && p.IsActive, ct))
            throw new NotFoundException("Ürün", pid);
        // Unit minutes, tolerance, minimum units and auto-start are all set together from the
        // request.
        area.SetTimeCharge(r.ProductId, r.UnitMinutes, r.ToleranceMinutes, r.MinimumUnits, r.AutoStart);
    }

    /// <summary>
    /// Shared path for simple table status changes: loads an active table, applies change, saves,
    /// then publishes TableStatusChanged.
    /// </summary>
    private static async Task<TableDto> ChangeTableAsync(Guid id, string operation, Action<Table> change,
        PosDbContext db, OpContextFactory f, PosEventPublisher events, CancellationToken ct)
    {
        OpContext op = await f.CreateAsync(operation, ct: ct);
        // Reserving and cancelling need only OrderCreate, unlike the settings routes.
        op.Require(Permission.OrderCreate);
        // Inactive tables are treated as not found, so they can't be reserved.
        Table table = await db.Tables.FirstOrDefaultAsync(t => t.Id == id && t.IsActive, ct)
            ?? throw new NotFoundException("Masa", id);
        // The change delegate runs on the tracked entity, so SaveChangesAsync persists whatever it
        // changed.
        change(table);
        await db.SaveChangesAsync(ct);
        // The event is published after saving, carrying the saved status and current order id; the
        // other fields are null or false.
        await events.TableStatusChanged(new TableStatusChangedEvent(
            table.Id, table.AreaId, table.Name, table.Status, table.CurrentOrderId,
            null, null, op.Now, null, null, null, null, false, null));
        // The returned DTO has no order or time charge attached, like the other table routes.
        return Mapping.ToDto(table, order: null, timeCharge: null);
    }
}
