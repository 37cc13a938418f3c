/*
 * Maps the multi-branch API under /api/v1/branch: the branch profile, the history and import of
 * signed head-office menu and price packages, a pending package awaiting a manager's decision,
 * cloud sync status and trigger, and the daily report package. Every route needs the MultiLocation
 * license module, and every route except reading the profile also needs BranchManage. Profile
 * update, package import and applying the pending package also require the Manage license
 * capability; listing, syncing, dismissing and report export do not. Report export alone runs
 * through IdempotencyFilter.
 */
using Galvotec.Pos.Contracts.MultiBranch;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Branch;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Galvotec.Pos.Server.Endpoints;

/// <summary>
/// Çok şubeli mağaza — grup lisansında: şube kimliği + merkez menü/fiyat paketi. Tüm uçlar
/// Branch modülüyle kapılı.
/// </summary>
public static class BranchEndpoints
{
    public static void MapBranchEndpoints(this IEndpointRouteBuilder app)
    {
        // Module gating and validation are set on the group, so each route inherits them;
        // per-route permission and capability checks are added on top.
        var group = app.MapGroup("/api/v1/branch").WithTags("Şube")
            .AddEndpointFilter<ValidationFilter>()
            .RequireLicenseModule(LicenseModule.MultiLocation);

        // Şube kimliği — herhangi bir oturum
        group.MapGet("/profile", async (BranchService s, CancellationToken ct) => await s.GetProfileAsync(ct))
            .WithSummary("Şube kimliği (oturum yeterli).");

        // Şube adı/kodu yönetimi — şube yetkisi + lisans yönetim kabiliyeti.
        group.MapPut("/profile", async (BranchProfileRequest r, BranchService s, CancellationToken ct) =>
                await s.UpdateProfileAsync(r, ct))
            .RequirePermission(Permission.BranchManage)
            .RequireLicenseCapability(LicenseCapability.Manage);

        // İçe alınan merkez paketleri — salt okunur geçmiş (varsayılan son 20 kayıt).
        group.MapGet("/menu-packages", async (int? take, BranchService s, CancellationToken ct) =>
                await s.ListImportsAsync(take ?? 20, ct))
            .RequirePermission(Permission.BranchManage);

        // İçe alma: imzalı paketi doğrula ve uygula.
        group.MapPost("/menu-packages/import", async (ImportMenuPackageRequest r, BranchService s, CancellationToken ct) =>
                await s.ImportMenuAsync(r, ct))
            .WithSummary("İmzalı merkez menü/fiyat paketini doğrula ve uygula (dryRun = yalnız doğrula).")
            .RequirePermission(Permission.BranchManage)
            .RequireLicenseCapability(LicenseCapability.Manage);

        // Bulut eşitleme: durum ve elle tetikleme.
        group.MapGet("/sync", async (BranchSyncService sync, CancellationToken ct) => await sync.StatusAsync(ct))
            .WithSummary("Bulut eşitleme durumu: son çekme/gönderme, rapor kuyruğu, bekleyen paket, şube kodu kaynağı.")
            .RequirePermission(Permission.BranchManage);
        // Needs only BranchManage; unlike the apply route below, it has no Manage capability
        // requirement.
        group.MapPost("/sync", async (BranchSyncService sync, CancellationToken ct) =>
                await sync.SyncOnceAsync(ct))
            .WithSummary("Hemen eşitle (yeni paket var mı + kuyruktaki raporları gönder).")
            .RequirePermission(Permission.BranchManage);

        // Onay bekleyen paket: yönetici "Uygula" (mevcut içe alma akışı) ya da "Şimdi değil" der.
        group.MapGet("/menu-packages/pending", async (BranchService s, CancellationToken ct) =>
                await s.GetPendingAsync(ct) is { } p ? Results.Ok(p) : Results.NoContent())
            .WithSummary("Onay bekleyen merkez paketi + kuru çalıştırma önizlemesi (yoksa 204).")
            .RequirePermission(Permission.BranchManage);
        // Carries the same BranchManage and Manage capability checks as a direct import.
        group.MapPost("/menu-packages/pending/apply", async (BranchService s, CancellationToken ct) =>
                await s.ApplyPendingAsync(ct))
            .WithSummary("Yönetici onayı: bekleyen paketi uygula (mevcut içe alma akışı).")
            .RequirePermission(Permission.BranchManage)
            .RequireLicenseCapability(LicenseCapability.Manage);
        group.MapDelete("/menu-packages/pending", async (BranchService s, CancellationToken ct) =>
            {
                // Dismissing needs only BranchManage and returns 204 with no body, like the
                // pending GET above, which also answers 204 when nothing is pending.
                await s.DismissPendingAsync(ct);   // "Şimdi değil"
                return Results.NoContent();
            })
            .RequirePermission(Permission.BranchManage);

        // Rapor paketi (şube → merkez) – günlük, HMAC'li zarf.
        group.MapPost("/report-package", async (ExportBranchReportRequest r, BranchService s, CancellationToken ct) =>
                await s.ExportReportAsync(r, ct))
            .WithSummary("Merkeze gidecek günlük şube özeti (HMAC'li zarf + yük).")
            .AddEndpointFilter<IdempotencyFilter>()
            .RequirePermission(Permission.BranchManage);
    }
}
