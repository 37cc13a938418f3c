/*
 * Exposes the owner-link HTTP API under one route group, for reading link status, resending
 * rejected sales, generating pairing codes, and listing and removing linked accounts, with all
 * Insights work delegated to InsightsPublisher. Each write handler builds an OpContext first and
 * checks ManageSettings again on it. Code generation and removal also demand an approver holding
 * ManageSettings before any cloud call. The listing, code and removal calls run through
 * HandleCloudErrors, so an InsightsCloudException becomes a problem+json response, and security
 * events are saved only after the cloud call has returned.
 */
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Insights;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Insights;

/// <summary>
/// Clear-Insights : une ligne lie la caisse à un manager. RequirePermission(ManageApprove) sur tout le groupe
/// + RequireManageForWrites. Couplage et retrait : débit limité, approbateur disposant de MANAGE.APPROVE et
/// événement de sécurité. Le renvoi des ventes rejetées appelle InsightsPublisher.ResendRejectedAsync puis
/// rend le statut. Les erreurs du cloud Insights sont rendues en application/problem+json.
/// </summary>
public static class OwnerLinkEndpoints
{
    public static void MapOwnerLinkEndpoints(IEndpointRouteBuilder app)
    {
        // These filters apply to every route in the group. Write handlers still call ctx.Require,
        // so the permission is also checked against the operation context.
        var group = app.MapGroup(OwnerLinkRoutes.Prefix).WithTags("Insights")
            .RequirePermission(Permission.ManageSettings)
            .RequireManageForWrites();

        // === GET status ===
        group.MapGet("/status", (InsightsPublisher p, CancellationToken ct) => p.StatusAsync(ct))
            .WithSummary("Statut du lien Insights (PIN masqué)");

        // === POST day-closes/resend ===
        group.MapPost("/day-closes/resend", async Task<IResult> (
                InsightsPublisher p,
                OpContextFactory f,
                PosDbContext db,
                CancellationToken ct) =>
            {
                // This route is not wrapped in HandleCloudErrors, so an InsightsCloudException
                // raised by the resend leaves the handler without being turned into problem+json.
                var ctx = await f.CreateAsync("insights.resend_rejected", false, ct);
                ctx.Require(Permission.ManageSettings);
                await p.ResendRejectedAsync(db, ctx.UserName, ct);
                // Returning the fresh status lets the caller see the outcome of the resend without
                // a second request.
                return Results.Ok(await p.StatusAsync(ct));
            })
            .WithSummary("Renvoie au cloud Insights les ventes rejetées");

        // === POST code ===
        group.MapPost("/code", async Task<IResult> (
                InsightsPublisher p,
                OpContextFactory f,
                ServerLicense license,
                SettingsCache settings,
                PosDbContext db,
                CancellationToken ct) =>
            {
                var ctx = await f.CreateAsync("insights.link_code_requested", false, ct);
                ctx.Require(Permission.ManageSettings);
                // The approver check comes before the settings read and the cloud request, so a
                // missing approver throws DomainException and no code is ever requested.
                RequireApprover(ctx, "clés Insights cloud");
                // The restaurant name is read before the cloud call and is sent back next to the
                // code.
                var restaurant = await settings.GetAsync(db, ct);
                var name = restaurant.RestaurantName;

                return await HandleCloudErrors(async () =>
                {
                    var infoDto = await p.RequestLinkCodeAsync(ctx.UserName, ct);
                    // The event is added only after RequestLinkCodeAsync returns. If the cloud
                    // throws, nothing is logged and SaveChangesAsync is never reached.
                    db.AddSecurityEvent(
                        "insights.link_code_requested",
                        "info",
                        "Code de couplage Insights généré",
                        new { user = ctx.UserName, approver = ctx.Approver?.UserName, expiresAt = infoDto.ExpiresAt });
                    await db.SaveChangesAsync(ct);

                    return Results.Ok(new OwnerLinkCodeDto(
                        infoDto.Code, infoDto.FormattedCode, infoDto.ExpiresAt, name));
                });
            })
            .RequireRateLimiting("insights-write")
            .WithSummary("Génère un code de couplage à 6 chiffres + QR (validité 15 min)");

        // === GET links (liste) ===
        group.MapGet("/links", (
                InsightsPublisher p,
                CancellationToken ct)
            => HandleCloudErrors(async () => Results.Ok(await p.ListLinksAsync(ct))))
            .WithSummary("Liste des comptes « Clear Insights » liés");

        // === DELETE /api/v1/owner-link/links/{id} ===
        group.MapDelete("/links/{linkId:guid}", async Task<IResult> (
                Guid linkId,
                InsightsPublisher p,
                OpContextFactory f,
                PosDbContext db,
                CancellationToken ct) =>
            {
                var ctx = await f.CreateAsync("insights.link_removed", false, ct);
                ctx.Require(Permission.ManageSettings);
                RequireApprover(ctx, "clés Insights cloud");

                return await HandleCloudErrors(async () =>
                {
                    // The cloud removal runs first, and the link id is stored as the event
                    // message, so a failed removal leaves no local trace.
                    await p.RemoveLinkAsync(linkId, ctx.UserName, ct);
                    db.AddSecurityEvent(
                        "insights.link_removed",
                        "info",
                        linkId.ToString(),
                        new { user = ctx.UserName, approver = ctx.Approver?.UserName });
                    await db.SaveChangesAsync(ct);
                    return Results.NoContent();
                });
            })
            .RequireRateLimiting("insights-write")
            .WithSummary("Retire un manager lié — write permission needed");
    }

    private static void RequireApprover(OpContext ctx, string feature)
    {
        // Comparing with != true treats a null approver and an approver lacking the permission the
        // same way, since null != true also throws. The feature text is passed to the error as its
        // argument.
        if (ctx.Approver?.Permissions.Contains(Permission.ManageSettings) != true) throw new DomainException("MANAGE_APPROVE_PERMISSION_MISSING", new object[] { feature });
    }

    private static async Task<IResult> HandleCloudErrors(Func<Task<IResult>> action)
    {
        IResult result;
        try
        {
            // Only InsightsCloudException is caught. Any other exception, DomainException
            // included, propagates to the caller unchanged.
            result = await action();
        }
        catch (InsightsCloudException ex)
        {
            // The cloud status serves as both the body Status and the HTTP status, and the error
            // type URI ends with the cloud error code. For example, an exception with Status 409
            // yields an HTTP 409 problem response.
            result = Results.Json(
                new PosProblemDetails
                {
                    Type = "https://vendor.example/errors/insights/" + ex.Code,
                    Title = "Insights",
                    Status = ex.Status,
                    Detail = ex.Message,
                    Code = ex.Code
                },
                PosJson.Options,
                "application/problem+json",
                ex.Status);
        }
        return result;
    }
}
