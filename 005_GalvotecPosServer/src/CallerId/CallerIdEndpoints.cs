/*
 * Registers the caller-ID services and maps the HTTP endpoints for listener settings and status,
 * test calls, the incoming-call panel and the manual block list. The host is one singleton that
 * also runs as the background listener, so handlers that inject it act on the live listener.
 * Saving settings writes them to the database and then reloads that host. Each route group
 * attaches the validation filter and permission rules to every endpoint inside it, and individual
 * routes add their own rules on top.
 */
using Galvotec.Pos.Contracts.CallerId;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Security;
using Microsoft.AspNetCore.Mvc;

namespace Galvotec.Pos.Server.CallerId;

/// <summary>Endpoints Caller-ID settings + status + test-sim + çaldı paneli + engel listesi.</summary>
public static class CallerIdEndpoints
{
    /// <summary>
    /// Call this before MapCallerIdEndpoints, since the handlers resolve IncomingCallService and
    /// CallerIdHost from dependency injection.
    /// </summary>
    public static IServiceCollection AddPosCallerId(this IServiceCollection services)
    {
        // Scoped, so each request gets its own instance.
        services.AddScoped<IncomingCallService>();
        // Broadcast TAPI alınan çaldıya
        services.AddSingleton<CallerIdHost>();
        // The factory returns the registered singleton, so the hosted service and every injected
        // CallerIdHost are the same object; AddHostedService<CallerIdHost>() would build a
        // separate second instance.
        services.AddHostedService(sp => sp.GetRequiredService<CallerIdHost>());
        return services;
    }

