/*
 * Serves the server-side order operations: reading an order, previewing how its bill could be
 * split, opening it, changing lines, discounts, complimentary items and service charge, and
 * building, publishing and reprinting kitchen tickets. Most mutating calls go through MutateAsync,
 * passing the order id, two values from aua.ezu, a lambda that changes the loaded order and
 * returns kitchen ticket events, two boolean flags and the token. Some lambdas are wrapped in
 * RunReleasingDepositsAsync, which hands the inner lambda the order and context as c and d. Reads
 * load through LoadOrderAsync and end with Mapping.ToDto.
 */
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Fiscal.EInvoice;
using Galvotec.Pos.Server.Integration.Fiscal;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Integration.Loyalty;
using Galvotec.Pos.Server.Integration.Printing;
using Galvotec.Pos.Server.Plans;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Realtime;
using Galvotec.Pos.Server.Reservations;
using Galvotec.Pos.Server.Security;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.Services;

/// <summary>Sipariş (adisyon) hayat döngüsünün tek kapısı — sunucu otoritesidir.</summary>
public sealed partial class OrderService
{
    public const string NoEInvoiceProviderWarning = "e-Belge sağlayıcısı yapılandırılmadı; satış ÖKC fişiyle kaydedilecek.";

    /// <summary>
    /// Format string with three placeholders; the second is formatted as a day.month.year date.
    /// </summary>
    internal const string DayClosedReopenMessage = "{0} nolu adisyon {1:dd.MM.yyyy} gününe ait ve o günün gün sonu alındı; gün sonu raporu değişmesin diye yeniden açılamaz. Düzeltmeyi bugünün tarihiyle yapın: {2}";
    internal const string RefundHint = "adisyonda İade düğmesiyle iade belgesi kesin (yetkili onayıyla).";
    internal const string CashOutHint = "müşteriye geri verilen parayı yetkili Kasa ekranında \"Kasadan para al\" ile kaydetsin; eksik ya da yanlış ürünü yeni adisyonla satın.";
    internal const string PartialRefundMessage = "Bu satışta kısmi iade var; kalan ürünleri İade ile geri alın.";

    private readonly PosDbContext db;
    private readonly OpContextFactory contexts;
    private readonly BusinessClock clock;
    private readonly SettingsCache settings;
    private readonly CashService cash;
    private readonly PosEventPublisher events;
    private readonly OrderFiscalizer fiscalizer;
    private readonly IFiscalGateway fiscalGateway;
    private readonly ServerLicense license;
    private readonly IPrintGateway printer;
    private readonly BillPrintThrottle billThrottle;
    private readonly IEInvoiceProvider eInvoice;
    private readonly ILogger<OrderService> logger;
    private readonly FiscalJobRunner jobs;
    private readonly IHttpContextAccessor http;
    private readonly ReservationService reservations;
    private readonly FiscalRuntime fiscalRuntime;
    private readonly ILoyaltyClient loyalty;
    private readonly FiscalModeGuard modeGuard;
    private readonly PlanLimitService planLimits;
    private readonly FiscalDocumentNoRefresher documentNumbers;
    /// <summary>
    /// Unlike the readonly dependencies above, these fields hold mutable state on the service
    /// instance.
    /// </summary>
    private bool dependsOnPayments;
    private string? lastNotice;
    private readonly List<Table> touchedTables = new();
    private readonly List<Order> touchedOrders = new();

