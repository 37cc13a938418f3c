using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;
using Microsoft.AspNetCore.Mvc;

namespace Galvotec.Pos.Server.Endpoints;

/// <summary>
/// Üst yönetim / muhasebe kasa operasyonları — /api/fiscal/cash-ops altında
/// (mevcut /api/fiscal/cash varsayılanla çakışmasın diye ayrı alt yol).
/// Yetki route başına <c>.RequirePermission(Permission.X)</c> (PermissionPolicies); listeler,
/// limit okuma ve para çekme yalnız oturum ister. Limit ve onaycı (PIN) kontrolleri etki
/// alanında. Kasa sayımı bilerek YOK (karar).
/// </summary>
public static class CashOpsEndpoints
{
    /// <summary>
    /// Maps every cash-ops route under one group and returns the same builder, so calls can be
    /// chained; each route only forwards to CashOpsService.
    /// </summary>
    public static IEndpointRouteBuilder MapCashOpsEndpoints(this IEndpointRouteBuilder routes)
    {
        // The group-level RequireAuthorization makes every route need an authenticated user, even
        // those with no named policy, such as recording a withdrawal or listing registers.
        var g = routes.MapGroup("/api/fiscal/cash-ops").RequireAuthorization();

        // The route id is taken from the path rather than the body; a path segment that is not a
        // GUID fails the constraint and never reaches this handler.
        g.MapPost("/owner-draw/{id:guid}", (Guid id, OwnerDrawRequest r,
            CashOpsService s, CancellationToken ct)
            => s.AddOwnerDrawAsync(id, r, ct))
            .RequirePermission(Permission.OwnerCash);
        // Sahip çekişi geri al — talep önceki hesaba tek tıklama; ciro/Z DIŞI.
        g.MapPost("/owner-draw/{movementId:guid}/reverse", (Guid movementId,
            CashOpsService s, CancellationToken ct)
            => s.ReverseOwnerDrawAsync(movementId, ct))
            .RequirePermission(Permission.OwnerCash);
        // All filters are optional; a missing from, to, register or account is passed on as null.
        g.MapGet("/owner-draw/report", (DateOnly? from, DateOnly? to,
            Guid? registerId, Guid? accountId, CashOpsService s, CancellationToken ct)
            => s.OwnerReportAsync(from, to, registerId, accountId, ct))
            .RequirePermission(Permission.OwnerCash);

        // Hesap tanımları (CRUD — üst yönetim)
        g.MapGet("/registers", (CashOpsService s, CancellationToken ct)
            => s.RegistersAsync(ct));
        // Create and update share SaveRegisterAsync: a null id means create, the path id means
        // update.
        g.MapPost("/registers", (CashRegisterRequest r, CashOpsService s, CancellationToken ct)
            => s.SaveRegisterAsync(null, r, ct))
            .RequirePermission(Permission.ManageSettings);
        g.MapPut("/registers/{id:guid}", (Guid id, CashRegisterRequest r, CashOpsService s, CancellationToken ct)
            => s.SaveRegisterAsync(id, r, ct))
            .RequirePermission(Permission.ManageSettings);
        g.MapGet("/owner-accounts", (CashOpsService s, CancellationToken ct)
            => s.OwnerAccountsAsync(ct));
        g.MapPost("/owner-accounts", (OwnerAccountRequest r, CashOpsService s, CancellationToken ct)
            => s.SaveOwnerAccountAsync(null, r, ct))
            .RequirePermission(Permission.ManageSettings);
        g.MapPut("/owner-accounts/{id:guid}", (Guid id, OwnerAccountRequest r, CashOpsService s, CancellationToken ct)
            => s.SaveOwnerAccountAsync(id, r, ct))
            .RequirePermission(Permission.ManageSettings);

        // Kasa çıkışı — kasiyer kaydeder; kasa düşer.
        g.MapPost("/withdrawals/{id:guid}", (Guid id, CashWithdrawalRequest r,
            CashOpsService s, CancellationToken ct)
            => s.AddWithdrawalAsync(id, r, ct));

        // Açık çekiş talepleri — kasa ekranının izinlerinden biri yeter; kapatmada OpenShift
        // (kendisinin ya da onaycının) kontrolü etki alanında.
        g.MapGet("/withdrawals/open", (CashOpsService s, CancellationToken ct)
            => s.OpenWithdrawalsAsync(ct))
            .RequireAnyPermission(Permission.OpenShift, Permission.CloseShift, Permission.ViewReports);
        g.MapPost("/withdrawals/{movementId:guid}/settle", (Guid movementId,
            CashWithdrawalSettleRequest r, CashOpsService s, CancellationToken ct)
            => s.SettleWithdrawalAsync(movementId, r, ct))
            .RequireAnyPermission(Permission.OpenShift, Permission.CloseShift, Permission.ViewReports);
        // State binds to the CashWithdrawalState enum from the query string, so a value that does
        // not match fails binding instead of reaching the service.
        g.MapGet("/withdrawals/report", (
            DateOnly? from, DateOnly? to, string? user, string? category,
            CashWithdrawalState? state, CashOpsService s, CancellationToken ct)
            => s.WithdrawalReportAsync(from, to, user, category, state, ct))
            .RequirePermission(Permission.ViewReports);
        // Anyone signed in reads the limit (withdrawing and settling check it first); only
        // ManageSettings changes it.
        g.MapGet("/withdrawals/settings", (CashOpsService s, CancellationToken ct)
            => s.GetWithdrawalSettingsAsync(ct));
        g.MapPost("/withdrawals/settings", (CashWithdrawalSettingsRequest r,
            CashOpsService s, CancellationToken ct)
            => s.SaveWithdrawalSettingsAsync(r, ct))
            .RequirePermission(Permission.ManageSettings);

        return routes;
    }
}
