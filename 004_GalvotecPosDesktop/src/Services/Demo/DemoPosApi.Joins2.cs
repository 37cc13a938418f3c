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

// More names of one job (see DemoPosApi.Joins.cs), for pieces .30 to .58: each forwards to the
// piece that does the job, named beside it.
public sealed partial class DemoPosApi
{
    // ---------- orders and payments: DemoPosApi.10.cs, .14.cs, .28.cs, DepositTransfer ----------
    private CalcResult Depozito(DemoOrder o) => Calc(o);                                   // DemoPosApi.28.cs
    private decimal LinesSum(DemoOrder o, IEnumerable<LineSelectionDto> lines) => ProRataForLines(o, lines); // DemoPosApi.28.cs
    private (Guid PreOrderId, PreOrderDepositDto Deposit, decimal Pending)? OrderDepo(DemoOrder o) => FirstDepositReservation(o);
    private static void Document(DemoOrder o, FiscalDocumentRequest r) => ApplyFiscalDocument(o, r); // DemoPosApi.14.cs
    /// <summary>Closes a paid order and issues its receipt (CloseOrder in DemoPosApi.14.cs).</summary>
    private void Bildir(DemoOrder o, string? receiptNo) => CloseOrder(o, receiptNo);
    private void a(DemoOrder o, string? receiptNo) => CloseOrder(o, receiptNo);
    /// <summary>Payments and bills are taken by a signed-in user only.</summary>
    private DemoUser CardPilotState() => CurrentUser();
    private void EnsureOpenSession() => CurrentUser();

    // ---------- reservations and pre-orders: DemoPosApi.43.cs, .44.cs ----------
    private Dictionary<Guid, ReservationState> _stanyRezerwacji => yqz;
    private Dictionary<Guid, DemoTable> _stoliki => yrj;
    private Dictionary<Guid, ReservationPreOrderDto> _preOrdery => ypl;
    private DateOnly _serwerDzis => ykq;
    private Task<T> Wykonaj<T>(Func<T> work) => Run(work);
    private DemoUser? WymagajUprawnienia(Permission permission, string? approvalPin, bool requiresApproval)
        => GetUser(permission, approvalPin, requiresApproval);                            // DemoPosApi.10.cs
    private DemoUser BiezacyUzytkownik() => CurrentUser();
    private ReservationDto ToReservationDto(ReservationState r) => DoDto(r);                 // DemoPosApi.43.cs
    private ReservationState? ActiveReservationOnTable(Guid tableId) => AktywnaRezerwacjaStolika(tableId); // DemoPosApi.43.cs
    private bool HasOpenPreOrder(ReservationState r) => CzekaNaPrzeniesienie(ypl.GetValueOrDefault(r.Id)); // DemoPosApi.43.cs
    private static bool IsTransferable(ReservationPreOrderDto? p) => CzekaNaPrzeniesienie(p);
    private static bool IsUntransferred(ReservationPreOrderDto? p) => CzekaNaPrzeniesienie(p);
    private IReadOnlyList<UntransferredPreOrderDto> DoNieprzeniesionych(IEnumerable<ReservationState> r) => ToPendingPreOrders(r); // DemoPosApi.44.cs
    private void MasaGuncellendi(Guid tableId) => RaiseTableChanged(tableId);              // DemoPosApi.10.cs

    // ---------- fiscal jobs and imports: DemoPosApi.14.cs, .43.cs ----------
    private (string? error, string? message) A(PaymentType type) => SimulateFiscalScenario(type); // DemoPosApi.14.cs
    private (ImportPreviewDto Podglad, List<Action> Zastosuj) A(ImportKind kind, ImportFileRequest file) => Analizuj(kind, file); // DemoPosApi.43.cs

    // ---------- fiscal cancellations and returns: DemoPosApi.31.cs, .32.cs, .42.cs, .50.cs ----------
    private DemoUser CurrentStaff() => CurrentUser();
    /// <summary>The reasons a cancellation needs the owner's approval (GetCancelApprovalReasons in DemoPosApi.32.cs).</summary>
    private List<string> PendingCustomerReversals(DemoOrder order, DemoUser cashier) => GetCancelApprovalReasons(order, cashier);
    /// <summary>A payment in flight is the order's queued fiscal job; aborting it expires the job (DemoPosApi.42.cs).</summary>
    private bool TryAbortFiscalPayment(Guid orderId) => ExpireFiscalJob(orderId);
    private static void SetFiscalSaleKey(DemoOrder order, string? saleKey) => order.FiscalSaleKey = saleKey;
    private static string h(string? text) => NormalizeToken(text);                        // DemoPosApi.50.cs
    private static decimal A(PaymentType type, ref fij state) => PaidBy(type, state.o);   // DemoPosApi.50.cs

