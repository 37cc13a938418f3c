using System.Net;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Backup;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Health;
using Galvotec.Pos.Contracts.Insights;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.MultiBranch;
using Galvotec.Pos.Contracts.Notifications;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Contracts.Update;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.Services.Demo;

// More of the demo's in-memory records (see DemoPosApi.Models.cs) for the later pieces, and the
// members those pieces call on them.
public sealed partial class DemoPosApi
{
    internal sealed partial class DemoFiscalJob
    {
        public Guid JobId = Guid.NewGuid();
        /// <summary>How long the simulated device takes (AsyncFiscalJobDuration when the job started).</summary>
        public TimeSpan Duration;

        /// <summary>The job as the server reports it.</summary>
        public FiscalJobDto ToDto()
        {
            var end = CompletedAt ?? DateTimeOffset.Now;
            return new FiscalJobDto(JobId, OrderKey, OrderNo, Kind, Status, Phase, CardPaymentCount, (int)Math.Max(1, Math.Ceiling(Duration.TotalSeconds)),
                (int)Math.Max(0, (end - CreatedAt).TotalSeconds), CreatedAt, CompletedAt, ErrorCode, ErrorMessage, ReceiptNo, PaymentId);
        }
    }

    /// <summary>Dismissed pre-orders by reservation: the server day of the dismissal and who approved it.</summary>
    private readonly Dictionary<Guid, (DateOnly Day, string By)> _odrzuceniaPreOrder = new();

    /// <summary>Fixed (pinned) products with their sort order; the demo seeds none.</summary>
    private readonly List<(Guid ProductId, int SortOrder)> _fixedProducts = new();

    private (ProductDto? Product, int SortOrder) FindFixedProduct((Guid ProductId, int SortOrder) f)
        => (_products.GetValueOrDefault(f.ProductId), f.SortOrder);

    /// <summary>A seated reservation whose pre-order still waits for transfer, as the pre-order report lists it.</summary>
    private UntransferredPreOrderDto ToUntransferredPreOrder(ReservationState r)
    {
        var pre = _preOrders[r.Id];
        return new UntransferredPreOrderDto(r.Id, r.GuestName, TableNameOf(r.TableId), r.StartsAt, r.SeatedAt,
            pre.Lines.Count, pre.EstimatedTotal, pre.Deposit?.Remaining ?? 0m);
    }

    /// <summary>A dismissed pre-order as the pre-order report lists it.</summary>
    private DismissedPreOrderDto OdrzuconyPreOrder(Guid reservationId, string approvedBy)
    {
        var r = _reservations[reservationId];
        var pre = _preOrders[reservationId];
        return new DismissedPreOrderDto(r.Id, r.GuestName, TableNameOf(r.TableId), r.StartsAt, pre.EstimatedTotal,
            pre.TransferDismissReason ?? string.Empty, approvedBy, pre.TransferDismissedAt ?? DateTimeOffset.Now,
            pre.KitchenTicketSentAt is not null);
    }

    private string TableNameOf(Guid? tableId) => tableId is { } id ? _tables.GetValueOrDefault(id)?.Name ?? string.Empty : string.Empty;

    /// <summary>The order a return check reads (DemoPosApi.FiscalCancellations.cs).</summary>
    private struct ReturnCheckOrder
    {
        public DemoOrder o;
    }

    /// <summary>Fiscal return responses by idempotency key, so a retried return gets the same document.</summary>
    private readonly Dictionary<string, OrderFiscalReturnResponse> _fiscalReturnResponses = new();

