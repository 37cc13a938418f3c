using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Branch;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Plans;
using Galvotec.Pos.Server.Security;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Endpoints;

/// <summary>
/// Handlers of the licence routes that <c>IntegrationEndpoints.MapLicense</c> maps: status,
/// activation, refresh, offline renewal and the trial's upgrade and fiscal support requests.
/// Every change asks for ManageSettings on the operation context.
/// </summary>
public static class LicenseEndpoints
{
    public static async Task<LicenseStatusDto> Status(ServerLicense license, PosDbContext db, PlanLimitService limits,
        LicenseRightsService rights, CancellationToken ct)
    {
        // Only active devices count toward usage.
        var active = await db.Devices.CountAsync(d => d.IsActive, ct);
        var usage = await limits.UsageAsync(db, ct);
        // The upgrade address is offered on the free plan only.
        return IntegrationEndpoints.ToDto(license, active, usage) with
        {
            Rights = await rights.UsageAsync(db, ct),
            UpgradeUrl = license.IsFreePlan ? license.TrialPurchaseUrl : null,
        };
    }

    public static async Task<IResult> UpgradeIntent(ServerLicense license, TrialSupportRequests requests,
        OpContextFactory f, CancellationToken ct)
    {
        await f.CreateAsync("license.upgrade-intent", ct: ct);
        // Marks the intent so the licence is refreshed sooner while the purchase goes through.
        requests.MarkUpgradeIntent();
        return Results.Ok(new { purchaseUrl = license.TrialPurchaseUrl });
    }

    public static async Task<IResult> FiscalSupport(ServerLicense license, TrialSupportRequests requests,
        OpContextFactory f, CancellationToken ct)
    {
        (await f.CreateAsync("license.fiscal-support", ct: ct)).Require(Permission.ManageSettings);
        // Fiscal support is asked for on the free plan only; any other plan gets validation_failed.
        if (!license.IsFreePlan)
            throw new DomainException("validation_failed");
        return Results.Ok(new
        {
            requestedAtUtc = requests.RequestFiscalSupport(),
            message = "Destek talebiniz alındı. Destek ekibimiz yazarkasa kurulumu için sizi arayacak.",
        });
    }

    public static async Task<LicenseStatusDto> Activate(OpContextFactory f, ActivateLicenseRequest r,
        ServerLicense license, PosDbContext db, BranchService branch, CancellationToken ct)
    {
        (await f.CreateAsync("license.activate", false, ct)).Require(Permission.ManageSettings);
        await license.ActivateAsync(r.LicenseKey, ct);
        // The event is logged after activation so it records the new licence id.
        db.AddSecurityEvent("license.activate", "License", license.Current.License?.LicenseId.ToString() ?? "-");
        await db.SaveChangesAsync(ct);
        // A branch code is ensured once the new licence enables the multi-branch module.
        if (license.Has(LicenseModule.MultiLocation))
            await branch.EnsureAutomaticCodeAsync(null, ct);
        return IntegrationEndpoints.ToDto(license, await db.Devices.CountAsync(d => d.IsActive, ct));
    }

    public static async Task<LicenseStatusDto> Refresh(ServerLicense license, OpContextFactory f, PosDbContext db,
        CancellationToken ct)
    {
        (await f.CreateAsync("license.refresh", ct: ct)).Require(Permission.ManageSettings);
        // The refresh runs before the device count so the answer shows the refreshed licence.
        await license.RefreshOnlineAsync(ct);
        return IntegrationEndpoints.ToDto(license, await db.Devices.CountAsync(d => d.IsActive, ct));
    }

    public static async Task<OfflineChallengeDto> OfflineChallenge(OfflineChallengeRequest r, ServerLicense license,
        OpContextFactory f, CancellationToken ct)
    {
        (await f.CreateAsync("license.offline-challenge", ct: ct)).Require(Permission.ManageSettings);
        return license.CreateOfflineChallenge(r.RequestedDays);
    }

    public static async Task<LicenseStatusDto> OfflineApply(OpContextFactory f, ApplyOfflineResponseRequest r,
        ServerLicense license, PosDbContext db, CancellationToken ct)
    {
        (await f.CreateAsync("license.offline-apply", false, ct)).Require(Permission.ManageSettings);
        await license.ApplyOfflineResponseAsync(r.Challenge, r.Response);
        db.AddSecurityEvent("license.offline-apply", "License", license.Current.License?.LicenseId.ToString() ?? "-");
        await db.SaveChangesAsync(ct);
        return IntegrationEndpoints.ToDto(license, await db.Devices.CountAsync(d => d.IsActive, ct));
    }
}
