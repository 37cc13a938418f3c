using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Contracts.Purchasing;

namespace Galvotec.Pos.Desktop.Services.Demo;

// More of the demo's in-memory records (see DemoPosApi.Models.cs), for pieces .30 to .58.
public sealed partial class DemoPosApi
{
    internal sealed partial class elf
    {
        public Guid JobId = Guid.NewGuid();
        /// <summary>How long the simulated device takes (AsyncFiscalJobDuration when the job started).</summary>
        public TimeSpan Duration;

        /// <summary>The job as the server reports it: a is the order, yxl the status, B/b the error, C the receipt.</summary>
        public FiscalJobDto A()
        {
            var end = yxp ?? DateTimeOffset.Now;
            return new FiscalJobDto(JobId, a, yxi, yxk, yxl, yxm, yxn, (int)Math.Max(1, Math.Ceiling(Duration.TotalSeconds)),
                (int)Math.Max(0, (end - CreatedAt).TotalSeconds), CreatedAt, yxp, B, b, C, yxq);
        }
    }

    /// <summary>Dismissed pre-orders by reservation: the server day of the dismissal and who approved it.</summary>
    private readonly Dictionary<Guid, (DateOnly Day, string By)> _odrzuceniaPreOrder = new();

    /// <summary>Fixed (pinned) products with their sort order; the demo seeds none.</summary>
    private readonly List<(Guid ProductId, int SortOrder)> yrd = new();

    private (ProductDto? Product, int SortOrder) FindFixedProduct((Guid ProductId, int SortOrder) f)
        => (yrg.GetValueOrDefault(f.ProductId), f.SortOrder);

    /// <summary>A seated reservation whose pre-order still waits for transfer, as the pre-order report lists it.</summary>
    private UntransferredPreOrderDto ToUntransferredPreOrder(ReservationState r)
    {
        var pre = ypl[r.Id];
        return new UntransferredPreOrderDto(r.Id, r.GuestName, TableNameOf(r.TableId), r.StartsAt, r.SeatedAt,
            pre.Lines.Count, pre.EstimatedTotal, pre.Deposit?.Remaining ?? 0m);
    }

    /// <summary>A dismissed pre-order as the pre-order report lists it.</summary>
    private DismissedPreOrderDto OdrzuconyPreOrder(Guid reservationId, string approvedBy)
    {
        var r = yqz[reservationId];
        var pre = ypl[reservationId];
        return new DismissedPreOrderDto(r.Id, r.GuestName, TableNameOf(r.TableId), r.StartsAt, pre.EstimatedTotal,
            pre.TransferDismissReason ?? string.Empty, approvedBy, pre.TransferDismissedAt ?? DateTimeOffset.Now,
            pre.KitchenTicketSentAt is not null);
    }

    private string TableNameOf(Guid? tableId) => tableId is { } id ? yrj.GetValueOrDefault(id)?.Name ?? string.Empty : string.Empty;

    /// <summary>The order a return check reads (DemoPosApi.32.cs).</summary>
    private struct fij
    {
        public DemoOrder o;
    }

    /// <summary>Fiscal return responses by idempotency key, so a retried return gets the same document.</summary>
    private readonly Dictionary<string, OrderFiscalReturnResponse> ypb = new();

    /// <summary>
    /// A reservation's pre-order from the request: the kitchen gets it the lead minutes before the
    /// reservation, and a deposit already taken stays on it.
    /// </summary>
    private ReservationPreOrderDto PreOrderFrom(Guid reservationId, ReservationPreOrderRequest req, IReadOnlyList<PreOrderLineDto> lines)
    {
        var reservation = yqz.GetValueOrDefault(reservationId)
            ?? throw Err(DisplayTexts.Common_Kayit_Yok, DisplayTexts.Common_Tekrar_Dene, System.Net.HttpStatusCode.NotFound);
        var old = ypl.GetValueOrDefault(reservationId);
        var set = req.SetMenuId is { } setId ? ypk.GetValueOrDefault(setId) : null;
        return new ReservationPreOrderDto(reservationId, set?.Id, set?.Name, set?.PerPersonPrice, req.KitchenLeadMinutes,
            reservation.StartsAt.AddMinutes(-req.KitchenLeadMinutes), old?.KitchenTicketSentAt,
            req.PrintPrepTicket ? DateTimeOffset.Now : old?.PrepTicketPrintedAt, null, null, req.Note, lines,
            lines.Sum(l => l.Total), old?.Deposit!);
    }