    public OrderService(PosDbContext db, OpContextFactory contexts, BusinessClock clock,
        SettingsCache settings, CashService cash, PosEventPublisher events,
        OrderFiscalizer fiscalizer, IFiscalGateway fiscalGateway, ServerLicense license,
        IPrintGateway printer, BillPrintThrottle billThrottle, IEInvoiceProvider eInvoice,
        ILogger<OrderService> logger, FiscalJobRunner jobs, IHttpContextAccessor http,
        ReservationService reservations, FiscalRuntime? fiscalRuntime = null,
        ILoyaltyClient? loyalty = null, FiscalModeGuard? modeGuard = null,
        PlanLimitService? planLimits = null, FiscalDocumentNoRefresher? documentNumbers = null)
    {
        // The null-forgiving operator only silences the nullable warning, so these five fields
        // stay null when the optional arguments are omitted. Code using them must check first, as
        // EnsureCanOpenOrder and GetAsync do.
        this.documentNumbers = documentNumbers!;
        this.planLimits = planLimits!;
        this.modeGuard = modeGuard!;
        this.fiscalRuntime = fiscalRuntime!;
        this.loyalty = loyalty!;
        this.db = db;
        this.contexts = contexts;
        this.clock = clock;
        this.settings = settings;
        this.cash = cash;
        this.events = events;
        this.fiscalizer = fiscalizer;
        this.fiscalGateway = fiscalGateway;
        this.license = license;
        this.printer = printer;
        this.billThrottle = billThrottle;
        this.eInvoice = eInvoice;
        this.logger = logger;
        this.jobs = jobs;
        this.http = http;
        this.reservations = reservations;
    }

    private Task EnsureCanOpenOrder(CancellationToken ct)
    {
        // With no PlanLimitService supplied, opening is never blocked here; otherwise the limit
        // check runs against this service's DbContext.
        return planLimits is null ? Task.CompletedTask : planLimits.EnsureCanOpenOrderAsync(db, ct);
    }

    public async Task<OrderDto> GetAsync(Guid id, CancellationToken ct)
    {
        var order = await LoadOrderAsync(id, ct, false);
        // A refresh is tried only for an open order with at least one fiscal document still
        // awaiting a number, and only when a refresher is available.
        var needsRefresh = order.Status == OrderStatus.Open && documentNumbers != null
            && order.FiscalDocumentsAwaitingNumber().Count > 0;
        if (needsRefresh)
        {
            // The refresher's result overwrites the flag, so the order is reloaded only when it
            // returns true.
            needsRefresh = await documentNumbers!.RefreshOnOpenAsync(id);
        }

        if (needsRefresh)
        {
            // Reloading picks up the document numbers the refresher may have written; the earlier
            // entity would still show them as missing.
            order = await LoadOrderAsync(id, ct, false);
        }

        // Time-based charges are recomputed in memory against the business clock so the DTO
        // reflects the current moment; nothing in this method saves them.
        order.RefreshTimeCharges(clock.Now);
        return Mapping.ToDto(order);
    }

    /// <summary>Adisyonun şimdiki kalemlerine göre öneri — DB'ye YAZILMAZ.</summary>
    public async Task<SplitPreviewResponse> PreviewSplitAsync(Guid id, SplitPreviewRequest request, CancellationToken ct)
    {
        var order = await LoadOrderAsync(id, ct, false);
        // Equal mode falls back to two parts when Parts is null. ByItems and ByAmounts throw a
        // DomainException if their input list is missing, and any other mode throws too. For
        // ByItems, each group becomes its own list of core line selections.
        IReadOnlyList<SplitPart> parts = (request.Mode) switch
        {
            SplitMode.Equal => BillSplitter.Equally(order, request.Parts ?? 2),
            SplitMode.ByGuests => BillSplitter.ByGuests(order),
            SplitMode.ByItems => BillSplitter.ByItems(
                order,
                (request.ItemGroups ?? throw new DomainException("Sement senaryosu kalem grupları göndermelidir.")).Select(
                    g => (IReadOnlyList<LineSelection>)g.Select(s => Mapping.ToCore(s)).ToList()).ToList()),
            SplitMode.ByAmounts => BillSplitter.ByAmounts(order, (request.Amounts ?? throw new DomainException("Sement senaryosu ödeme tutarları göndermelidir."))),
            _ => throw new DomainException("Bilinmeyen ödeme bölüşümü isteği."),
        };

        // The preview returns the order's current balance beside each suggested part's number,
        // label, amount and lines.
        return new SplitPreviewResponse(
            order.Balance,
            parts.Select(
                p => new SplitPartDto(p.No, p.Label, p.Amount, p.Lines.Select(l => Mapping.ToDto(l)).ToList())).ToList());
    }

    public Task<OrderDto> OpenAsync(OpenOrderRequest request, CancellationToken ct) =>
        OpenOrderAsync(request, ct, null);

