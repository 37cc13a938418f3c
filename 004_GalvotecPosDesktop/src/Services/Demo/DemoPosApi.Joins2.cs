using System.Net;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.CustomerDisplay;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Import;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.MultiBranch;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Contracts.Settings;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.Services.Demo;

// More names of one job (see DemoPosApi.Joins.cs), for the later pieces: each forwards to the
// piece that does the job, named beside it.
public sealed partial class DemoPosApi
{
    // ---------- orders and payments: DemoPosApi.LoginAndMenu.cs, .Fiscal.cs, .OrderTotals.cs, DepositTransfer ----------
    private CalcResult Depozito(DemoOrder o) => Calc(o);                                   // DemoPosApi.OrderTotals.cs
    private decimal LinesSum(DemoOrder o, IEnumerable<LineSelectionDto> lines) => ProRataForLines(o, lines); // DemoPosApi.OrderTotals.cs
    private (Guid PreOrderId, PreOrderDepositDto Deposit, decimal Pending)? OrderDepo(DemoOrder o) => FirstDepositReservation(o);
    private static void Document(DemoOrder o, FiscalDocumentRequest r) => ApplyFiscalDocument(o, r); // DemoPosApi.Fiscal.cs
    /// <summary>Closes a paid order and issues its receipt (CloseOrder in DemoPosApi.Fiscal.cs).</summary>
    private void Bildir(DemoOrder o, string? receiptNo) => CloseOrder(o, receiptNo);
    /// <summary>Payments and bills are taken by a signed-in user only.</summary>
    private DemoUser CardPilotState() => CurrentUser();
    private void EnsureOpenSession() => CurrentUser();

    // ---------- reservations and pre-orders: DemoPosApi.ImportAnalysis.cs, .Reservations.cs ----------
    private Dictionary<Guid, ReservationState> _stanyRezerwacji => _reservations;
    private Dictionary<Guid, DemoTable> _stoliki => _tables;
    private Dictionary<Guid, ReservationPreOrderDto> _preOrdery => _preOrders;
    private DateOnly _serwerDzis => _today;
    private Task<T> Wykonaj<T>(Func<T> work) => Run(work);
    private DemoUser? WymagajUprawnienia(Permission permission, string? approvalPin, bool requiresApproval)
        => GetUser(permission, approvalPin, requiresApproval);                            // DemoPosApi.LoginAndMenu.cs
    private DemoUser BiezacyUzytkownik() => CurrentUser();
    private ReservationDto ToReservationDto(ReservationState r) => DoDto(r);                 // DemoPosApi.ImportAnalysis.cs
    private ReservationState? ActiveReservationOnTable(Guid tableId) => AktywnaRezerwacjaStolika(tableId); // DemoPosApi.ImportAnalysis.cs
    private bool HasOpenPreOrder(ReservationState r) => CzekaNaPrzeniesienie(_preOrders.GetValueOrDefault(r.Id)); // DemoPosApi.ImportAnalysis.cs
    private static bool IsTransferable(ReservationPreOrderDto? p) => CzekaNaPrzeniesienie(p);
    private static bool IsUntransferred(ReservationPreOrderDto? p) => CzekaNaPrzeniesienie(p);
    private IReadOnlyList<UntransferredPreOrderDto> DoNieprzeniesionych(IEnumerable<ReservationState> r) => ToPendingPreOrders(r); // DemoPosApi.Reservations.cs
    private void MasaGuncellendi(Guid tableId) => RaiseTableChanged(tableId);              // DemoPosApi.LoginAndMenu.cs

    // ---------- fiscal jobs and imports: DemoPosApi.Fiscal.cs, .ImportAnalysis.cs ----------