    /// <summary>
    /// Pre-order lines priced from the menu: the portion's price (or the product's) plus the
    /// modifiers, the total rounded to cents; lines without a seat come last.
    /// </summary>
    private IReadOnlyList<PreOrderLineDto> ResolvePreOrderLines(IEnumerable<PreOrderLineRequest> lines)
        => lines.Select(l =>
        {
            // ResolveUnitPrice refuses an unknown product.
            var unit = ResolveUnitPrice(l.ProductId, l.PortionId) + SumPrices(l.ModifierIds);
            var product = yrg[l.ProductId];
            var names = string.Join(", ", yrh.Values.SelectMany(g => g.Modifiers).Where(m => l.ModifierIds.Contains(m.Id)).Select(m => m.Name));
            return new PreOrderLineDto(Guid.NewGuid(), l.SlotNo, product.Id, product.Name, l.PortionId,
                l.PortionId is { } pid ? product.Portions.FirstOrDefault(p => p.Id == pid)?.Name : null, l.Quantity,
                l.ModifierIds, names, l.Note, unit, Math.Round(unit * l.Quantity, 2, MidpointRounding.AwayFromZero), l.FromSetMenu);
        }).OrderBy(l => l.SlotNo ?? int.MaxValue).ToList();

    // ---------- promotions: the glue around the demo engine (runPromotions in DemoPosApi.37.cs) ----------

    /// <summary>A promotion takes part when it serves the order type and its staff, member and customer conditions hold.</summary>
    private static bool IsEligible(PromotionDefinitionDto d, OrderType type, bool staff, bool member, bool customer)
        => d.Channels.Contains(type) && (!d.RequiresStaff || staff) && (!d.RequiresLoyaltyMember || member)
            && (!d.RequiresCustomer || customer);

    /// <summary>
    /// The order's promotions now: its live lines against the active, running promotions that the
    /// order has not suppressed, with the order's coupon, staff, member and customer.
    /// </summary>
    private PromotionResultDto EvaluatePromotions(DemoOrder order)
    {
        var state = GetPromotionState(order.Id);
        var lines = order.Lines.Where(l => l.Status != LineStatus.Voided).Select(l => new OrderLine
        {
            Id = l.Id,
            ProductId = l.Product?.Id,
            Price = l.UnitPrice + l.Modifiers.Sum(m => m.PriceDelta),
            Qty = l.Quantity,
            Comp = l.IsGift,
            Manual = LineTotal(l).Discount,
        }).ToList();
        var rules = Store().Where(p => !p.Archived && p.Definition.IsActive && IsScheduledNow(p.Definition.Schedule, DateTime.Now)
                && state.Suppressed.All(x => x.PromotionId != p.Id))
            .Select(p => (p.Id, p.Definition)).ToList();
        return runPromotions(lines, rules, order.Type, state.CouponCode, state.StaffUserId is not null,
            state.LoyaltyMember is not null, order.CustomerId is not null, order.Discount is not null);
    }

    /// <summary>A coupon is taken when it exists, is active and has uses left, and its promotion is active.</summary>
    private OrderPromotionsDto ApplyOrderCoupon(Guid orderId, string code)
    {
        var order = GetOrder(orderId);
        EnsureOrderEditable(order);
        var coupon = ypo.FirstOrDefault(c => c.Code == code.Trim().ToUpperInvariant());
        var row = coupon is null ? null : Store().FirstOrDefault(x => x.Id == coupon.PromotionId);
        if (coupon is null || !coupon.IsActive || row is null || !row.Definition.IsActive)
            throw ApiError(Constants_Reservation.CouponInvalid, Constants_Reservation.CouponInvalid, System.Net.HttpStatusCode.UnprocessableEntity);
        if (coupon.RemainingUses == 0)
            throw ApiError(Constants_Reservation.CouponSpent, Constants_Reservation.CouponSpent, System.Net.HttpStatusCode.UnprocessableEntity);
        GetPromotionState(order.Id).CouponCode = coupon.Code;
        MarkOrderChanged(order, DemoTexts.PromotionsChangedNote());
        return BuildOrderPromotions(order, true);
    }

    private OrderPromotionsDto RemoveOrderCoupon(Guid orderId)
    {
        var order = GetOrder(orderId);
        GetPromotionState(order.Id).CouponCode = null;
        MarkOrderChanged(order, DemoTexts.PromotionsChangedNote());
        return BuildOrderPromotions(order, true);
    }

    /// <summary>
    /// A trial basket through the demo engine: the saved running promotions (unless only the draft
    /// is asked for) and the draft; a line without a price takes the menu's.
    /// </summary>
    private PromotionPreviewDto PreviewPromotions(PromotionPreviewRequest request)
    {
        var at = (request.At ?? DateTimeOffset.Now).LocalDateTime;
        var rules = request.OnlyDraft ? new List<(Guid, PromotionDefinitionDto)>()
            : Store().Where(p => !p.Archived && p.Definition.IsActive && IsScheduledNow(p.Definition.Schedule, at))
                .Select(p => (p.Id, p.Definition)).ToList();
        if (request.Draft is { } draft) rules.Add((Guid.Empty, draft));
        var lines = request.Lines.Select(l => new OrderLine
        {
            Id = Guid.NewGuid(),
            ProductId = l.ProductId,
            Price = l.UnitPrice ?? ResolveUnitPrice(l.ProductId, l.PortionId),
            Qty = l.Quantity,
        }).ToList();
        var result = runPromotions(lines, rules, request.OrderType, request.CouponCode, request.Staff, request.LoyaltyMember,
            request.Customer, false);
        var preview = lines.Select(l =>
        {
            var gross = Money.Round(l.Price * l.Qty);
            var promo = result.Lines.FirstOrDefault(x => x.LineId == l.Id);
            var discount = promo?.Amount ?? 0m;
            return new PreviewLineDto(l.Id, yrg.GetValueOrDefault(l.ProductId!.Value)?.Name ?? string.Empty, l.Qty, l.Price,
                gross, discount, gross - discount, promo?.Label ?? string.Empty, promo?.GiftQuantity ?? 0m);
        }).ToList();
        var subtotal = preview.Sum(l => l.Gross);
        var receipt = string.Join(Environment.NewLine, result.Applied.Select(a => $"{a.Label ?? a.Name} -{Money.Format(a.Amount)}"));
        return new PromotionPreviewDto(subtotal, result.TotalDiscount, subtotal - result.TotalDiscount, preview, result.Applied,
            result.Hints, Array.Empty<GiftSuggestionDto>(), receipt);
    }