    public async Task<OrderDto> AddLinesAsync(Guid id, AddLinesRequest request, CancellationToken ct) =>
        await MutateAsync(
            id,
            aua.ezu.gl(),
            aua.ezu.gM(),
            async (order, ctx) =>
            {
                // Called with false here, as in ApplyDiscountAsync, while VoidLineAsync and
                // ApplyLineDiscountAsync use the parameterless form.
                order.RequireUnlockedOrderEdit(false);

                await AddRequestedLinesAsync(order, request.Lines, ctx, ct);

                // Adding lines yields no kitchen tickets; only SendToKitchenAsync builds them.
                return await NoKitchenTicket;
            },
            false,
            false,
            ct);

    public Task<OrderDto> UpdateLineAsync(Guid id, Guid lineId, UpdateLineRequest request, CancellationToken ct) =>
        MutateAsync(
            id,
            aua.ezu.gm(),
            aua.ezu.gN(),
            (order, ctx) =>
                RunReleasingDepositsAsync((c, d) =>
                {
                    // Quantity changes only when the request carries one, and it is applied before
                    // the detail update below.
                    if (request.Quantity is decimal quantity)
                    {
                        c.ChangeLineQuantity(lineId, quantity, d);
                    }

                    // If only one of note and guest number is given, the other keeps the line's
                    // current value. For example, Note "x" with no GuestNo keeps line.GuestNo.
                    if (request.Note != null || request.GuestNo.HasValue)
                    {
                        // First throws InvalidOperationException when lineId is not on the order.
                        var line = c.Lines.First(l => l.Id == lineId);
                        c.UpdateLineDetails(lineId, request.Note ?? line.Note, request.GuestNo ?? line.GuestNo, d);
                    }

                    return NoKitchenTicket;
                }, order, ctx, ct),
            false,
            false,
            ct);

    public async Task<OrderDto> VoidLineAsync(
        Guid id,
        Guid lineId,
        VoidLineRequest request,
        CancellationToken ct) => await MutateAsync(
            id,
            aua.ezu.gn(),
            aua.ezu.gO(),
            async (order, ctx) =>
            {
                order.RequireUnlockedOrderEdit();

                // First throws InvalidOperationException when lineId is not on the order.
                var line = order.Lines.First(l => l.Id == lineId);
                // A line counts as sent once SentAt has a value.
                var ownLine = line.SentAt.HasValue;
                var usage = line.Status;

                // An open shift is required unless the line is still in Added status and was never
                // sent. A freshly added, unsent line can be voided without one, but a sent line or
                // one in any other status needs it.
                await (usage != LineStatus.Added || ownLine
                    ? cash.RequireOpenShift(ctx, ct)
                    : Task.CompletedTask);
                order.VoidLine(lineId, request.Reason, ctx);

                return await NoKitchenTicket;
            },
            false,
            false,
            ct);

    public Task<OrderDto> SendToKitchenAsync(Guid id, CancellationToken ct) =>
        MutateAsync(
            id,
            aua.ezu.go(),
            aua.ezu.gP(),
            (order, ctx) => Task.FromResult<IReadOnlyList<KitchenTicketEvent>>(KitchenTickets(order, order.SendToKitchen(ctx))),
            false,
            false,
            ct);

    private Task PublishKitchenReadyAsync(OrderDto order, IReadOnlyCollection<Guid> lineIds)
    {
        // Only DTO lines whose ids appear in lineIds are kept; ids not on the order are ignored.
        var ready = order.Lines
            .Where(l => lineIds.Contains(l.Id))
            .Select(l => new KitchenReadyLine(l.Id, l.ProductName, l.PortionName, l.Quantity))
            .ToList();
        // When nothing matches, no event is published.
        if (ready.Count == 0)
        {
            return Task.CompletedTask;
        }

        // The event is stamped with the business clock time, not the order's own timestamps.
        return events.KitchenLinesReady(new KitchenLinesReadyEvent(
            order.Id,
            order.OrderNo,
            order.TableId,
            order.TableName,
            order.Type,
            order.WaiterUserId,
            ready,
            clock.Now));
    }