    // ---------- fiscal cancellations and returns: DemoPosApi.FiscalCancel.cs, .FiscalCancellations.cs, .FiscalJobs.cs, .Helpers.cs ----------
    private DemoUser CurrentStaff() => CurrentUser();
    /// <summary>The reasons a cancellation needs the owner's approval (GetCancelApprovalReasons in DemoPosApi.FiscalCancellations.cs).</summary>
    private List<string> PendingCustomerReversals(DemoOrder order, DemoUser cashier) => GetCancelApprovalReasons(order, cashier);
    /// <summary>A payment in flight is the order's queued fiscal job; aborting it expires the job (DemoPosApi.FiscalJobs.cs).</summary>
    private bool TryAbortFiscalPayment(Guid orderId) => ExpireFiscalJob(orderId);
    private static void SetFiscalSaleKey(DemoOrder order, string? saleKey) => order.FiscalSaleKey = saleKey;
    private static decimal PaidBy(PaymentType type, ref ReturnCheckOrder state) => PaidBy(type, state.o);   // DemoPosApi.Helpers.cs

    // ---------- returns, PIN recovery and pre-orders: DemoPosApi.FiscalCancellations.cs, .ReturnsAndPinRecovery.cs ----------
    /// <summary>
    /// The three-argument check of .Payments.cs and .ReturnsAndPinRecovery.cs: the flag asks for a manager's approval (the PIN is
    /// checked and the approver returned), as GetUser in DemoPosApi.LoginAndMenu.cs does.
    /// </summary>
    private DemoUser? Authorize(Permission permission, string? approvalPin, bool countForErrors)
        => GetUser(permission, approvalPin, countForErrors);
    private List<ReturnableLineDto> ReturnableLines(DemoOrder order) => GetReturnableLines(order); // DemoPosApi.FiscalCancellations.cs
    /// <summary>Users who may sign in (and be picked for a PIN recovery) are the active ones.</summary>
    private static bool ActiveLogin(DemoUser u) => u.IsActive;

    // ---------- product bulk changes: DemoPosApi.ProductBulk.cs ----------
    /// <summary>The product goes back to inheriting its category's stations.</summary>
    private static ProductDto StripStations(ProductDto p) => p with { KitchenStation = null!, ExtraStations = null! };
    private static decimal AdjustPrice(decimal price, ProductBulkRequest r) => MenuPriceMath.Apply(price, r.Percent, r.RoundTo);
    /// <summary>A tax rate as the bulk list shows it, e.g. "%10".</summary>
    private static string Oran(decimal ratePercent) => "%" + ratePercent.ToString("0.##", TurkishCulture);

    // ---------- promotions: DemoPosApi.ProductBulk.cs, .Promotions.cs, .OrderPromotions.cs, .PromotionEngine.cs, .Helpers.cs ----------
    private PromotionRow Lookup(Guid id) => RequiredEnvironment(id);                       // DemoPosApi.ProductBulk.cs
    private static bool DayApplies(DateOnly day, PromotionScheduleDto schedule) => WindowMatches(day, schedule); // DemoPosApi.Helpers.cs
    private IEnumerable<PromotionDto> GetPromotions() => Store().Select(Project);           // DemoPosApi.Promotions.cs
    private void RefreshPromotions() => Environments();                                      // DemoPosApi.ProductBulk.cs
    private OrderDto BuildOrderSnapshot(DemoOrder order) => ToDto(order);                    // DemoPosApi.OrderTotals.cs

    // ---------- purchase drafts: DemoPosApi.StockCore.cs, .PurchaseInsights.cs ----------

    // ---------- QR menu, QR table requests and availability: DemoPosApi.OrderTotals.cs, .PurchaseDrafts.cs, .QrMenuStats.cs, .StoreAndUpdates.cs ----------
    private QrMenuCategoryDto BuildQrCategory(Guid categoryId) => ToQrCategory(categoryId); // DemoPosApi.QrMenuStats.cs
    private QrMenuStatusDto QrStatus() => CreateQrMenuStatus();                              // DemoPosApi.PurchaseDrafts.cs
    private static QrTableRequestDto ToQrRequestDto(QrTableRequestRec r) => ToDto(r);       // DemoPosApi.QrMenuStats.cs
    private static bool IsQrRequestOpen(QrTableRequestRec r) => IsOpen(r);                  // DemoPosApi.QrMenuStats.cs
    /// <summary>Marks a product sold out or back (Availability in DemoPosApi.StoreAndUpdates.cs); the text names where the change came from.</summary>
    private ProductDto MarkAvailability(ProductDto product, bool soldOut, string by, string source)
        => Availability(product, soldOut, by, NextAvailabilityStamp());
    private PurchaseAssistantSettingsDto BuildAssistantSettings() => CreatePurchaseAssistantSettings(); // DemoPosApi.PurchaseDrafts.cs
    private CalcResult BuildBill(DemoOrder o) => Calc(o);                                    // DemoPosApi.OrderTotals.cs
    /// <summary>The promotion designer's lists are for those who may manage promotions (DemoPosApi.ProductBulk.cs).</summary>
    private void EnsurePromotionWallClock() => RequirePromotionCatalog();