    // ---------- returns, PIN recovery and pre-orders: DemoPosApi.32.cs, .33.cs ----------
    /// <summary>
    /// The three-argument check of .30 and .33: the flag asks for a manager's approval (the PIN is
    /// checked and the approver returned), as GetUser in DemoPosApi.10.cs does.
    /// </summary>
    private DemoUser? Authorize(Permission permission, string? approvalPin, bool countForErrors)
        => GetUser(permission, approvalPin, countForErrors);
    private List<ReturnableLineDto> ReturnableLines(DemoOrder order) => GetReturnableLines(order); // DemoPosApi.32.cs
    private Dictionary<Guid, ReservationState> _reservations => yqz;
    /// <summary>Users who may sign in (and be picked for a PIN recovery) are the active ones.</summary>
    private static bool ActiveLogin(DemoUser u) => u.IsActive;

    // ---------- product bulk changes: DemoPosApi.34.cs ----------
    /// <summary>The product goes back to inheriting its category's stations.</summary>
    private static ProductDto StripStations(ProductDto p) => p with { KitchenStation = null!, ExtraStations = null! };
    private static decimal AdjustPrice(decimal price, ProductBulkRequest r) => MenuPriceMath.Apply(price, r.Percent, r.RoundTo);
    /// <summary>A tax rate as the bulk list shows it, e.g. "%10".</summary>
    private static string Oran(decimal ratePercent) => "%" + ratePercent.ToString("0.##", ylt);

    // ---------- promotions: DemoPosApi.34.cs to .37.cs, .50.cs ----------
    private PromotionRow Lookup(Guid id) => RequiredEnvironment(id);                       // DemoPosApi.34.cs
    private static bool DayApplies(DateOnly day, PromotionScheduleDto schedule) => WindowMatches(day, schedule); // DemoPosApi.50.cs
    private IEnumerable<PromotionDto> GetPromotions() => Store().Select(Project);           // DemoPosApi.35.cs
    private void RefreshPromotions() => Environments();                                      // DemoPosApi.34.cs
    private OrderDto BuildOrderSnapshot(DemoOrder order) => ToDto(order);                    // DemoPosApi.28.cs

    // ---------- purchase drafts: DemoPosApi.18.cs, .38.cs ----------
    private WarehouseDto d(Guid warehouseId) => Wh(warehouseId);                             // DemoPosApi.18.cs
    private elc h(Guid draftId) => Draft(draftId);                                           // DemoPosApi.38.cs
    private PurchaseDraftDto A(elc draft) => Dto(draft);                                     // DemoPosApi.38.cs
    private PurchaseDraftLineDto A(int lineNo, PurchaseDraftLineRequest r) => Line(lineNo, r); // DemoPosApi.38.cs
    private DemoUser? A(Permission permission, string? approvalPin, bool inventory, bool allowDeviceWithoutUser)
        => RequirePermission(permission, approvalPin, inventory, allowDeviceWithoutUser);   // DemoPosApi.Plumbing.cs

    // ---------- QR menu, QR table requests and availability: DemoPosApi.28.cs, .39.cs, .41.cs, .47.cs ----------
    private QrMenuProductDto I(Guid productId) => BuildQrProduct(productId);                 // DemoPosApi.Models2.cs
    private QrMenuCategoryDto i(Guid categoryId) => ToQrCategory(categoryId);               // DemoPosApi.41.cs
    private QrMenuCategoryDto BuildQrCategory(Guid categoryId) => ToQrCategory(categoryId); // DemoPosApi.41.cs
    private QrMenuStatusDto QrStatus() => CreateQrMenuStatus();                              // DemoPosApi.39.cs
    private static QrTableRequestDto B(QrTableRequestRec r) => ToDto(r);                    // DemoPosApi.41.cs
    private static QrTableRequestDto ToQrRequestDto(QrTableRequestRec r) => ToDto(r);       // DemoPosApi.41.cs
    private static bool IsQrRequestOpen(QrTableRequestRec r) => IsOpen(r);                  // DemoPosApi.41.cs
    private TableRequestEvent a(QrTableRequestRec r) => ToEvent(r);                          // DemoPosApi.41.cs
    private void A(QrTableRequestRec r, QrTableRequestStatus status, string? note) => SetStatus(r, status, note); // DemoPosApi.41.cs
    private DemoOrderLine A(AddLineRequest r, DemoUser server) => BuildLine(r, server);     // DemoPosApi.28.cs
    /// <summary>Marks a product sold out or back (Availability in DemoPosApi.47.cs); the text names where the change came from.</summary>
    private ProductDto A(ProductDto product, bool soldOut, string by, string source)
        => Availability(product, soldOut, by, NextAvailabilityStamp());
    private PurchaseAssistantSettingsDto BuildAssistantSettings() => CreatePurchaseAssistantSettings(); // DemoPosApi.39.cs
    private CalcResult BuildBill(DemoOrder o) => Calc(o);                                    // DemoPosApi.28.cs
    /// <summary>The promotion designer's lists are for those who may manage promotions (DemoPosApi.34.cs).</summary>
    private void EnsurePromotionWallClock() => RequirePromotionCatalog();

