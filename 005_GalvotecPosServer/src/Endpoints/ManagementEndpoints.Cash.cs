/*
 * Registers the cash-session HTTP routes under one group, and each route hands its bound request
 * to CashService and returns that result. Every route runs the group's ValidationFilter. Opening a
 * session, adding a movement and closing a session are each tagged to publish a cash-session
 * change event with their own action name.
 */
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Printing;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Plans;
using Galvotec.Pos.Server.Realtime;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Endpoints;

public static partial class ManagementEndpoints
{
    public static void MapCashEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/v1/cash-sessions").WithTags("Kasa")
            .AddEndpointFilter<ValidationFilter>();

        group.MapGet("/current", async (string? registerName, CashService s, CancellationToken ct) =>
        {
            var cs = await s.GetCurrentAsync(registerName, ct);
            // A register with no current session gets a 404 rather than an empty body.
            return cs is not null ? Results.Ok(cs) : Results.NotFound();
        });

        // Listing sessions needs CloseShift and also passes PlanReportHistoryFilter.
        group.MapGet("/", (DateOnly? businessDate, CashService s, CancellationToken ct) => s.ListAsync(businessDate, ct))
            .RequirePermission(Permission.CloseShift)
            .AddEndpointFilter<PlanReportHistoryFilter>();

        group.MapGet("/{id:guid}", (Guid id, CashService s, CancellationToken ct) => s.GetAsync(id, ct));

        group.MapPost("/open", async (OpenCashSessionRequest r, CashService s, CancellationToken ct) =>
        {
            var cs = await s.OpenAsync(r, ct);
            // The 201 Location header is the group prefix followed by the new session id.
            return Results.Created($"{"/api/v1/cash-sessions"}/{cs.Id}", cs);
        }).PublishesCashSessionChanged("opened");

        group.MapPost("/{id:guid}/movements", (Guid id, CashMovementRequest r, CashService s, CancellationToken ct) => s.AddMovementAsync(id, r, ct)).PublishesCashSessionChanged("movement");

        // AllowWhenSalesClosed keeps the close route reachable while sales are closed.
        group.MapPost("/{id:guid}/close", (Guid id, CloseCashSessionRequest r, CashService s, CancellationToken ct) => s.CloseAsync(id, r, ct)).AllowWhenSalesClosed().PublishesCashSessionChanged("closed")
            .WithSummary("Kör kapanış (PIN onaylı). Beklenen tutar ve fark yanıtta döner.");

        // These routes are mapped on app rather than on group, so they don't pick up this group's
        // filter from here.
        app.MapCashOpsEndpoints();
    }
}
