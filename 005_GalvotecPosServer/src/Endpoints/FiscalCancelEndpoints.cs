/*
 * Registers the HTTP routes for fiscal-device receipt cancellation, partial returns, recovery of
 * half-finished card payments and reconciliation, and passes each call to OrderService or
 * FiscalReconciliationService. Cancel and return each have a GET check and a POST action on the
 * same path. Every route runs the group's ValidationFilter, and only the two action POSTs add
 * IdempotencyFilter. Most routes may run while sales are closed, but the abort, cancellations-list
 * and latest-run routes are not marked that way.
 */
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Fiscal;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Plans;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;

namespace Galvotec.Pos.Server.Endpoints;

/// <summary>
/// Static holder for one extension method, with no fields or shared state.
/// </summary>
public static class FiscalCancelEndpoints
{
    /// <summary>
    /// Called on the route builder at startup; each handler only forwards route, query and body
    /// values plus the cancellation token, so results and status codes come from the services.
    /// </summary>
    public static void MapFiscalCancelEndpoints(this IEndpointRouteBuilder app)
    {
        // Pavo fiş iptali (1.1.29). Adisyon bazlı.
        var orders = app.MapGroup("/api/v1/orders").WithTags("Adisyon").AddEndpointFilter<ValidationFilter>();

        // paymentId is an optional query value and reaches the service as null when absent; the
        // check works per order, optionally narrowed to one payment.
        orders.MapGet("/{id:guid}/fiscal-cancel", (Guid id, Guid? paymentId, OrderService s, CancellationToken ct) =>
                s.CheckFiscalCancelAsync(id, paymentId, ct))
            .WithSummary("Pavo fiş iptali ön denetimi (cihaza gidilmez): izin, engel nedeni, fiş kanıtı, patron onayı, " +
                         "bekleme süresi.")
            .AllowWhenSalesClosed();

        // İdempotency zorunlu: istemci ağda kopup yeniden denese çifte iptal olurdu. Aynı anahtar → kaydedilmiş yanıt.
        orders.MapPost("/{id:guid}/fiscal-cancel", (Guid id, OrderFiscalCancelRequest r, OrderService s, CancellationToken ct) =>
                s.FiscalCancelAsync(id, r, ct))
            .AddEndpointFilter<IdempotencyFilter>()
            .WithSummary("Pavo fiş iptali (RefundPayment + X-Approval-Pin her zaman). Başarıda ödemeler iptal, " +
                         "adisyon yeniden açılır; süre geçtiyse 409 fiscal_return_required.")
            .AllowWhenSalesClosed();

        // Pavo kısmi iade (1.1.30).
        orders.MapGet("/{id:guid}/fiscal-return", (Guid id, OrderService s, CancellationToken ct) =>
                s.CheckFiscalReturnAsync(id, ct))
            .WithSummary("Kısmi iade ön denetimi (cihaza gidilmez): iade edilebilir satırlar ve ödemeler, " +
                         "önceki iadeler düşülmüş (1.1.30).")
            .AllowWhenSalesClosed();

        // Wrapped in IdempotencyFilter just like the cancel POST; the filter sits on the endpoint,
        // inside the group's ValidationFilter, while the return check GET above takes no payment
        // id.
        orders.MapPost("/{id:guid}/fiscal-return", (Guid id, OrderFiscalReturnRequest r, OrderService s, CancellationToken ct) =>
                s.FiscalReturnAsync(id, r, ct))
            .AddEndpointFilter<IdempotencyFilter>()
            .WithSummary("Pavo kısmi iade (RefundPayment + X-Approval-Pin her zaman, 1.1.30): seçilen satırlar iade " +
                         "belgesiyle geri alınır, satış geçerli kalır; 502 fiscal_return_failed.")
            .AllowWhenSalesClosed();

        // 1.1.31 — yarım ödeme kurtarma:
        //  · abort:  kart beklerken vazgeçildi; sonuç süren ÖKC işinin gerçek sonucuyla belirlenir;
        //  · query:  satış cihazdan sorgulanır, sonuca göre kurtarma çözülür.
        orders.MapPost("/{id:guid}/fiscal-abort", (Guid id, OrderService s, CancellationToken ct) =>
                s.AbortFiscalPaymentAsync(id, ct))
            .WithSummary("Kart beklerken vazgeçme (TakePayment): cihaza iletilir; ödeme ve adisyon sonucu süren " +
                         "ÖKC işinin gerçek sonucuyla belirlenir.");

        // The request body carries the lookup details, and QueryFiscalDeviceAsync both queries the
        // device and resolves the recovery, so the route adds nothing beyond validation.
        orders.MapPost("/{id:guid}/fiscal-recovery/query-device", (Guid id, FiscalDeviceQueryRequest r, OrderService s, CancellationToken ct) =>
                s.QueryFiscalDeviceAsync(id, r, ct))
            .WithSummary("Kurtarmada \"Pavo'da sorgula\" (RefundPayment + X-Approval-Pin): satış cihazdan sorgulanır, " +
                         "sonuca göre kurtarma çözülür.")
            .AllowWhenSalesClosed();

        // Mutabakat: karşılaştırma, okuma ve çözme yetkili kullanıcıya açık.
        var fiscal = app.MapGroup("/api/v1/fiscal").WithTags("ÖKC").AddEndpointFilter<ValidationFilter>();

        // businessDate is optional and passed through as null when omitted; this route requires
        // TakePayment and also runs PlanReportHistoryFilter.
        fiscal.MapGet("/cancellations", (DateOnly? businessDate, OrderService s, CancellationToken ct) =>
                s.GetFiscalCancellationsAsync(businessDate, ct))
            .RequirePermission(Permission.TakePayment)
            .AddEndpointFilter<PlanReportHistoryFilter>()
            .WithSummary("İş gününün Pavo fiş iptalleri (fişsiz iptal işaretli).");

        // Takes no route value or body; it starts a manual run and returns whatever RunManualAsync
        // produces, without the report-history filter used by the two GET routes.
        fiscal.MapPost("/reconcile", (FiscalReconciliationService s, CancellationToken ct) => s.RunManualAsync(ct))
            .RequirePermission(Permission.TakePayment)
            .WithSummary("Pavo ile karşılaştır: son Z'den beri Pavo satışları cihazdan sorgulanır, uyumsuzluklar kaydedilir.")
            .AllowWhenSalesClosed();

        // The explicit Task<IResult> return type lets one lambda return either 204 or 200, which
        // two different result types could not share through inference.
        fiscal.MapGet("/reconcile/latest",
                async Task<IResult> (DateOnly? businessDate, FiscalReconciliationService s, CancellationToken ct) => {
                    var run = await s.LatestAsync(businessDate, ct);
                    // A missing run becomes 204 No Content rather than 200 with a null body, so a
                    // date that has no reconciliation run yields an empty response.
                    return run is null ? Results.NoContent() : Results.Ok(run);
                })
            .RequirePermission(Permission.TakePayment)
            .AddEndpointFilter<PlanReportHistoryFilter>()
            .WithSummary("Son mutabakat turu (yoksa 204).");

        // The id names a reconciliation item, not an order, and this route attaches no
        // RequirePermission, unlike the other reconciliation routes.
        fiscal.MapPost("/reconcile/items/{id:guid}/resolve",
                (Guid id, ResolveFiscalReconciliationItemRequest r, FiscalReconciliationService s, CancellationToken ct) =>
                    s.ResolveAsync(id, r, ct))
            .WithSummary("Mutabakat satırını çöz (RefundPayment + X-Approval-Pin): cihazda iptal edilmişse Lokmo'da da " +
                         "iptal et ya da incelendi notu.")
            .AllowWhenSalesClosed();
    }
}
