/*
 * Registers the package-delivery HTTP API under /api/v1/delivery, and every route passes through
 * ValidationFilter. A status route sits directly on the group. Every other route is in a nested
 * group that also requires the Delivery license module. Handlers stay thin: they bind route, query
 * and body values and forward them to DeliveryOrderService, CourierService or the relay. Order
 * state changes all go through ChangeStatusAsync with a target ChannelOrderStatus. Menu sync and
 * store status check the relay connection and throw DomainException "delivery_relay_offline"
 * unless it is Connected.
 */
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration;
using Galvotec.Pos.Server.Integration.Delivery;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Menu;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Delivery;
using Galvotec.Pos.Delivery.Relay;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Security;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Endpoints;

public static partial class IntegrationEndpoints
{
    /// <summary>
    /// Filters and tags set on grp carry over to licensedGrp, because that group is created from
    /// grp with an empty prefix and so keeps the same path prefix.
    /// </summary>
    private static void MapDelivery(IEndpointRouteBuilder app, IHostEnvironment environment)
    {
        // Paket servis uçları.
        var grp = app.MapGroup("/api/v1/delivery")
            .WithTags("Paket servis")
            .AddEndpointFilter<ValidationFilter>();

        // Köprü durumu + aktif sipariş sayısı + kuyruk bilgisi.
        grp.MapGet("/status", async (
                IOptionsMonitor<DeliveryOptions> options,
                ServerLicense license,
                DeliveryRelayHost relay,
                DeliveryOrderService s,
                CancellationToken ct) =>
        {
            // QueueInfo returns a three-item tuple, and Item1 to Item3 fill the last three DTO
            // constructor arguments by position, so the tuple order must match the DTO.
            var q = relay.QueueInfo(DateTimeOffset.UtcNow);
            // This route is outside licensedGrp, so an unlicensed server still answers and reports
            // license.Has as false instead of rejecting. Enabled and CloudBaseUrl come from
            // CurrentValue on each request, so reloaded options show without a restart.
            return new DeliveryStatusDto(
                options.CurrentValue.Enabled,
                license.Has(LicenseModule.Delivery),
                relay.IsConfigured,
                relay.State.ToString(),
                relay.PendingOutbox,
                options.CurrentValue.CloudBaseUrl,
                await s.ActiveCountAsync(ct),
                DateTimeOffset.UtcNow,
                q.Item1,
                q.Item2,
                q.Item3);
        }).RequireAnyPermission(Permission.ViewReports, Permission.ManageMenu);

        // Lisans gerektiren uçlar.
        var licensedGrp = grp.MapGroup("").RequireLicenseModule(LicenseModule.Delivery);

        // Missing query values default to activeOnly true and take 100. For example, GET
        // /orders?status=Ready calls ListAsync(Ready, true, 100).
        licensedGrp.MapGet("/orders", (bool? activeOnly, DeliveryOrderStatus? status, int? take, DeliveryOrderService s,
                CancellationToken ct)
            => s.ListAsync(status, activeOnly ?? true, take ?? 100, ct)).RequirePermission(Permission.ViewReports);
        // The :guid constraint means a non-GUID id never matches this route, so it never reaches
        // GetAsync.
        licensedGrp.MapGet("/orders/{id:guid}", (Guid id, DeliveryOrderService s, CancellationToken ct)
            => s.GetAsync(id, ct)).RequirePermission(Permission.ViewReports);

        // This route and the other state-change routes below add no permission requirement of
        // their own; the only endpoint-level gate is the licensed group's module check.
        // PreparationMinutes goes in as ChangeStatusAsync's fourth positional argument.
        licensedGrp.MapPost("/orders/{id:guid}/accept", (Guid id, AcceptDeliveryOrderRequest r, DeliveryOrderService s,
                CancellationToken ct)
            => s.ChangeStatusAsync(id, ChannelOrderStatus.Accepted, r.PreparationMinutes, ct: ct));

        // The body's Reason and Note map to the named reason and customReason parameters; cancel
        // below reuses the same request type and mapping.
        licensedGrp.MapPost("/orders/{id:guid}/reject", (Guid id, RejectDeliveryOrderRequest r, DeliveryOrderService s,
                CancellationToken ct)
            => s.ChangeStatusAsync(id, ChannelOrderStatus.Rejected, reason: r.Reason, customReason: r.Note, ct: ct));

        // Kabul sonrası iptal — mutfağa gitmiş ürünler varsa onay PIN'i zorunlu.
        licensedGrp.MapPost("/orders/{id:guid}/cancel", (Guid id, RejectDeliveryOrderRequest r,
                DeliveryOrderService s, CancellationToken ct)
            => s.ChangeStatusAsync(id, ChannelOrderStatus.Cancelled, reason: r.Reason,
                customReason: r.Note, ct: ct))
            .WithSummary("Kabul sonrası iptal (mutfağa gitmiş ürün varsa OrderVoid + X-Approval-Pin).");

        // Preparing and Ready send only the id and target status, and leave every optional
        // ChangeStatusAsync parameter at its default.
        licensedGrp.MapPost("/orders/{id:guid}/preparing", (Guid id, DeliveryOrderService s, CancellationToken ct)
            => s.ChangeStatusAsync(id, ChannelOrderStatus.Preparing, ct: ct));
        licensedGrp.MapPost("/orders/{id:guid}/ready", (Guid id, DeliveryOrderService s, CancellationToken ct)
            => s.ChangeStatusAsync(id, ChannelOrderStatus.Ready, ct: ct));
        // Unlike HandedToCourier, this status marks the restaurant's own courier as dispatched.
        licensedGrp.MapPost("/orders/{id:guid}/on-the-way", (Guid id, DeliveryOrderService s, CancellationToken ct)
            => s.ChangeStatusAsync(id, ChannelOrderStatus.OnTheWay, ct: ct))
            .WithSummary("Restoran kuryesi yola çıktı.");
        // HandedToCourier covers handing to the channel's courier or a pickup customer, while
        // on-the-way is for the restaurant's own courier.
        licensedGrp.MapPost("/orders/{id:guid}/handed-to-courier", (Guid id, DeliveryOrderService s, CancellationToken ct)
            => s.ChangeStatusAsync(id, ChannelOrderStatus.HandedToCourier, ct: ct))
            .WithSummary("Kanal kuryesine / gel-al müşterisine teslim.");
        // Closing with a receipt depends on the payment state held by the service; the route only
        // requests the Delivered status.
        licensedGrp.MapPost("/orders/{id:guid}/delivered", (Guid id, DeliveryOrderService s, CancellationToken ct)
            => s.ChangeStatusAsync(id, ChannelOrderStatus.Delivered, ct: ct))
            .WithSummary("Teslim; ödemesi tamamsa ÖKC fişiyle kapanır.");
        // Both CourierName and CourierId are forwarded unchanged, and AssignCourierAsync decides
        // which one applies.
        licensedGrp.MapPost("/orders/{id:guid}/assign-courier",
                    (Guid id, AssignCourierRequest r, DeliveryOrderService s, CancellationToken ct)
                        => s.AssignCourierAsync(id, r.CourierName, r.CourierId, ct))
            .WithSummary("Kurye ata (courierId: ana veriden, aktif olmalı; yoksa serbest ad).");

        // Kalıcı durum reddi uyarı bandını kapat. Kapatanın denetim kaydı yazılır;
        // erişim normal siparişlerle aynı.
        licensedGrp.MapPost("/orders/{id:guid}/relay-rejection/ack", (Guid id, DeliveryOrderService s, CancellationToken ct)
                    => s.AcknowledgeRelayRejectionAsync(id, ct))
                .RequirePermission(Permission.ViewReports)
                .WithSummary("Kanalın kalıcı durum reddi uyarısını kapatır (kim kapattığı denetim kaydında).");

        // Kuryeler.
        licensedGrp.MapGet("/couriers", (bool? activeOnly, CourierService s, CancellationToken ct)
                    => s.ListAsync(activeOnly != true, ct))
                .RequirePermission(Permission.ViewReports)
                .WithSummary("Kurye listesi (ad, aktif, kimlik, maskeli telefon, araç tipi). activeOnly=true → yalnız aktifler.");
        // Returns 201 with a Location header built from the created courier's Id, not from the
        // request.
        licensedGrp.MapPost("/couriers", async (CourierRequest r, CourierService s, CancellationToken ct) =>
                    {
                        var c = await s.CreateAsync(r, ct);
                        return Results.Created($"/api/v1/delivery/couriers/{c.Id}", c);
                    })
                .RequirePermission(Permission.ManageMenu)
                .RequireLicenseCapability(LicenseCapability.Manage)
                .WithSummary("Kurye ekle.");
        // Unlike the courier list, which needs ViewReports, this detail route needs ManageMenu,
        // matching the edit routes.
        licensedGrp.MapGet("/couriers/{id:guid}", (Guid id, CourierService s, CancellationToken ct)
                    => s.GetAsync(id, ct))
                .RequirePermission(Permission.ManageMenu)
                .WithSummary("Kurye ayrıntısı (telefon açık; düzenleme ekranı).");
        // The request body is passed whole, so the null-versus-empty phone rule in the summary is
        // applied inside UpdateAsync.
        licensedGrp.MapPut("/couriers/{id:guid}", (Guid id, CourierRequest r, CourierService s, CancellationToken ct)
                    => s.UpdateAsync(id, r, ct))
                .RequirePermission(Permission.ManageMenu)
                .RequireLicenseCapability(LicenseCapability.Manage)
                .WithSummary("Kurye güncelle (telefon: null = değişmez, \"\" = sil).");
        // DELETE only deactivates through DeactivateAsync and then answers 204 with no body.
        licensedGrp.MapDelete("/couriers/{id:guid}", async (Guid id, CourierService s, CancellationToken ct) =>
                    {
                        await s.DeactivateAsync(id, ct);
                        return Results.NoContent(); // silme yok — pasifleştir
                    })
                .RequirePermission(Permission.ManageMenu)
                .RequireLicenseCapability(LicenseCapability.Manage)
                .WithSummary("Kurye pasifleştir (silme yok).");
        // A PUT on the collection path, with no id, sends the whole list to UpsertAllAsync.
        licensedGrp.MapPut("/couriers", (UpsertDeliveryCouriersRequest r, CourierService s, CancellationToken ct)
                    => s.UpsertAllAsync(r, ct)) // Eski toplu uç (Desktop v2): adına göre ekle/güncelle
                .RequirePermission(Permission.ManageMenu)
                .RequireLicenseCapability(LicenseCapability.Manage)
                .WithSummary("Eski toplu uç (Desktop v2): ada göre ekle/güncelle; listede olmayan aktifler pasifleşir.");

        // Otomatik kabul ayarları
        licensedGrp.MapGet("/settings", (DeliveryOrderService s, CancellationToken ct) => s.GetAutoAcceptAsync(ct))
            .RequirePermission(Permission.ManageMenu);
        // The store-status endpoint also writes through SetAutoAcceptAsync, so both paths change
        // the same settings record.
        licensedGrp.MapPut("/settings", (DeliveryAutoAcceptDto r, DeliveryOrderService s, CancellationToken ct)
                => s.SetAutoAcceptAsync(r, ct))
            .RequirePermission(Permission.ManageMenu)
            .RequireLicenseCapability(LicenseCapability.Manage);

        // Kanal menü eşleştirmesi (menü yöneticisi işi).
        licensedGrp.MapGet("/menu-mappings", (Galvotec.Pos.Contracts.Delivery.DeliveryChannel? channel, DeliveryOrderService s, CancellationToken ct)
                => s.ListMenuMappingsAsync(channel, ct)).RequirePermission(Permission.ManageMenu);
        // Mappings are upserted as a batch in one request body. Removing a single mapping uses the
        // id-based DELETE route below.
        licensedGrp.MapPut("/menu-mappings", (UpsertChannelMenuMappingsRequest r, DeliveryOrderService s, CancellationToken ct)
                => s.UpsertMenuMappingsAsync(r, ct))
            .RequirePermission(Permission.ManageMenu)
            .RequireLicenseCapability(LicenseCapability.Manage);
        // Answers 204 after DeleteMappingAsync completes; any error thrown by the service
        // propagates instead.
        licensedGrp.MapDelete("/menu-mappings/{id:guid}", async (Guid id, DeliveryOrderService s, CancellationToken ct) =>
            {
                await s.DeleteMappingAsync(id, ct);
                return Results.NoContent();
            })
            .RequirePermission(Permission.ManageMenu)
            .RequireLicenseCapability(LicenseCapability.Manage);

        // Menü + fiyat → kanal köprüsü.
        licensedGrp.MapPost("/menu/sync", async (
                DeliveryOrderService s,
                ProductAvailabilityService availability,
                ChannelAvailabilitySync channelSync,
                IDeliveryRelay relay,
                OpContextFactory f,
                CancellationToken ct) =>
            {
                (await f.CreateAsync("delivery.menu-sync", false, ct)).Require(Permission.ManageMenu);
                // By this point the op context has confirmed ManageMenu. The relay state is
                // checked before entering ExclusiveAsync, so an offline relay fails at once, and
                // the state name is carried in the exception.
                if (relay.State != RelayConnectionState.Connected)
                    throw new DomainException("delivery_relay_offline", relay.State.ToString());
                // Yayın bayrağı açıksa kanal da aynı ürün şeridiyle satılır.
                return await channelSync.ExclusiveAsync(async c =>
                {
                    // When PublishToChannels is false, a null filter is passed and the snapshot is
                    // built without the product strip. Inside the delegate, the calls use the
                    // token c supplied by ExclusiveAsync rather than ct.
                    var stripFilter = availability.PublishToChannels
                        ? await availability.EffectiveAsync(c)
                        : null;
                    // The snapshot is built inside the exclusive section, so the data sent to the
                    // relay is the data read in that same pass.
                    var snapshot = await s.BuildMenuSnapshotAsync(stripFilter, c);
                    // The relay's sync result is the route's response body, returned through
                    // ExclusiveAsync.
                    return await relay.SyncMenuAsync(snapshot, c);
                }, ct);
            })
            .RequirePermission(Permission.ManageMenu);

        // Şube mağaza durumu → kanal köprüsü. Yerel ayar kaydedilir; köprü çevrimdışıysa istek reddedilir.
        licensedGrp.MapPost("/store-status", async (
                DeliveryStoreStatusRequest r, DeliveryOrderService s, IDeliveryRelay relay,
                OpContextFactory f, CancellationToken ct) =>
            {
                (await f.CreateAsync("delivery.store-status", false, ct)).Require(Permission.ManageMenu);
                // This is a read-modify-write of the shared auto-accept record: the `with` copy
                // changes only StoreOpen and keeps the other settings as stored.
                var current = await s.GetAutoAcceptAsync(ct);
                // The local save happens before the relay check. If the relay is offline,
                // StoreOpen is still changed locally and the request then fails with
                // delivery_relay_offline.
                await s.SetAutoAcceptAsync(current with { StoreOpen = r.IsOpen }, ct);
                if (relay.State != RelayConnectionState.Connected)
                    throw new DomainException("delivery_relay_offline", relay.State.ToString());
                // CloseForMinutes is forwarded to the relay as given, and the relay's reply is
                // wrapped in a 200 response.
                return Results.Ok(await relay.SetStoreStatusAsync(r.IsOpen, r.CloseForMinutes, ct));
            })
            .RequirePermission(Permission.ManageMenu);
    }
}
