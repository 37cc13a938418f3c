using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Data;
using Galvotec.Pos.Fiscal;
using Galvotec.Pos.Fiscal.Simulator;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Fiscal;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Integration.Loyalty;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;

namespace Galvotec.Pos.Server.Endpoints;

/// <summary>The fiscal device routes (status, reports, bank end of day, open receipt) and the loyalty routes.</summary>
public static partial class IntegrationEndpoints
{
    private static void MapFiscal(IEndpointRouteBuilder app, IHostEnvironment environment)
    {
        var fiscal = app.MapGroup("/api/v1/fiscal").WithTags("ÖKC").AddEndpointFilter<ValidationFilter>();

        // Device status, with the last receipt and Z numbers filled in for a Pavo device.
        fiscal.MapGet("/status", async (IFiscalGateway gateway, PosDbContext db, CancellationToken ct) =>
            await WithPavoReceiptInfoAsync(await gateway.GetStatusAsync(ct), db, ct));

        // The X report drives the register, so it is a POST; the service checks ViewReports.
        fiscal.MapPost("/x-report", (ReportService s, CancellationToken ct) => s.FiscalXReportAsync(ct))
            .AllowWhenSalesClosed();

        // Newest first, at most 366.
        fiscal.MapGet("/reports", (int? take, ReportService s, CancellationToken ct) =>
                s.GetFiscalReportsAsync(null, Math.Clamp(take ?? 31, 1, 366), ct))
            .RequirePermission(Permission.ViewReports)
            .AddEndpointFilter<Plans.PlanReportHistoryFilter>();

        // Bank end-of-day reminder: reading needs no permission; the retry checks its own.
        fiscal.MapGet("/bank-eod", (PosDbContext db, IFiscalGateway gateway, CancellationToken ct) =>
            BankEodReminder.StatusAsync(db, gateway, ct));
        fiscal.MapPost("/bank-eod/retry", (PosDbContext db, IFiscalGateway gateway, OpContextFactory f, CancellationToken ct) =>
                BankEodReminder.RetryAsync(db, gateway, f, ct))
            .AllowWhenSalesClosed();

        // A receipt left open on the device: complete or void it (the service checks TakePayment).
        fiscal.MapPost("/open-receipt/resolve", (ResolveOpenReceiptRequest r, OrderService s, CancellationToken ct) =>
                s.ResolveOpenReceiptAsync(r, ct))
            .AllowWhenSalesClosed();

        // Development only: queue the simulator's next outcome for a later print.
        if (environment.IsDevelopment())
        {
            fiscal.MapPost("/simulate", (FiscalSimulateRequest r, IFiscalDevice device) =>
                {
                    if ((device as SwitchableFiscalDevice)?.Inner is not SimulatorFiscalDevice simulator)
                        return Results.Conflict(new FiscalSimulateResponse(r.Next, FiscalServiceStrings.SimulatorNotAllowed));
                    simulator.ClearFaults();
                    if (r.Next != FiscalSimulationScenario.Success)
                        simulator.InjectFault(Enum.Parse<SimulatedFault>(r.Next.ToString()));
                    return Results.Ok(new FiscalSimulateResponse(r.Next, null));
                })
                .RequirePermission(Permission.ManageSettings);
        }
    }

    private static void MapLoyalty(IEndpointRouteBuilder app)
    {
        var loyalty = app.MapGroup("/api/v1/loyalty").WithTags("Sadakat").AddEndpointFilter<ValidationFilter>();

        // Read without the module so the till can tell "not licensed" from "not connected".
        loyalty.MapGet("/status", (LoyaltyService s, CancellationToken ct) => s.StatusAsync(ct));

        var licensed = loyalty.MapGroup("").RequireLicenseModule(LicenseModule.Loyalty);
        licensed.MapPost("/member-lookup", (LoyaltyMemberLookupRequest r, LoyaltyService s, CancellationToken ct) =>
            s.LookupAsync(r.QrToken, ct));
        licensed.MapPost("/rewards/redeem", (LoyaltyRedeemRewardRequest r, LoyaltyService s, CancellationToken ct) =>
            s.RedeemRewardAsync(r.Code, ct));

        // Counter top-ups: the service checks its permissions (manager approval above the threshold).
        var topUps = licensed.MapGroup("/counter-topups");
        topUps.MapGet("/", (DateOnly? date, LoyaltyCounterTopUpService s, CancellationToken ct) => s.ListAsync(date, ct));
        topUps.MapPost("/", (LoyaltyCounterTopUpRequest r, LoyaltyCounterTopUpService s, CancellationToken ct) =>
                s.CreateAsync(r, ct))
            .AddEndpointFilter<IdempotencyFilter>();
        topUps.MapGet("/settings", (LoyaltyCounterTopUpService s, CancellationToken ct) => s.SettingsAsync(ct));
        topUps.MapGet("/reconciliation", (DateOnly? date, LoyaltyCounterTopUpService s, CancellationToken ct) =>
            s.ReconcileAsync(date, ct));
        topUps.MapGet("/{id:guid}", (Guid id, LoyaltyCounterTopUpService s, CancellationToken ct) => s.GetAsync(id, ct));
        topUps.MapPost("/{id:guid}/void", (Guid id, LoyaltyCounterTopUpVoidRequest r, LoyaltyCounterTopUpService s,
            CancellationToken ct) => s.VoidAsync(id, r, ct));
        topUps.MapPost("/{id:guid}/reprint", (Guid id, LoyaltyCounterTopUpService s, CancellationToken ct) =>
            s.ReprintAsync(id, ct));
        topUps.MapPost("/{id:guid}/abandon", (Guid id, AbandonCounterTopUpRequest r, LoyaltyCounterTopUpService s,
            CancellationToken ct) => s.AbandonAsync(id, r.Reason, ct));

        // Per order: charge from the member's balance, earn, and the order's loyalty transactions.
        var order = app.MapGroup("/api/v1/orders/{id:guid}/loyalty").WithTags("Sadakat")
            .AddEndpointFilter<ValidationFilter>()
            .RequireLicenseModule(LicenseModule.Loyalty);
        order.MapPost("/charges", ChargeLoyalty)
            .AddEndpointFilter<IdempotencyFilter>();
        order.MapPost("/earns", (Guid id, LoyaltyEarnRequest r, LoyaltyService s, CancellationToken ct) =>
            s.EarnAsync(id, r, ct));
        order.MapGet("/transactions", (Guid id, LoyaltyService s, CancellationToken ct) => s.ListAsync(id, ct));
        // Reading one transaction asks the cloud again while it is still pending.
        order.MapGet("/transactions/{transactionId:guid}", (Guid id, Guid transactionId, LoyaltyService s,
            CancellationToken ct) => s.RefreshPendingAsync(transactionId, ct));
        order.MapPost("/transactions/{transactionId:guid}/void", (Guid id, Guid transactionId, LoyaltyVoidRequest r,
            LoyaltyService s, CancellationToken ct) => s.VoidAsync(id, transactionId, r, ct));
    }
}