    // ---------- purchase drafts and suggestions: DemoPosApi.38.cs, .39.cs ----------

    internal sealed partial class elc
    {
        /// <summary>When the draft was sent to and received from the supplier.</summary>
        public DateTimeOffset? ywr, yws;
        /// <summary>Cancel reason (C), the slip number and the posted purchase document.</summary>
        public string C;
        public string SlipNo = string.Empty;
        public Guid? yur;
        public string yus;
        public Guid? PostedDocumentId;
        public DateTimeOffset? PostedAt;

        public Guid A => Id;
        public DateTimeOffset ywk { get => CreatedAt; set => CreatedAt = value; }
        public string b => yus;
    }

    /// <summary>No review-days override: the engine takes the item's purchase rhythm.</summary>
    private readonly int? _horizonDays = null;
    /// <summary>The consumption window a suggestion is based on, as the analysis screen's default.</summary>
    private readonly int _basisDays = 60;

    /// <summary>Applies a change to a draft and returns it (DemoPosApi.39.cs).</summary>
    private elc B(Guid id, Action<elc> change)
    {
        var draft = Draft(id);
        change(draft);
        draft.UpdatedAt = DateTimeOffset.Now;
        return draft;
    }

    /// <summary>
    /// One suggested article as the server lists it: a pack suggestion is ordered in packs, any
    /// other in the item's own unit.
    /// </summary>
    private PurchaseSuggestionLineDto SuggestionLine(DemoStockItem item, Purchasing.PurchaseEngine.Result core,
        Purchasing.PurchaseEngine.Receipt? last, PurchaseSuggestionDto s)
    {
        var onHand = OnHand(item.Id, null);
        var packs = s.SuggestedPacks is { } p && s.PackConversionId is not null;
        return new PurchaseSuggestionLineDto(item.Id, item.Name, item.Code, item.Category ?? string.Empty, item.Unit, onHand,
            Incoming(item.Id), item.Cap, StatusOf(onHand, item.Cap), core.Demand.DailyDemand, core.Depletion,
            last?.SupplierId, last?.SupplierName, s,
            packs ? s.SuggestedPacks!.Value : s.SuggestedQuantity, packs ? null : item.Unit, packs ? s.PackConversionId : null,
            packs ? s.PackLabel : Purchasing.PurchaseEngine.UnitName(item.Unit),
            packs && last?.ConversionId == s.PackConversionId ? last?.UnitPrice : s.EstimatedUnitCost, last?.VatRate);
    }

    /// <summary>The suggestions grouped by supplier, suppliers first and the unassigned last, with net and gross totals.</summary>
    private PurchaseSuggestionListDto SuggestionList(int? horizonDays, Guid? warehouseId, IReadOnlyList<PurchaseSuggestionLineDto> lines)
    {
        var groups = lines.GroupBy(l => (l.SupplierId, Name: l.SupplierName ?? string.Empty)).Select(g =>
            {
                var list = g.OrderBy(l => l.EstimatedDepletionDate ?? DateOnly.MaxValue).ThenBy(l => l.Name, StringComparer.CurrentCulture).ToList();
                var net = Money.Round(list.Sum(l => l.Suggestion?.EstimatedNetTotal ?? 0m));
                var gross = Money.Round(list.Sum(l => (l.Suggestion?.EstimatedNetTotal ?? 0m) * (1m + (l.LastVatRate ?? 0m) / 100m)));
                var lead = g.Key.SupplierId is { } sid && ypz.TryGetValue(sid, out var days) ? days : ypv;
                return new PurchaseSupplierGroupDto(g.Key.SupplierId, g.Key.Name, lead, list.Count, net, gross, list);
            })
            .OrderBy(g => g.SupplierId is null).ThenBy(g => g.SupplierName, StringComparer.CurrentCulture).ToList();
        return new PurchaseSuggestionListDto(DateTimeOffset.Now, ykq, warehouseId, horizonDays, groups.Sum(g => g.ItemCount),
            Money.Round(groups.Sum(g => g.EstimatedNetTotal)), Money.Round(groups.Sum(g => g.EstimatedGrossTotal)), groups);
    }
}