    public async Task<OrderDto> ApplyLineDiscountAsync(Guid id, Guid lineId, DiscountRequest request, CancellationToken ct) =>
        await MutateAsync(
            id,
            aua.ezu.gp(),
            aua.ezu.gQ(),
            (order, ctx) => { order.RequireUnlockedOrderEdit(); order.ApplyLineDiscount(lineId, request.Kind, request.Value, request.Reason, ctx); return NoKitchenTicket; },
            false,
            false,
            ct);

    public async Task<OrderDto> RemoveLineDiscountAsync(Guid id, Guid lineId, CancellationToken ct) =>
        await MutateAsync(
            id,
            aua.ezu.gq(),
            aua.ezu.gQ(),
            (order, ctx) => { order.RemoveLineDiscount(lineId, ctx); return NoKitchenTicket; },
            false,
            false,
            ct);

    /// <summary>
    /// This is the only operation here that passes true as the first of MutateAsync's two flags.
    /// </summary>
    public async Task<OrderDto> CompLineAsync(Guid id, Guid lineId, CompRequest request, CancellationToken ct) =>
        await MutateAsync(
            id,
            aua.ezu.gR(),
            aua.ezu.gQ(),
            (order, ctx) =>
                RunReleasingDepositsAsync((c, d) =>
                {
                    c.CompLine(lineId, request.Reason, d);
                    return NoKitchenTicket;
                }, order, ctx, ct),
            true,
            false,
            ct);

    public Task<OrderDto> UncompLineAsync(Guid id, Guid lineId, CancellationToken ct) =>
        MutateAsync(
            id,
            aua.ezu.gr(),
            aua.ezu.gQ(),
            (order, ctx) =>
            {
                order.UncompLine(lineId, ctx);
                return NoKitchenTicket;
            },
            false,
            false,
            ct);

    public async Task<OrderDto> ApplyDiscountAsync(Guid id, DiscountRequest request, CancellationToken ct) =>
        await MutateAsync(
            id,
            aua.ezu.gS(),
            aua.ezu.gQ(),
            (order, ctx) => { order.RequireUnlockedOrderEdit(false); order.ApplyDiscount(request.Kind, request.Value, request.Reason, ctx); return NoKitchenTicket; },
            false,
            false,
            ct);

    public async Task<OrderDto> RemoveDiscountAsync(Guid id, CancellationToken ct) =>
        await MutateAsync(
            id,
            aua.ezu.gs(),
            aua.ezu.gQ(),
            (order, ctx) => { order.RemoveDiscount(ctx); return NoKitchenTicket; },
            false,
            false,
            ct);

    public async Task<OrderDto> SetServiceChargeAsync(Guid id, ServiceChargeRequest request, CancellationToken ct) =>
        await MutateAsync(
            id,
            aua.ezu.gT(),
            aua.ezu.gQ(),
            (order, ctx) =>
                RunReleasingDepositsAsync((c, d) =>
                {
                    // The percent from the request is handed to the order unchanged; any range
                    // checking happens inside SetServiceCharge.
                    c.SetServiceCharge(request.Percent, d);
                    return NoKitchenTicket;
                }, order, ctx, ct),
            false,
            false,
            ct);

    public async Task<OrderDto> ReprintKitchenTicketsAsync(Guid id, CancellationToken ct)
    {
        // The context is created directly rather than through MutateAsync, so the OrderCreate
        // permission is checked explicitly on the next line.
        var ctx = await contexts.CreateAsync(aua.ezu.aDv(), false, ct);
        ctx.Require(Permission.OrderCreate);

        // This load passes true as its third argument, where the other loads pass false.
        var order = await LoadOrderAsync(id, ct, true);

        // Only lines that were sent and not voided are reprinted; unsent and voided lines produce
        // no ticket.
        var lines = order.Lines.Where(l => l.SentAt != null && l.Status != LineStatus.Voided).ToList();
        foreach (var ticket in KitchenTickets(order, lines))
        {
            // Each ticket is copied with IsReprint set through a with expression, and
            // TryPrintAsync runs each print one after another.
            await TryPrintAsync(() => printer.PrintKitchenTicketAsync(ticket with { IsReprint = true }, ct));
        }

        // The order is returned as loaded; nothing here changes or saves it.
        return Mapping.ToDto(order);
    }
}
