/*
 * Maps a PUT route for storing named integration secrets and handles loyalty charges by turning
 * the service result into a response. The secret route checks permission, then the caller's
 * address, then the secret name, stores the value, writes an audit event and saves. The loyalty
 * handler passes the request to the service and picks 200 or 202 from whether the charge is new.
 */
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Contracts.SystemInfo;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Branch;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration;
using Galvotec.Pos.Server.Integration.Fiscal;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Integration.Loyalty;
using Galvotec.Pos.Server.Integration.Printing;
using Galvotec.Pos.Server.Menu;
using Galvotec.Pos.Server.Plans;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Endpoints;

/// <summary>
/// Entegrasyonlar bölümü: ödeme cihazı, paket servis, sadakat.
/// </summary>
public static partial class IntegrationEndpoints
{
	private static void MapSecrets(IEndpointRouteBuilder app)
	{
		// Dış sistem anahtarları (paket servis / sadakat API anahtarı): yalnız sunucu
		// bilgisayarının kendisinden (ConnectionInfo.RemoteIpAddress) ve
		// <see cref="Permission.ManageSettings"/> izniyle kurulur. DPAPI ile
		// saklanır; yanıtta geri dönmez.
		app.MapPut("/api/v1/integrations/secrets/{name}", async (string name, SetIntegrationSecretRequest r,
		    HttpContext http, IntegrationSecrets secrets, OpContextFactory f, PosDbContext db, CancellationToken ct) =>
			{
				(await f.CreateAsync("integration.secret", false, ct))
				    .Require(Permission.ManageSettings);
				// Runs only after the permission check passes, so a remote caller with rights
				// still gets network_not_allowed.
				if (!NetworkAccess.IsLocalMachine(http.Connection.RemoteIpAddress))
					throw new DomainException("network_not_allowed");
				// Only names listed in IntegrationSecrets.Names are accepted; anything else is a
				// 404 and nothing is stored.
				if (!IntegrationSecrets.Names.Contains(name)) throw new NotFoundException("Sır", name);
				secrets.Set(name, r.Value);
				// The audit event records the secret name only, never its value.
				db.AddSecurityEvent("integration.secret-set", "IntegrationSecret", name);
				await db.SaveChangesAsync(ct);
				return Results.NoContent();
			})
		    .WithTags("Sistem")
		    .AddEndpointFilter<ValidationFilter>()
		    .RequirePermission(Permission.ManageSettings)
		    .LicenseExempt()
		    .WithSummary("Paket servis cihaz anahtarı / sadakat API anahtarı (yalnız sunucu bilgisayarından; DPAPI ile saklanır, geri okunmaz).");
	}

	// ----------------------------------------------------------------- LOYALTY

	// Sadakat harcaması: tekrar eden istekte 200; yeni işlemde 202 (mali fiş işi varsa
	// fiscal-status adresiyle, yoksa işlem adresiyle).
	internal static async Task<IResult> ChargeLoyalty(
		Guid id, LoyaltyChargeRequest r, LoyaltyService s, CancellationToken ct)
	{
		// isNew is false when the service treats the request as a repeat, and its earlier response
		// is returned unchanged.
		var (resp, isNew) = await s.ChargeAsync(id, r, ct);
		if (!isNew) return Results.Ok(resp);
		// A new charge with a fiscal job points the client at the order's fiscal status; otherwise
		// it points at the created loyalty transaction.
		return resp.FiscalJob is not null
			? Results.Accepted($"/api/v1/orders/{id}/fiscal-status", resp)
			: Results.Accepted($"/api/v1/orders/{id}/loyalty/transactions/{resp.Transaction.Id}", resp);
	}

}
