/*
 * Registers the reservation and pre-order services and maps their HTTP endpoints into two route
 * groups: reservations and set menus. Both groups run ValidationFilter and require the Tables
 * license module, and each endpoint also requires its own permission. Handlers do no work
 * themselves: they pass route, query and body values to ReservationService or PreOrderService,
 * which are resolved per request. AddPosReservations has to run at service registration so these
 * handlers can resolve their services.
 */
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Licensing;
using Microsoft.AspNetCore.Mvc;

namespace Galvotec.Pos.Server.Reservations;

/// <summary>Rezervasyon uçları; <see cref="Permission.ManageFloor"/>.</summary>
public static class ReservationEndpoints
{
    public static IServiceCollection AddPosReservations(this IServiceCollection services)
    {
        services.AddScoped<ReservationService>();
        services.AddScoped<PreOrderService>();
        // ReservationMonitor is registered as a singleton first. The hosted-service factory then
        // resolves that same instance, so the background service and any class that injects
        // ReservationMonitor share one object. Calling AddHostedService<ReservationMonitor>()
        // alone would have the host build a separate instance.
        services.AddSingleton<ReservationMonitor>();
        services.AddHostedService(sp => sp.GetRequiredService<ReservationMonitor>());
        return services;
    }

    public static void MapReservationEndpoints(this IEndpointRouteBuilder app)
    {
        // Filters and the license requirement set on the group apply to every endpoint mapped on g
        // below, in addition to each endpoint's own RequirePermission.
        var g = app.MapGroup(PosRoutes.Reservations)
            .WithTags(PosRoutes.TagReservations)
            .AddEndpointFilter<ValidationFilter>()
            .RequireLicenseModule(LicenseModule.Tables);

        // Both query values are nullable. An omitted date or tableId reaches ListAsync as null
        // rather than failing binding.
        g.MapGet(PosRoutes.None, async ([FromQuery] DateOnly? date, [FromQuery] Guid? tableId, ReservationService s, CancellationToken ct) =>
            await s.ListAsync(date, tableId, ct))
            .RequirePermission(Permission.ManageFloor)
            .WithSummary($"{PosRoutes.Reservations} listesi");
        // `at` is non-nullable, so a request without it fails parameter binding before the service
        // is called. excludeId is optional and passed through as null when absent.
        g.MapGet(PosRoutes.ReservationAvailability, async ([FromQuery] DateTimeOffset at, [FromQuery] Guid? excludeId, ReservationService s, CancellationToken ct) =>
            await s.GetAvailableTablesAsync(at, excludeId, ct))
            .RequirePermission(Permission.ManageFloor)
            .WithSummary($"{PosRoutes.ReservationAvailability} — boş masalar");

        // Reading settings needs only ManageFloor, but the PUT below needs ManageSettings. Floor
        // staff can therefore view the settings without being able to change them.
        g.MapGet(PosRoutes.ReservationSettings, async (ReservationService s, CancellationToken ct) => ReservationService.ToDto(await s.GetSettingsAsync(ct)))
            .RequirePermission(Permission.ManageFloor);
        g.MapPut(PosRoutes.ReservationSettings, async (ReservationSettingsRequest r, ReservationService s, CancellationToken ct) => await s.SaveSettingsAsync(r, ct))
            .RequirePermission(Permission.ManageSettings);

        g.MapGet(PosRoutes.ReservationById, async (Guid id, ReservationService s, CancellationToken ct) => await s.GetAsync(id, ct))
            .RequirePermission(Permission.ManageFloor)
            .WithSummary($"{PosRoutes.Reservations} detayı");

        // Routed at the group root like the list GET, so the HTTP method alone separates create
        // from list.
        g.MapPost(PosRoutes.None, async (ReservationRequest r, ReservationService s, CancellationToken ct) =>
        {
            var dto = await s.CreateAsync(r, ct);
            // The Location header is built from the group prefix and the id that CreateAsync
            // returned, and the response is 201 with the DTO as body.
            return Results.Created($"{PosRoutes.Reservations}/{dto.Id}", dto);
        })
            .RequirePermission(Permission.ManageFloor)
            .WithSummary($"{PosRoutes.Reservations} oluştur");
        g.MapPut(PosRoutes.ReservationById, async (Guid id, ReservationRequest r, ReservationService s, CancellationToken ct) =>
            await s.UpdateAsync(id, r, ct))
            .RequirePermission(Permission.ManageFloor);
        // Arrive, no-show and cancel each take only the route id and forward it to the matching
        // ReservationService method.
        g.MapPost(PosRoutes.ReservationArrive, async (Guid id, ReservationService s, CancellationToken ct) => await s.MarkArrivedAsync(id, ct))
            .RequirePermission(Permission.ManageFloor);
        g.MapPost(PosRoutes.ReservationNoShow, async (Guid id, ReservationService s, CancellationToken ct) => await s.NoShowAsync(id, ct))
            .RequirePermission(Permission.ManageFloor);
        g.MapPost(PosRoutes.ReservationCancel, async (Guid id, ReservationService s, CancellationToken ct) => await s.CancelAsync(id, ct))
            .RequirePermission(Permission.ManageFloor);

        g.MapGet(PosRoutes.ReservationPreOrder, async (Guid id, PreOrderService s, CancellationToken ct) =>
        {
            var dto = await s.GetForReservationAsync(id, ct);
            // A reservation with no pre-order yields 204 instead of 200 with a null body.
            return dto is null ? Results.NoContent() : Results.Ok(dto);
        })
            .RequirePermission(Permission.ManageFloor);
        g.MapPut(PosRoutes.ReservationPreOrder, async (Guid id, ReservationPreOrderRequest r, PreOrderService s, CancellationToken ct) =>
            await s.SaveAsync(id, r, ct))
            .RequirePermission(Permission.ManageFloor)
            .WithSummary($"Ön-sipariş set; mutfağa hemen gitmez (§5)");
        g.MapDelete(PosRoutes.ReservationPreOrder, async (Guid id, PreOrderService s, CancellationToken ct) =>
        {
            await s.DeleteAsync(id, ct);
            // 204 is returned only once DeleteAsync has finished; if it throws, the exception
            // propagates and no 204 is sent.
            return Results.NoContent();
        })
            .RequirePermission(Permission.ManageFloor);
        // Deposit and refund are gated by TakePayment instead of ManageFloor, because they move
        // money rather than change the floor plan.
        g.MapPost(PosRoutes.ReservationDeposit, async (Guid id, DepositRequest r, PreOrderService s, CancellationToken ct) =>
            await s.TakeDepositAsync(id, r, ct))
            .RequirePermission(Permission.TakePayment)
            .WithSummary($"Bakiye ödemesi (kapora) — her iki cihazda PIN gerekir (§2)");
        // The refund takes no body; the reservation id in the route is the only input.
        g.MapPost(PosRoutes.ReservationDepositRefund, async (Guid id, PreOrderService s, CancellationToken ct) =>
            await s.RefundDepositAsync(id, ct))
            .RequirePermission(Permission.TakePayment)
            .WithSummary($"Kapora iadesi — PIN gerekir (§2)");
        // This route and the seat route below share ConfirmAsync: this one passes the open bill's
        // OrderId, the seat route passes a TableId instead, and each leaves the other argument
        // unset.
        g.MapPost(PosRoutes.ReservationTransfer, async (Guid id, PreOrderTransferRequest r, ReservationService s, CancellationToken ct) =>
            await s.ConfirmAsync(id, null, r.OrderId, r.ConfirmOtherTable, ct))
            .RequirePermission(Permission.ManageFloor)
            .WithSummary($"Açık adisyonu bu rezervasyonun ön-siparişi olarak al (§5)");
        // No orderId is passed; confirmOtherTable comes from the request in both routes.
        g.MapPost(PosRoutes.ReservationPreOrderSeat, async (Guid id, PreOrderSeatRequest r, ReservationService s, CancellationToken ct) =>
            await s.ConfirmAsync(id, r.TableId, null, r.ConfirmOtherTable, ct))
            .RequirePermission(Permission.ManageFloor)
            .WithSummary($"Ön-siparişi paket olarak masaya aç (§5)");
        // Unlike the transfer and seat routes, dismissing goes to PreOrderService and passes the
        // whole request object through.
        g.MapPost(PosRoutes.ReservationPreOrderDismiss, async (Guid id, PreOrderDismissRequest r, PreOrderService s, CancellationToken ct) =>
            await s.DismissTransferAsync(id, r, ct))
            .RequirePermission(Permission.ManageFloor)
            .WithSummary($"Devretmeden vazgeç (kısmi liste; §5)");
        // orderId is a required query value. The lookup is keyed by the order, not by a
        // reservation id.
        g.MapGet(PosRoutes.PreOrderPendingForOrder, async ([FromQuery] Guid orderId, ReservationService s, CancellationToken ct) =>
            await s.GetUntransferredPreOrdersAsync(orderId, ct))
            .RequirePermission(Permission.ManageFloor)
            .WithSummary($"Masa kapanırken henüz devredilmemiş ön-siparişler (uyarı)");
        // from and to are both required. The TimeProvider is injected from DI and handed to the
        // service, so the summary's notion of the current time comes from that registration.
        g.MapGet(PosRoutes.ReservationSummary, async ([FromQuery] DateOnly from, [FromQuery] DateOnly to, PreOrderService s, TimeProvider time, CancellationToken ct) =>
            await s.GetSummaryAsync(from, to, time, ct))
            .RequirePermission(Permission.ManageFloor)
            .WithSummary($"{PosRoutes.ReservationSummary} — ön-sipariş / kaporalı rezervasyon özet");

        // Özel menü bileşenleri (endpoint).
        var gSetMenu = app.MapGroup(PosRoutes.SetMenus)
            .WithTags(PosRoutes.TagReservations)
            .AddEndpointFilter<ValidationFilter>()
            .RequireLicenseModule(LicenseModule.Tables);
        // Without the includeInactive flag the list defaults to false; what that filters is
        // decided by ListSetMenusAsync.
        gSetMenu.MapGet(PosRoutes.None, async ([FromQuery] bool? includeInactive, PreOrderService s, CancellationToken ct) =>
            await s.ListSetMenusAsync(includeInactive ?? false, ct))
            .RequirePermission(Permission.ManageFloor);
        // Create and update share SaveSetMenuAsync. POST passes a null id, while PUT passes the id
        // from the route; both need ManageMenu.
        gSetMenu.MapPost(PosRoutes.None, async (SetMenuRequest r, PreOrderService s, CancellationToken ct) =>
            await s.SaveSetMenuAsync(null, r, ct))
            .RequirePermission(Permission.ManageMenu);
        // The set-menu group reuses the ReservationById route pattern, so here the id in the path
        // identifies a set menu, not a reservation.
        gSetMenu.MapPut(PosRoutes.ReservationById, async (Guid id, SetMenuRequest r, PreOrderService s, CancellationToken ct) =>
            await s.SaveSetMenuAsync(id, r, ct))
            .RequirePermission(Permission.ManageMenu);
    }
}
