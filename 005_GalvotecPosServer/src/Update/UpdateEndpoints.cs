/*
 * Exposes the software-update HTTP API and hands every operation to UpdateCoordinator: status
 * reads, deferral, install-now, manual checks, tonight scheduling, terminal and mobile offers,
 * package downloads, and terminal reports. All routes share one group, so each inherits the
 * validation filter and the licensing exemption. Operator actions build an operation context,
 * check ManageSettings both as endpoint metadata and inside the handler, run the change, then
 * return fresh status. The anonymous routes serve terminals, and the startup-install route is
 * limited to callers on the local machine.
 */
using Galvotec.Pos.Contracts.Update;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Security;
using Microsoft.AspNetCore.Builder;

namespace Galvotec.Pos.Server.Update;

/// <summary>Preuzimanje ažuriranja i stanje ažuriranja.</summary>
public static class UpdateEndpoints
{
    public static void MapPosUpdates(this WebApplication app)
    {
        // Registered on the application itself rather than on the group, so ApiVersionMiddleware
        // runs for every request in the pipeline.
        app.UseMiddleware<ApiVersionMiddleware>();
        var g = app.MapGroup(aua.ezu.dV()).WithTags(aua.ezu.dv()).AddEndpointFilter<ValidationFilter>().LicenseExempt();

        g.MapGet(aua.ezu.dW(),
            static (UpdateCoordinator c, CancellationToken ct) => c.GetStatusAsync(ct))
            .AllowAnonymous().WithSummary(aua.ezu.dw());

        g.MapPost(aua.ezu.dX(),
            static async (UpdateDeferRequest r, UpdateCoordinator c, OpContextFactory f,
                CancellationToken ct) =>
            {
                // The context supplies the user name recorded with the deferral. Require repeats
                // the permission check that RequirePermission already declares as endpoint
                // metadata.
                var ctx = await f.CreateAsync(aua.ezu.arm(), false, ct);
                ctx.Require(Permission.ManageSettings);
                c.Defer(r.Hours, ctx.UserName);
                return await c.GetStatusAsync(ct);
            }).RequirePermission(Permission.ManageSettings).WithSummary(aua.ezu.dx());

        g.MapPost(aua.ezu.dY(),
            static async (UpdateCoordinator c, OpContextFactory f, CancellationToken ct) =>
            {
                // Same pattern as deferral: the acting user is passed so the install request is
                // attributed to them, and the reply is the status read after the change.
                var ctx = await f.CreateAsync(aua.ezu.arN(), false, ct);
                ctx.Require(Permission.ManageSettings);
                c.RequestInstallNow(ctx.UserName);
                return await c.GetStatusAsync(ct);
            }).RequirePermission(Permission.ManageSettings).WithSummary(aua.ezu.dy());

        g.MapPost(aua.ezu.dZ(),
            static async (UpdateCoordinator c, HttpContext http, CancellationToken ct) =>
            {
                // This route allows anonymous callers, so the remote address is the only gate: any
                // other host gets 403 before the coordinator is called.
                if (!NetworkAccess.IsLocalMachine(http.Connection.RemoteIpAddress))
                {
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
                }

                var result = await c.RequestStartupInstallAsync(ct);
                // Started maps to 202 with the status body, NoPending maps to 204, and every other
                // outcome maps to 409 with a JSON object holding the blockers.
                return result.Outcome switch
                {
                    UpdateCoordinator.StartupInstallOutcome.Started =>
                        Results.Json(result.Status, statusCode: StatusCodes.Status202Accepted),
                    UpdateCoordinator.StartupInstallOutcome.NoPending =>
                        Results.NoContent(),
                    _ => Results.Json(new { blockers = result.Blockers }, statusCode: StatusCodes.Status409Conflict),
                };
            }).AllowAnonymous().WithSummary(aua.ezu.dz());

        g.MapPost(aua.ezu.EA(),
            static async (UpdateCoordinator c, OpContextFactory f, CancellationToken ct) =>
            {
                var ctx = await f.CreateAsync(aua.ezu.arn(), false, ct);
                ctx.Require(Permission.ManageSettings);
                // The check is awaited before status is read, so the response reflects what the
                // check found.
                await c.CheckNowAsync(ctx.UserName, ct);
                return await c.GetStatusAsync(ct);
            }).RequirePermission(Permission.ManageSettings).WithSummary(aua.ezu.Ea());

        g.MapPost(aua.ezu.EB(),
            static async (UpdateCoordinator c, OpContextFactory f, CancellationToken ct) =>
            {
                var ctx = await f.CreateAsync(aua.ezu.arO(), false, ct);
                ctx.Require(Permission.ManageSettings);
                c.ScheduleTonight(ctx.UserName);
                return await c.GetStatusAsync(ct);
            }).RequirePermission(Permission.ManageSettings).WithSummary(aua.ezu.Eb());

        // The terminal sends its component and current version, and the coordinator's offer is
        // returned unchanged.
        g.MapGet(aua.ezu.EC(),
            static (string component, string current, UpdateCoordinator c) =>
                c.GetTerminalOffer(component, current)).AllowAnonymous().WithSummary(aua.ezu.Ec());

        // Mobile app self-update check: 204 when no packaged mobile app is offered.
        g.MapGet(aua.ezu.ED(),
            static (string app, UpdateCoordinator c) =>
            {
                var offer = c.GetMobileApp(app);
                return offer is null ? Results.NoContent() : Results.Ok(offer);
            }).AllowAnonymous().WithSummary(aua.ezu.Ed());

        g.MapGet(aua.ezu.EE(),
            static (string component, string version, string fileName, UpdateCoordinator c) =>
            {
                // A null path means the coordinator found no matching package, which yields 404.
                // Range processing lets a client resume a partial download.
                var path = c.ResolveTerminalPackage(component, version, fileName);
                return path is null
                    ? Results.NotFound()
                    : Results.File(path, aua.ezu.yM(), fileName, enableRangeProcessing: true);
            }).AllowAnonymous().WithSummary(aua.ezu.Ee());

        g.MapPost(aua.ezu.EF(),
            static (TerminalUpdateReportDto r, UpdateCoordinator c) =>
            {
                // The report is only recorded, and the caller gets 204 with no body.
                c.RecordTerminalReport(r);
                return Results.NoContent();
            }).AllowAnonymous().WithSummary(aua.ezu.Ef());

        g.MapPost(aua.ezu.EG(),
            static async (TerminalStatusRequest r, UpdateCoordinator c, ClientCapabilities clients,
                HttpContext http, CancellationToken ct) =>
            {
                // The version is recorded with the coordinator first, then ClientCapabilities
                // observes the same terminal using the request context.
                c.RecordTerminalStatus(r.MachineName, r.Version);
                await clients.ObserveTerminalAsync(http, r.MachineName, r.Version, ct);
                return Results.NoContent();
            }).AllowAnonymous().WithSummary(aua.ezu.Eg());
    }
}
