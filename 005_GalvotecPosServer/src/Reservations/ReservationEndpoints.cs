using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Licensing;
using Microsoft.AspNetCore.Mvc;

namespace Galvotec.Pos.Server.Reservations;

/// <summary>Rezervasyon uçları; <see cref="Core.Security.Permission.Reservations"/>.</summary>
public static class ReservationEndpoints
{
    public static IServiceCollection AddPosReservations(this IServiceCollection services)
    {
        services.AddScoped<ReservationService>();
        services.AddScoped<PreOrderService>();
        // Registered as a singleton so the hosted-service registration below resolves this same
        // instance; registering it only via AddHostedService would create a second, separate
        // monitor.
        services.AddSingleton<ReservationMonitor>();
        // Resolving from the container instead of AddHostedService<ReservationMonitor>() keeps one
        // monitor shared by the background loop and any code that injects it.
        services.AddHostedService(sp => sp.GetRequiredService<ReservationMonitor>());
        return services;
    }

    public static void MapReservationEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route in this group inherits the validation filter and the Tables licence check,
        // so a route added here cannot skip them.
        var g = app.MapGroup(PosRoutes.Reservations)
            .WithTags(PosRoutes.TagReservations)
            .AddEndpointFilter<ValidationFilter>()
            .RequireLicenseModule(LicenseModule.Tables);

        g.MapGet(PosRoutes.None, async ([FromQuery] DateOnly? date, [FromQuery] Guid? tableId, ReservationService s, CancellationToken ct) =>
            await s.ListAsync(date, tableId, ct))
            .RequirePermission(Core.Security.Permission.Reservations)
            .WithSummary($"{PosRoutes.Reservations} listesi");
        g.MapGet(PosRoutes.ReservationAvailability, async ([FromQuery] DateTimeOffset at, [FromQuery] Guid? excludeId, ReservationService s, CancellationToken ct) =>
            await s.AvailabilityAsync(at, excludeId, ct))
            .RequirePermission(Core.Security.Permission.Reservations)
            .WithSummary($"{PosRoutes.ReservationAvailability} — boş masalar");

        g.MapGet(PosRoutes.ReservationSettings, async (ReservationService s, CancellationToken ct) => ReservationService.ToDto(await s.GetSettingsAsync(ct)))
            .RequirePermission(Core.Security.Permission.Reservations);
        // Reading settings needs only Reservations, but changing them needs AppSettings, so
        // booking staff can see the rules without being able to edit them.
        g.MapPut(PosRoutes.ReservationSettings, async (ReservationSettingsRequest r, ReservationService s, CancellationToken ct) => await s.SaveSettingsAsync(r, ct))
            .RequirePermission(Core.Security.Permission.AppSettings);

        g.MapGet(PosRoutes.ReservationById, async (Guid id, ReservationService s, CancellationToken ct) => await s.GetAsync(id, ct))
            .RequirePermission(Core.Security.Permission.Reservations)
            .WithSummary($"{PosRoutes.Reservations} detayı");

        g.MapPost(PosRoutes.None, async (ReservationRequest r, ReservationService s, CancellationToken ct) =>
        {
            var dto = await s.CreateAsync(r, ct);
            // The Location header is built from the group prefix plus the new id, matching the
            // by-id GET route.
            return Results.Created($"{PosRoutes.Reservations}/{dto.Id}", dto);
        })
            .RequirePermission(Core.Security.Permission.Reservations)
            .WithSummary($"{PosRoutes.Reservations} oluştur");
        g.MapPut(PosRoutes.ReservationById, async (Guid id, ReservationRequest r, ReservationService s, CancellationToken ct) =>
            await s.UpdateAsync(id, r, ct))
            .RequirePermission(Core.Security.Permission.Reservations);
        g.MapPost(PosRoutes.ReservationArrive, async (Guid id, ReservationService s, CancellationToken ct) => await s.ArriveAsync(id, ct))
            .RequirePermission(Core.Security.Permission.Reservations);
        g.MapPost(PosRoutes.ReservationNoShow, async (Guid id, ReservationService s, CancellationToken ct) => await s.NoShowAsync(id, ct))
            .RequirePermission(Core.Security.Permission.Reservations);
        g.MapPost(PosRoutes.ReservationCancel, async (Guid id, ReservationService s, CancellationToken ct) => await s.CancelAsync(id, ct))
            .RequirePermission(Core.Security.Permission.Reservations);