    public static void MapCallerIdEndpoints(this IEndpointRouteBuilder app)
    {
        // Both the GET and PUT below inherit the validation filter and the group-level
        // RequireManageForWrites from this group.
        var g = app.MapGroup("/api/caller-id/settings").WithTags(AppPaths.CallerIdOpenApiTag).AddEndpointFilter<ValidationFilter>().RequireManageForWrites();

        // Settings (port/tap) + status (listener)
        g.MapGet("/", async (PosDbContext db, CancellationToken ct) => await CallerIdSettingsStore.GetAsync(db, ct))
            .RequireAnyPermission(Permission.OrderCreate, Permission.ManageSettings);
        // Order matters: normalize, then validate, then save, then reload. If validation throws,
        // nothing is saved and the listener is not reloaded.
        g.MapPut("/", async (CallerIdSettingsDto r, PosDbContext db, OpContextFactory f, CallerIdHost host, CancellationToken ct) =>
        {
            var ctx = await f.CreateAsync("callerid.settings", ct: ct);
            // The permission is checked here on the operation context as well as by the endpoint's
            // RequirePermission.
            ctx.Require(Permission.ManageSettings);
            var v = CallerIdSettingsStore.Normalize(r);
            var err = CallerIdSettingsStore.Validate(v);
            // Every validation message is reported under the "port" key, whichever setting failed.
            if (err is not null) throw new RequestValidationException(new Dictionary<string, string[]> { ["port"] = [err] });
            await CallerIdSettingsStore.SaveAsync(db, v, ctx.Now, ctx.UserName, ct);
            await host.ReloadAsync(ct); // dinleyiciyi yeni ayara geçir
            return v;
        }).RequirePermission(Permission.ManageSettings);
        // Mapped on app rather than the settings group, so it gets neither the ValidationFilter
        // nor RequireManageForWrites; it returns the host's current Status without awaiting
        // anything.
        app.MapGet("/api/caller-id/status", (CallerIdHost host) => host.Status)
            .WithTags(AppPaths.CallerIdOpenApiTag)
            .RequireAnyPermission(Permission.OrderCreate, Permission.ManageSettings);

        // Test simülasyonu (donanımsız DEMO + e2e) → gerçek TAPI ile aynı akış.
        // Çaldı yayımlanır (host.SimulateAsync üzerinden).
        app.MapPost("/api/caller-id/test", async (TestCallRequest r, CallerIdHost host, CancellationToken ct) =>
            await host.SimulateAsync(r.Phone, r.Line, ct))
            .WithTags(AppPaths.CallerIdOpenApiTag)
            .AddEndpointFilter<ValidationFilter>()
            .RequirePermission(Permission.ManageSettings)
            .WithSummary("Test çaldı simülasyonu (canlı listener'a yayımlanır).");

        // PhoneBridge adds its own routes to the same builder.
        PhoneBridge.Map(app);

        // Çaldı ekranı (panel list/open-order/ack/cancel)
        var calls = app.MapGroup("/api/caller-id/calls").WithTags(AppPaths.CallerIdOpenApiTag).AddEndpointFilter<ValidationFilter>().RequirePermission(Permission.OrderCreate);
        // A missing missedOnly becomes false through the == true comparison; take is passed
        // through unchanged, even when null.
        calls.MapGet("/", async ([FromQuery] bool? missedOnly, [FromQuery] int? take, IncomingCallService s, CancellationToken ct) =>
            await s.ListAsync(take, missedOnly == true, ct)).WithSummary("Son çaldı kayıtları.");
        calls.MapGet("/{id:guid}", async (Guid id, IncomingCallService s, CancellationToken ct) =>
            await s.GetAsync(id, ct));
        calls.MapPost("/{id:guid}/open-order", async (Guid id, IncomingCallOpenOrderRequest r, IncomingCallService s, CancellationToken ct) =>
            await s.OpenOrderAsync(id, r, ct)).RequirePermission(Permission.OrderCreate).WithSummary("Çaldı kaydından sipariş taslağı aç.");
        calls.MapPost("/{id:guid}/dismiss", async (Guid id, IncomingCallService s, CancellationToken ct) =>
            { await s.DismissAsync(id, ct); return Results.NoContent(); });
        calls.MapPost("/{id:guid}/called-back", async (Guid id, IncomingCallService s, CancellationToken ct) =>
            { await s.CalledBackAsync(id, ct); return Results.NoContent(); });
        // Manuel blok / blok kaldır
        calls.MapPost("/{id:guid}/block", async (Guid id, BlockCallerRequest r, IncomingCallService s, CancellationToken ct) =>
            await s.BlockAsync(id, r, ct)).RequireManageForWrites();
        // Shares its route with the block POST above and is told apart only by the HTTP method.
        calls.MapDelete("/{id:guid}/block", async (Guid id, IncomingCallService s, CancellationToken ct) =>
            await s.UnblockAsync(id, ct)).RequireManageForWrites();

        // Manuel Engel Listesi (/api/caller-id/blocked-callers)
        var bc = app.MapGroup("/api/caller-id/blocked-callers").WithTags(AppPaths.CallerIdOpenApiTag).AddEndpointFilter<ValidationFilter>().RequirePermission(Permission.ManageSettings).RequireManageForWrites();
        // phone is an optional filter and is passed to the service even when null.
        bc.MapGet("/", async ([FromQuery] string? phone, IncomingCallService s, CancellationToken ct) =>
            await s.ListBlockedCallersAsync(phone, ct)).WithSummary("Manuel bloklu tüm numaralar (liste).");
        bc.MapPost("/", async (AddBlockedCallerRequest r, IncomingCallService s, CancellationToken ct) =>
            await s.AddBlockedAsync(r, ct)).WithSummary("Numaraya manuel blok ekle.");
        bc.MapPost("/{id:guid}/review", async (Guid id, ReviewBlockedCallerRequest r, IncomingCallService s, CancellationToken ct) =>
            await s.ReviewBlockedAsync(id, r, ct)).WithSummary("Bloklu numarayı işaretle (Unblock / NoAction / KeepBlocked / NeedsReview).");
        // Removing an entry calls CancelAsync and returns 204 No Content instead of a body.
        bc.MapDelete("/{id:guid}", async (Guid id, IncomingCallService s, CancellationToken ct) =>
        { await s.CancelAsync(id, ct); return Results.NoContent(); });
    }
}