    /// <summary>
    /// A reservation's pre-order from the request: the kitchen gets it the lead minutes before the
    /// reservation, and a deposit already taken stays on it.
    /// </summary>
    private ReservationPreOrderDto PreOrderFrom(Guid reservationId, ReservationPreOrderRequest req, IReadOnlyList<PreOrderLineDto> lines)
    {
        var reservation = _reservations.GetValueOrDefault(reservationId)
            ?? throw Err(DisplayTexts.Common_Kayit_Yok, DisplayTexts.Common_Tekrar_Dene, System.Net.HttpStatusCode.NotFound);
        var old = _preOrders.GetValueOrDefault(reservationId);
        var set = req.SetMenuId is { } setId ? _setMenus.GetValueOrDefault(setId) : null;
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
            var product = _products[l.ProductId];
            var names = string.Join(", ", _modifierGroups.Values.SelectMany(g => g.Modifiers).Where(m => l.ModifierIds.Contains(m.Id)).Select(m => m.Name));
            return new PreOrderLineDto(Guid.NewGuid(), l.SlotNo, product.Id, product.Name, l.PortionId,
                l.PortionId is { } pid ? product.Portions.FirstOrDefault(p => p.Id == pid)?.Name : null, l.Quantity,
                l.ModifierIds, names, l.Note, unit, Math.Round(unit * l.Quantity, 2, MidpointRounding.AwayFromZero), l.FromSetMenu);
        }).OrderBy(l => l.SlotNo ?? int.MaxValue).ToList();

    // ---------- promotions: the glue around the demo engine (runPromotions in DemoPosApi.PromotionEngine.cs) ----------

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
        var coupon = _coupons.FirstOrDefault(c => c.Code == code.Trim().ToUpperInvariant());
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
            return new PreviewLineDto(l.Id, _products.GetValueOrDefault(l.ProductId!.Value)?.Name ?? string.Empty, l.Qty, l.Price,
                gross, discount, gross - discount, promo?.Label ?? string.Empty, promo?.GiftQuantity ?? 0m);
        }).ToList();
        var subtotal = preview.Sum(l => l.Gross);
        var receipt = string.Join(Environment.NewLine, result.Applied.Select(a => $"{a.Label ?? a.Name} -{Money.Format(a.Amount)}"));
        return new PromotionPreviewDto(subtotal, result.TotalDiscount, subtotal - result.TotalDiscount, preview, result.Applied,
            result.Hints, Array.Empty<GiftSuggestionDto>(), receipt);
    }

    // ---------- purchase drafts and suggestions: DemoPosApi.PurchaseInsights.cs, .PurchaseDrafts.cs ----------

    internal sealed partial class DemoPurchaseDraft
    {
        /// <summary>When the draft was sent to and received from the supplier.</summary>
        public DateTimeOffset? SentAt, ReceivedAt;
        /// <summary>Cancel reason, the slip number and the posted purchase document.</summary>
        public string CancelReason;
        public string SlipNo = string.Empty;
        public Guid? PostedWarehouseId;
        public string InvoiceNo;
        public Guid? PostedDocumentId;
        public DateTimeOffset? PostedAt;

    }

    /// <summary>No review-days override: the engine takes the item's purchase rhythm.</summary>
    private readonly int? _horizonDays = null;
    /// <summary>The consumption window a suggestion is based on, as the analysis screen's default.</summary>
    private readonly int _basisDays = 60;

    /// <summary>Applies a change to a draft and returns it (DemoPosApi.PurchaseDrafts.cs).</summary>
    private DemoPurchaseDraft ChangeDraft(Guid id, Action<DemoPurchaseDraft> change)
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
                var lead = g.Key.SupplierId is { } sid && _supplierLeadTimes.TryGetValue(sid, out var days) ? days : _defaultLeadTimeDays;
                return new PurchaseSupplierGroupDto(g.Key.SupplierId, g.Key.Name, lead, list.Count, net, gross, list);
            })
            .OrderBy(g => g.SupplierId is null).ThenBy(g => g.SupplierName, StringComparer.CurrentCulture).ToList();
        return new PurchaseSuggestionListDto(DateTimeOffset.Now, _today, warehouseId, horizonDays, groups.Sum(g => g.ItemCount),
            Money.Round(groups.Sum(g => g.EstimatedNetTotal)), Money.Round(groups.Sum(g => g.EstimatedGrossTotal)), groups);
    }

    // ---------- QR menu: the product card and the simulated statistics (DemoPosApi.QrMenu.cs, .QrMenuStats.cs) ----------

    internal sealed partial class QrTableRequestRec
    {
        /// <summary>The reason given when the request was rejected.</summary>
        public string RejectReason;
    }

    /// <summary>A menu product as the QR menu shows it: the menu's price and text with the QR details saved for it.</summary>
    private QrMenuProductDto BuildQrProduct(Guid productId)
    {
        var p = _products.GetValueOrDefault(productId)
            ?? throw Err(U.Err_NotFound, U.Err_NotFound, System.Net.HttpStatusCode.NotFound);
        var r = _qrMenuProducts.GetValueOrDefault(productId);
        var hasImage = _qrMenuImages.ContainsKey(productId);
        return new QrMenuProductDto
        {
            ProductId = p.Id,
            Name = p.Name,
            CategoryName = _categories.GetValueOrDefault(p.CategoryId)?.Name,
            Price = PriceOf(p),
            Description = p.Description,
            NameEn = r?.NameEn,
            DescriptionEn = r?.DescriptionEn,
            Ingredients = r?.Ingredients,
            IngredientsEn = r?.IngredientsEn,
            Allergens = r?.Allergens ?? [],
            DietTags = r?.DietTags ?? [],
            Calories = r?.Calories,
            Protein = r?.Protein,
            Carbs = r?.Carbs,
            Fat = r?.Fat,
            ServingGrams = r?.ServingGrams,
            SoldOut = p.SoldOutAt is not null || r?.SoldOut == true,
            Hidden = r?.Hidden ?? false,
            Featured = r?.Featured ?? false,
            ImageState = hasImage ? (QrCloudOnline ? QrMenuImageState.Uploaded : QrMenuImageState.Failed) : QrMenuImageState.None,
            ImageUrl = hasImage ? $"/api/v1/public/media/products/{productId}/urun.jpg" : null,
        };
    }

    /// <summary>The statistics cover the listed products of the shown categories.</summary>
    private bool IsQrStatsProduct(ProductDto p, IReadOnlyList<CategoryDto> cats) => cats.Any(c => c.Id == p.CategoryId) && Listed(p);

    /// <summary>
    /// The demo's QR traffic for a product over the days and hours asked: views, clicks and sales
    /// drawn steadily from the product id (Stable), so the same query shows the same figures.
    /// </summary>
    private (ProductDto Product, int Views, int Clicks, decimal Sold, decimal UnitProfit) QrStatsFigures(ProductDto p, int days, decimal hourShare)
    {
        var seed = Stable(p.Id);
        var views = (int)Math.Round((15 + seed % 40) * days * hourShare);
        var clicks = (int)Math.Round(views * (10 + seed % 30) / 100m);
        var sold = Math.Round(clicks * (20 + seed % 50) / 100m);
        var unitProfit = Math.Round(PriceOf(p) * (25 + seed % 40) / 100m, 2);
        return (p, views, clicks, sold, unitProfit);
    }

    private static MenuClass ClassOf(IReadOnlyDictionary<Guid, MenuClass> classes, Guid productId)
        => classes.TryGetValue(productId, out var c) ? c : MenuClass.Unknown;

    private static int SuggestionRank(IReadOnlyDictionary<Guid, MenuClass> classes,
        (ProductDto Product, int Views, int Clicks, decimal Sold, decimal UnitProfit) s) => MenuClassRank(ClassOf(classes, s.Product.Id));

    private static bool HasQrStatsRows(CategoryDto c, IReadOnlyList<QrMenuStatsProductRow> rows) => rows.Any(r => r.CategoryId == c.Id);

    private static QrMenuStatsCategoryRow ToQrStatsCategoryRow(CategoryDto c, IReadOnlyList<QrMenuStatsProductRow> rows,
        IReadOnlyDictionary<Guid, MenuClass> classes)
    {
        var mine = rows.Where(r => r.CategoryId == c.Id).ToList();
        var views = mine.Sum(r => r.Views);
        var clicks = mine.Sum(r => r.Clicks);
        return new QrMenuStatsCategoryRow(c.Id, c.Name, c.SortOrder, views, clicks,
            views == 0 ? 0m : Math.Round(clicks * 100m / views, 1), mine.Sum(r => r.SoldQuantity), mine.Sum(r => r.NetSales));
    }

    // ---------- support, licence store, trial and setup, availability, owner app, updates (DemoPosApi.SupportAndTrial.cs, .StoreAndUpdates.cs) ----------

    /// <summary>Remote support sessions, newest first.</summary>
    private readonly List<RemoteSupportSessionDto> _remoteSupportSessions = new();
    /// <summary>How many day-start reopenings changed products.</summary>
    private int _dayStartReopens;
    /// <summary>Owner app links of the restaurant; the demo starts with none.</summary>
    private readonly List<InsightsLinkedOwnerDto> _ownerLinks = new();

    /// <summary>The texts of these answers: plain keys looked up like the other demo texts.</summary>
    private static class SupportTexts
    {
        public static string OtpSent => R(nameof(OtpSent));
        public static string LicenseChecked => R(nameof(LicenseChecked));
        public static string RenewalTitle => R(nameof(RenewalTitle));
        public static string OwnerAppNotLicensed => R(nameof(OwnerAppNotLicensed));
        public static string RelayOnline => R(nameof(RelayOnline));
    }

    /// <summary>The till's health as support sees it: the demo runs healthy, nothing sent yet.</summary>
    private SupportHealthDto GetSupportHealth()
    {
        A(Permission.ManageSettings, null, false);
        return new SupportHealthDto
        {
            Level = HealthLevel.Green,
            Report = new HealthReportDto { At = DateTimeOffset.Now, ServerVersion = _productVersion, DesktopVersion = _productVersion },
        };
    }

    /// <summary>The support bundle: the health report as a JSON file.</summary>
    private (byte[], string) GetSupportBundle()
    {
        var health = GetSupportHealth();
        return (System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(health),
            $"support-{DateTimeOffset.Now:yyyyMMdd-HHmmss}.json");
    }

    private IReadOnlyList<RemoteSupportSessionDto> GetRemoteSupportSessions()
    {
        A(Permission.ManageSettings, null, false);
        return _remoteSupportSessions.Select(CopySession).ToList();
    }

    /// <summary>Starts a trial phone check: a new challenge that StartTrialAsync must answer with the code.</summary>
    private TrialOtpResultDto Bx()
    {
        Gate();
        yrt = Guid.NewGuid();
        return new TrialOtpResultDto(true, 300, 60, SupportTexts.OtpSent, yrt);
    }

    /// <summary>Starts a setup claim: a new claim id that VerifySetupClaimAsync must answer with the code.</summary>
    private SetupClaimOtpResultDto BY()
    {
        Gate();
        yrz = Guid.NewGuid();
        return new SetupClaimOtpResultDto(yrz, 300, 60, SupportTexts.OtpSent);
    }

    /// <summary>A licence check applies a completed payment, if any, and reports the licence.</summary>
    private LicenseCheckResultDto By()
    {
        var refreshed = ApplyPendingPayment();
        return new LicenseCheckResultDto(BuildLicenseSummary(), refreshed, SupportTexts.LicenseChecked);
    }

    /// <summary>The module store: every module with its price; a licensed one is enabled, a priced one can be bought outside a trial.</summary>
    private StoreModulesDto BZ()
    {
        var modules = Enum.GetValues<LicensedModule>().Select(m =>
        {
            var enabled = ymv.Modules.Any(x => x.Module == m);
            var price = ModulePrice(m);
            return new StoreModuleDto(m, ModuleLabel(m), null, price, baa.gaz.TM(), enabled, !enabled && price is not null && !ymv.IsTrial,
                price is { } p ? Math.Round(p * 1.2m, 2) : null);
        }).ToList();
        return new StoreModulesDto(modules, true, ymv.IsTrial, ymv.IsTrial ? PurchaseUrl : null, null);
    }

    /// <summary>A renewal quote for another year, as the upgrade quote is built.</summary>
    private StoreQuoteDto Bz()
    {
        if (!MembershipLocked) A(Permission.ManageSettings, null, false);
        CommercialLicenseAvailable();
        var from = ymv.ExpiresAt is { } end && end > DateTime.UtcNow ? end : DateTime.UtcNow;
        return LastQuote = new StoreQuoteDto(StoreQuoteKind.LicenseUpgrade, null, null, SupportTexts.RenewalTitle, 12500m,
            baa.gaz.TM(), from.AddYears(1), baa.gaz.BlW(),
            baa.gaz.aXO() + Guid.NewGuid().ToString(baa.gaz.VK()).Substring(0, 8), DateTime.UtcNow.AddMinutes(15));
    }

    /// <summary>The notification counts: the extra items the demo was given, all actionable.</summary>
    private NotificationSummaryDto GetNotificationSummary()
    {
        NotificationSummaryRequests++;
        if (!NotificationSummaryAvailable)
            throw ApiException.ServerUpdateRequired(baa.gaz.aZj(), HttpStatusCode.NotFound);
        return new NotificationSummaryDto(_notificationSummaryExtra.ToList(), _notificationSummaryExtra.Sum(x => x.Count), DateTimeOffset.Now);
    }

    /// <summary>The products' availability, sold-out ones first.</summary>
    private ProductAvailabilityOverviewDto GetProductAvailability()
    {
        if (!ProductAvailabilityAvailable)
            throw ApiException.ServerUpdateRequired(baa.gaz.aZj(), HttpStatusCode.NotFound);
        var items = _products.Values.Where(p => p.IsActive)
            .OrderByDescending(p => p.SoldOutAt is not null).ThenBy(p => p.Name)
            .Select(p => new ProductAvailabilityItemDto(p.Id, p.Name, p.SoldOutAt is not null, p.SoldOutAt, p.SoldOutBy,
                p.SoldOutSource, p.AvailabilityChangedAt, Array.Empty<ChannelAvailabilityStatusDto>()))
            .ToList();
        return new ProductAvailabilityOverviewDto(DateTimeOffset.Now, _today, AutoReopenAtDayStart, SupportTexts.RelayOnline, items);
    }

    /// <summary>The owner app link: on with the owner app module; the demo sends nothing, so no day waits.</summary>
    private OwnerLinkStatusDto bB()
    {
        var enabled = HasModule(LicensedModule.OwnerApp);
        return new OwnerLinkStatusDto(enabled, enabled ? null : SupportTexts.OwnerAppNotLicensed, enabled, null, null, null,
            null, null, Array.Empty<DateOnly>());
    }

    private IReadOnlyList<InsightsLinkedOwnerDto> GetOwnerLinks()
    {
        A(Permission.ManageSettings, null, false);
        return _ownerLinks.ToList();
    }

    private UpdateStatusDto GetUpdateStatus() => _updateStatus;

    /// <summary>Install now: the request is recorded and the install starts.</summary>
    private UpdateStatusDto InstallUpdateNow()
    {
        A(Permission.ManageSettings, null, false);
        return _updateStatus = _updateStatus with { State = UpdateState.Installing, InstallNowRequested = true, DeferredUntil = null };
    }

    /// <summary>Tonight: the install is deferred to the coming 03:00.</summary>
    private UpdateStatusDto ScheduleUpdateTonight()
    {
        A(Permission.ManageSettings, null, false);
        var tonight = new DateTimeOffset(DateTime.Today.AddDays(1).AddHours(3));
        return _updateStatus = _updateStatus with { State = UpdateState.Deferred, DeferredUntil = tonight, InstallNowRequested = false };
    }

    /// <summary>A check: the demo finds nothing newer than the version it runs.</summary>
    private UpdateStatusDto CheckUpdateNow() => _updateStatus = _updateStatus with { LastCheckAt = DateTimeOffset.Now, LastError = null };

    private static ProductAvailabilityDto AvailabilityOf(ProductDto p, bool changed)
        => new(p.Id, p.SoldOutAt is not null, p.SoldOutAt, p.SoldOutBy, p.SoldOutSource, p.AvailabilityChangedAt ?? DateTimeOffset.Now, changed);

    // ---------- the sample orders of SeedDemoOrders (DemoPosApi.SupportAndTrial.cs) ----------

    /// <summary>A seeded table by its name.</summary>
    private DemoTable SampleTable(string name) => _tables.Values.First(t => t.Name == name);

    /// <summary>
    /// A sample order opened the given minutes ago by the user, on the table (a takeaway order
    /// without one), with the named products sent to the kitchen.
    /// </summary>
    private DemoOrder SampleOrder(DemoTable? table, DemoUser by, int minutesAgo, int guests, (string Product, decimal Quantity)[] items)
    {
        var at = DateTimeOffset.Now.AddMinutes(-minutesAgo);
        var order = new DemoOrder
        {
            Id = Guid.NewGuid(),
            Number = ++_lastOrderNumber,
            BusinessDate = _today,
            Type = table is null ? OrderType.TakeAway : OrderType.DineIn,
            Status = OrderStatus.Open,
            TableId = table?.Id,
            TableName = table?.Name,
            GuestCount = guests,
            CreatedById = by.Id,
            CreatedByName = by.Name,
            CreatedAt = at,
            UpdatedAt = at,
        };
        foreach (var (name, quantity) in items)
        {
            var product = _products.Values.First(p => p.Name == name);
            order.Lines.Add(new DemoOrderLine
            {
                Id = Guid.NewGuid(),
                Product = product,
                Quantity = quantity,
                UnitPrice = product.Price,
                Status = LineStatus.SentToKitchen,
                AddedAt = at,
                SentAt = at,
                AddedBy = by.Name,
            });
        }
        _orders[order.Id] = order;
        return order;
    }

    // ---------- floor and backup reads (DemoPosApi.Readers.cs) ----------

    /// <summary>The last backup integrity check; the demo's backups start sound.</summary>
    private BackupIntegrityDto? DemoIntegrity { get; set; } = new(false, null, null, null, Array.Empty<string>(), null);

    /// <summary>A table on the floor plan carries the reservation that holds it now.</summary>
    private TableDto WithReservation(TableDto t)
    {
        var r = AktywnaRezerwacjaStolika(t.Id);
        return r is null ? t : t with
        {
            Reservation = new TableReservationDto(r.Id, r.GuestName, r.StartsAt, r.PartySize,
                ReservationTiming.NoShowAfter(r.StartsAt, _reservationSettings.NoShowGraceMinutes), t.CurrentOrderId is not null,
                _preOrders.GetValueOrDefault(r.Id)?.Lines is { Count: > 0 }),
        };
    }

    // ---------- counter top-ups, notifications, branches (DemoPosApi.SeedHelpers.cs, .CreateCounterTopUp.cs, .ProductsAndStatements.cs, .CatalogMenu.cs) ----------

    /// <summary>The lock reason texts the counter top-up compares against.</summary>
    private static class LoyaltyCounterLockReason
    {
        public static string DailyCapReached => R(nameof(DailyCapReached));
    }

    /// <summary>A notification joins the notification summary's items (NotificationSummaryExtra).</summary>
    private void PushNotification(string kind, string title, string detail)
        => _notificationSummaryExtra.Add(new NotificationCountDto(kind, 1, "info", DateTimeOffset.Now, $"{title} {detail}".Trim()));

    /// <summary>The branch profile exists from the seed on; a missing one is made as the seed makes it.</summary>
    private void EnsureDefaultBranch()
        => _branchProfile ??= new BranchProfileDto(DemoData.DemoBranchCode, DemoData.DemoBranchName, DemoData.DemoSourceBranchName, DemoTenantId,
            null, 0, null, null, null, null, true);

    /// <summary>An order counts as cancelled in the branch report once it has a fiscal cancellation.</summary>
    private FiscalCancellationDto? CancellationOf(DemoOrder o) => _fiscalCancellations.LastOrDefault(c => c.OrderId == o.Id);

    /// <summary>An outgoing transfer as the branch report lists it, valued at the lines' cost.</summary>
    private static BranchTransferSummary ToTransferSummary(DemoStockDocument d) => new()
    {
        DocumentCode = d.Code,
        ToBranchCode = d.CounterpartyBranchCode ?? string.Empty,
        ExternalReference = d.ExternalReference,
        CostTotal = Money.Round(d.Lines.Sum(l => l.BaseQty * l.UnitCost)),
        LineCount = d.Lines.Count,
    };
}