    // ---------- licence, setup, day close: DemoPosApi.DayClose.cs, .Printing.cs, .StoreAndUpdates.cs, Backup ----------
    private static LicenseStatusDto A(LicenseStateCode state, bool isRestricted, bool isOperational, int graceDays)
        => Status(state, isRestricted, isOperational, graceDays);                           // DemoPosApi.Printing.cs
    private LicenseStatusDto A(LicenseStatusDto status) => WithDemoModules(status);         // DemoPosApi.Printing.cs
    /// <summary>The setup flows share the trial flows' guard (Gate in DemoPosApi.StoreAndUpdates.cs).</summary>
    private void aa() => Gate();
    /// <summary>A sale is a closed order.</summary>
    private static bool IsSale(DemoOrder o) => o.Status == OrderStatus.Closed;

    // ---------- floor, display, branches, fiscal and licence reads: DemoPosApi.FloorAndCupLabels.cs, .Fiscal.cs, .BranchProfile.cs, .Readers.cs ----------
    /// <summary>Costs and margins show to those who manage stock and see reports, with the inventory module (as the server's HasCostAccess).</summary>
    private bool N() => _roles[CurrentUser().RoleId].Permissions is var p && p.Contains(Permission.StockManage)
        && p.Contains(Permission.ViewReports) && HasModule(LicensedModule.Inventory);
    /// <summary>A licence refresh cannot reach the licence cloud while it is offline (TrialOffline, DemoPosApi.SupportAndTrial.cs).</summary>
    private bool z() => TrialOffline;

    // ---------- stock reports, counter top-ups, menu, accounts, delivery, branches: .Connections.cs, .FloorAndCupLabels.cs, .DeliveryAndLoyalty.cs, .StockItems.cs, .SupplierPayments.cs, .BranchProfile.cs, .OrderTotals.cs, .Readers.cs ----------
    private void RequireInventoryAccess(bool reports) => EnsureInventoryAccess();            // DemoPosApi.Readers.cs
    private Dictionary<Guid, decimal> RecipeComponents(ProductDto product, Guid? portionId, IEnumerable<Guid> modifierIds, decimal quantity)
        => ComputeConsumption(product, portionId, modifierIds, quantity);                    // DemoPosApi.StockItems.cs
    /// <summary>The loyalty member of a QR code: name, card and balance (DemoCard in DemoPosApi.DeliveryAndLoyalty.cs).</summary>
    private static (string Name, string Card, decimal Balance) LoyaltyMember(string qrToken)
    {
        var (card, name, balance) = DemoCard(qrToken);
        return (name, card, balance);
    }
    /// <summary>Menu changes need an operational licence (RequireDemoOperational in DemoPosApi.Printing.cs).</summary>
    private void EnsureMenuEditable() => RequireDemoOperational();
    private void EnsureInitialized() => CurrentUser();
    private Dictionary<Guid, TaxRateDto> taxRates => _taxRates;
    private Dictionary<Guid, DemoTable> tables => _tables;
    private List<AccountEntryRecord> accountEntries => _accountEntries;
    private DeliveryAutoAcceptDto deliverySettings => _deliverySettings;
    private static StockCoverRowDto ToStockCoverRow(PurchaseSuggestionLineDto line, DateOnly today) => StockCoverRow(line, today); // DemoPosApi.ExecReports.cs
    private BranchProfileDto _tenant { get => _branchProfile; set => _branchProfile = value; }
    private string ProductName(Guid productId) => _products.GetValueOrDefault(productId)?.Name ?? string.Empty;
}