    // ---------- licence, setup, day close: DemoPosApi.3.cs, .15.cs, .47.cs, Backup ----------
    private static LicenseStatusDto A(LicenseStateCode state, bool isRestricted, bool isOperational, int graceDays)
        => Status(state, isRestricted, isOperational, graceDays);                           // DemoPosApi.15.cs
    private LicenseStatusDto A(LicenseStatusDto status) => WithDemoModules(status);         // DemoPosApi.15.cs
    /// <summary>The setup flows share the trial flows' guard (Gate in DemoPosApi.47.cs).</summary>
    private void aa() => Gate();
    private CashSessionDto A(DemoCashSession s, bool full) => ShapeSession(s, full);        // DemoPosApi.Backup.cs
    private bool a() => SupervisorCaps();                                                    // DemoPosApi.Backup.cs
    private AutoCloseResultDto c() => DemoTriggerAutoClose();                                // DemoPosApi.3.cs
    private DateOnly? a(DateOnly before) => FirstPendingDay(before);                         // DemoPosApi.3.cs
    private decimal? B() => LastClosedDrawer();                                              // DemoPosApi.3.cs
    /// <summary>A sale is a closed order.</summary>
    private static bool I(DemoOrder o) => o.Status == OrderStatus.Closed;

    // ---------- floor, display, branches, fiscal and licence reads: DemoPosApi.11.cs, .14.cs, .24.cs, .48.cs ----------
    private TableDto A(DemoTable t) => ToTableDto(t);                                        // DemoPosApi.11.cs
    private CustomerDisplayConfigDto K() => DemoDisplayConfig();                             // DemoPosApi.11.cs
    private void B(bool manage) => BmGate(manage);                                           // DemoPosApi.24.cs
    private MenuPackageImportResultDto A(ImportMenuPackageRequest r) => ImportPackage(r);    // DemoPosApi.24.cs
    private FiscalReportDto A(bool isZ, int no, IReadOnlyList<DemoOrder> orders) => BuildFiscalReport(isZ, no, orders); // DemoPosApi.14.cs
    private void W() => EnsureDeliveryPermission();                                          // DemoPosApi.48.cs
    /// <summary>Costs and margins show to those who manage stock and see reports, with the inventory module (as the server's HasCostAccess).</summary>
    private bool N() => yrl[CurrentUser().RoleId].Permissions is var p && p.Contains(Permission.StockManage)
        && p.Contains(Permission.ViewReports) && HasModule(LicensedModule.Inventory);
    /// <summary>A licence refresh cannot reach the licence cloud while it is offline (TrialOffline, DemoPosApi.46.cs).</summary>
    private bool z() => TrialOffline;

    // ---------- stock reports, counter top-ups, menu, accounts, delivery, branches: .7, .11, .17, .19, .22, .24, .28, .48 ----------
    private List<SupplierBalanceDto> Bal() => SupplierBalances();                            // DemoPosApi.22.cs
    private void RequireInventoryAccess(bool reports) => EnsureInventoryAccess();            // DemoPosApi.48.cs
    private Dictionary<Guid, decimal> RecipeComponents(ProductDto product, Guid? portionId, IEnumerable<Guid> modifierIds, decimal quantity)
        => ComputeConsumption(product, portionId, modifierIds, quantity);                    // DemoPosApi.19.cs
    private LoyaltyCounterTopUpSettingsDto I() => CurrentCounterTopUp();                      // DemoPosApi.7.cs
    private void b() => EnsureOpenSession();                                                 // DemoPosApi.Joins2.cs
    /// <summary>The loyalty member of a QR code: name, card and balance (DemoCard in DemoPosApi.17.cs).</summary>
    private static (string Name, string Card, decimal Balance) B(string qrToken)
    {
        var (card, name, balance) = DemoCard(qrToken);
        return (name, card, balance);
    }
    /// <summary>Menu changes need an operational licence (RequireDemoOperational in DemoPosApi.15.cs).</summary>
    private void EnsureMenuEditable() => RequireDemoOperational();
    private void EnsureInitialized() => CurrentUser();
    private Dictionary<Guid, TaxRateDto> taxRates => yre;
    private Dictionary<Guid, DemoTable> tables => yrj;
    private List<AccountEntryRecord> accountEntries => ylv;
    private DeliveryAutoAcceptDto deliverySettings => ymz;
    private static StockCoverRowDto ToStockCoverRow(PurchaseSuggestionLineDto line, DateOnly today) => StockCoverRow(line, today); // DemoPosApi.13.cs
    private BranchProfileDto _tenant { get => yoa; set => yoa = value; }
    private List<BusinessDayDto> _businessDays => yhz;
    private string ProductName(Guid productId) => yrg.GetValueOrDefault(productId)?.Name ?? string.Empty;
}