        g.MapGet(PosRoutes.ReservationPreOrder, async (Guid id, PreOrderService s, CancellationToken ct) =>
        {
            var dto = await s.GetAsync(id, ct);
            // No pre-order yet answers 204 rather than 404, so the client can tell "booking
            // exists, nothing pre-ordered" from a missing booking.
            return dto is null ? Results.NoContent() : Results.Ok(dto);
        })
            .RequirePermission(Core.Security.Permission.Reservations);
        // Saving a pre-order only stores it; the route summary marks it as held back from the
        // kitchen until the party is seated.
        g.MapPut(PosRoutes.ReservationPreOrder, async (Guid id, ReservationPreOrderRequest r, PreOrderService s, CancellationToken ct) =>
            await s.SaveAsync(id, r, ct))
            .RequirePermission(Core.Security.Permission.Reservations)
            .WithSummary($"Ön-sipariş set; mutfağa hemen gitmez (§5)");
        g.MapDelete(PosRoutes.ReservationPreOrder, async (Guid id, PreOrderService s, CancellationToken ct) =>
        {
            await s.DeleteAsync(id, ct);
            return Results.NoContent();
        })
            .RequirePermission(Core.Security.Permission.Reservations);
        // Deposits and their refunds move money, so they require Pay rather than Reservations.
        g.MapPost(PosRoutes.ReservationDeposit, async (Guid id, DepositRequest r, PreOrderService s, CancellationToken ct) =>
            await s.TakeDepositAsync(id, r, ct))
            .RequirePermission(Core.Security.Permission.Pay)
            .WithSummary($"Bakiye ödemesi (kapora) — her iki cihazda PIN gerekir (§2)");
        g.MapPost(PosRoutes.ReservationDepositRefund, async (Guid id, PreOrderService s, CancellationToken ct) =>
            await s.RefundDepositAsync(id, ct))
            .RequirePermission(Core.Security.Permission.Pay)
            .WithSummary($"Kapora iadesi — PIN gerekir (§2)");
        // This route and the seat route below share TransferPreOrderAsync: this one passes the
        // open bill's OrderId, the seat route passes a TableId instead, and each leaves the other
        // argument unset.
        g.MapPost(PosRoutes.ReservationTransfer, async (Guid id, PreOrderTransferRequest r, ReservationService s, CancellationToken ct) =>
            await s.TransferPreOrderAsync(id, r.OrderId, r.ConfirmOtherTable, ct))
            .RequirePermission(Core.Security.Permission.Reservations)
            .WithSummary($"Açık adisyonu bu rezervasyonun ön-siparişi olarak al (§5)");
        // Named arguments are used because orderId is skipped; confirmOtherTable comes from the
        // request in both routes.
        g.MapPost(PosRoutes.ReservationPreOrderSeat, async (Guid id, PreOrderSeatRequest r, ReservationService s, CancellationToken ct) =>
            await s.TransferPreOrderAsync(id, confirmOtherTable: r.ConfirmOtherTable, ct: ct, tableId: r.TableId))
            .RequirePermission(Core.Security.Permission.Reservations)
            .WithSummary($"Ön-siparişi paket olarak masaya aç (§5)");
        g.MapPost(PosRoutes.ReservationPreOrderDismiss, async (Guid id, PreOrderDismissRequest r, PreOrderService s, CancellationToken ct) =>
            await s.DismissTransferAsync(id, r, ct))
            .RequirePermission(Core.Security.Permission.Reservations)
            .WithSummary($"Devretmeden vazgeç (kısmi liste; §5)");
        // Queried when a table is closing, to warn about pre-orders tied to that bill that were
        // never transferred.
        g.MapGet(PosRoutes.PreOrderPendingForOrder, async ([FromQuery] Guid orderId, ReservationService s, CancellationToken ct) =>
            await s.PendingForOrderAsync(orderId, ct))
            .RequirePermission(Core.Security.Permission.Reservations)
            .WithSummary($"Masa kapanırken henüz devredilmemiş ön-siparişler (uyarı)");
        // TimeProvider is injected so the summary's notion of "now" can be controlled in tests.
        g.MapGet(PosRoutes.ReservationSummary, async ([FromQuery] DateOnly from, [FromQuery] DateOnly to, PreOrderService s, TimeProvider time, CancellationToken ct) =>
            await s.SummaryAsync(from, to, time, ct))
            .RequirePermission(Core.Security.Permission.Reservations)
            .WithSummary($"{PosRoutes.ReservationSummary} — ön-sipariş / kaporalı rezervasyon özet");

        // Özel menü bileşenleri (§5, endpoint).
        var gSetMenu = app.MapGroup(PosRoutes.SetMenus)
            .WithTags(PosRoutes.TagReservations)
            .AddEndpointFilter<ValidationFilter>()
            .RequireLicenseModule(LicenseModule.Tables);
        // Without the all flag the list defaults to false; what that filters is decided by
        // ListSetMenusAsync.
        gSetMenu.MapGet(PosRoutes.None, async ([FromQuery] bool? all, PreOrderService s, CancellationToken ct) =>
            await s.ListSetMenusAsync(all ?? false, ct))
            .RequirePermission(Core.Security.Permission.Reservations);
        // A null id tells SaveSetMenuAsync to create a menu; the PUT route passes the route id to
        // update an existing one. Both need ManageMenu, while listing needs only Reservations.
        gSetMenu.MapPost(PosRoutes.None, async (SetMenuRequest r, PreOrderService s, CancellationToken ct) =>
            await s.SaveSetMenuAsync(null, r, ct))
            .RequirePermission(Core.Security.Permission.ManageMenu);
        gSetMenu.MapPut(PosRoutes.ReservationById, async (Guid id, SetMenuRequest r, PreOrderService s, CancellationToken ct) =>
            await s.SaveSetMenuAsync(id, r, ct))
            .RequirePermission(Core.Security.Permission.ManageMenu);
    }
}
