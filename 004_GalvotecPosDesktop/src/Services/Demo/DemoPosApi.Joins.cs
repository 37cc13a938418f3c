using System.Net;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.MenuBoard;
using Galvotec.Pos.Contracts.MultiBranch;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Settings;
using Galvotec.Pos.Contracts.Users;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.Services.Demo;

// The pieces call one job under several names (FindOrder, Need, a(orderId), ...). Each name here
// forwards to the piece that does the job, named beside it, so every caller runs the same code.
public sealed partial class DemoPosApi
{
    // ---------- orders: GetOrder, EnsureEditable, RaiseOrderChanged in DemoPosApi.10.cs ----------
    private DemoOrder FindOrder(Guid id) => GetOrder(id);
    private DemoOrder RawOrder(Guid id) => GetOrder(id);
    private DemoOrder Need(Guid id) => GetOrder(id);
    private DemoOrder FindDemoOrder(Guid id) => GetOrder(id);
    private DemoOrder RequireOrder(Guid id) => GetOrder(id);
    private DemoOrder a(Guid orderId) => GetOrder(orderId);

    private void Editable(DemoOrder o) => EnsureEditable(o);
    private void EnsureOpen(DemoOrder o) => EnsureEditable(o);
    private void EnsureOrderEditable(DemoOrder o) => EnsureEditable(o);
    private void AssertEditable(DemoOrder o) => EnsureEditable(o);
    private void AssertActive(DemoOrder o) => EnsureEditable(o);
    private void EnsureModifiable(DemoOrder o) => EnsureEditable(o);

    /// <summary>An order is reached only by a signed-in user.</summary>
    private void CheckOrderAccess(DemoOrder o) => CurrentUser();

    private void Save(DemoOrder o, string reason) => RaiseOrderChanged(o, reason);
    private void Mutate(DemoOrder o) => RaiseOrderChanged(o, nameof(Mutate));
    private void IzIsle(DemoOrder o, string reason) => RaiseOrderChanged(o, reason);
    private void Log(DemoOrder o, string reason) => RaiseOrderChanged(o, reason);
    private void Snap(DemoOrder o, string reason) => RaiseOrderChanged(o, reason);
    private void AddOrderEvent(DemoOrder o, string reason) => RaiseOrderChanged(o, reason);
    private void MarkOrderChanged(DemoOrder o, string reason) => RaiseOrderChanged(o, reason);
    private void AddHistory(DemoOrder o, string reason) => RaiseOrderChanged(o, reason);
    private void AddAudit(DemoOrder o, string reason) => RaiseOrderChanged(o, reason);
    private void Audit(DemoOrder o, string reason) => RaiseOrderChanged(o, reason);
    private void A(DemoOrder o, string? reason) => RaiseOrderChanged(o, reason);

    // ---------- totals and the order view: Calc and ToDto in DemoPosApi.28.cs ----------
    private CalcResult b(DemoOrder o) => Calc(o);
    private CalcResult ComputeTotals(DemoOrder o) => Calc(o);
    private CalcResult Totals(DemoOrder o) => Calc(o);
    private CalcResult DemoOrderTotals(DemoOrder o) => Calc(o);
    private CalcResult Balance(DemoOrder o) => Calc(o);
    private OrderDto c(DemoOrder o) => ToDto(o);
    private OrderDto BuildOrderDto(DemoOrder o) => ToDto(o);
    private OrderDto OrderView(DemoOrder o) => ToDto(o);
    private OrderDto Map(DemoOrder o) => ToDto(o);
    private OrderDto Copy(DemoOrder o) => ToDto(o);
    private OrderDto MapDemoTicket(DemoOrder o) => ToDto(o);

    // ---------- menu changes: BumpMenuVersion in DemoPosApi.10.cs ----------
    private void j() => BumpMenuVersion();
    private void Emit() => BumpMenuVersion();
    private void BumpProducts() => BumpMenuVersion();
    private void OnMenuChanged() => BumpMenuVersion();
    private void Save() => BumpMenuVersion();
    private void Persist() => BumpMenuVersion();

    // ---------- licence: HasModule in DemoPosApi.6.cs, RequireModule in DemoPosApi.16.cs,
    // RequireDemoOperational in DemoPosApi.15.cs ----------
    private bool Has(LicensedModule module) => HasModule(module);
    private void Lic(LicensedModule module = LicensedModule.Delivery) => RequireModule(module);
    private void B(LicensedModule module) => RequireModule(module);
    private void EnsureDemoLicenseOperational() => RequireDemoOperational();
    private void Mutate() => RequireDemoOperational();

    // ---------- permissions: GetUser in DemoPosApi.10.cs ----------
    private DemoUser? HasPermission(Permission permission) => GetUser(permission);
    private DemoUser? ThrowIfPermissionDenied(Permission permission) => GetUser(permission);
    private DemoUser? RequireApproval(Permission permission, string? approvalPin, bool requiresApproval)
        => GetUser(permission, approvalPin, requiresApproval);
    private DemoUser RequireKey() => CurrentUser();
    private DemoUser GetCurrentUser() => CurrentUser();

    // ---------- refusals: Err in DemoPosApi.10.cs ----------
    private static ApiException DemoError(string code, string detail, HttpStatusCode status) => Err(code, detail, status);
    private static ApiException Hata(string code, string detail, HttpStatusCode status) => Err(code, detail, status);
    private static ApiException ServerError(string code, string detail, HttpStatusCode status) => Err(code, detail, status);
    private static ApiException CreateApiException(string code, string detail, HttpStatusCode status) => Err(code, detail, status);
    private static ApiException CreateError(string code, string detail, HttpStatusCode status) => Err(code, detail, status);

    // ---------- stock: GetItem, Wh, ResolveUnit, OnHand, StatusOf, Move, CostUpdate, ItemDto,
    // DocNo and the rounding in DemoPosApi.18.cs; As in DemoPosApi.19.cs ----------
    private DemoStockItem Item(Guid id) => GetItem(id);
    private DemoStockItem RequireItem(Guid id) => GetItem(id);
    private DemoStockItem RequireStockItem(Guid id) => GetItem(id);
    private DemoStockItem Required(Guid id) => GetItem(id);
    private WarehouseDto RequireWarehouse(Guid id) => Wh(id);
    private (decimal Factor, string Unit) Bir(DemoStockItem item, StockUnit? unit, Guid? conversionId) => ResolveUnit(item, unit, conversionId);
    private (decimal Factor, string Unit) ValidateUnit(DemoStockItem item, StockUnit? unit, Guid? conversionId) => ResolveUnit(item, unit, conversionId);
    private (decimal Factor, string Unit) ResolveBase(DemoStockItem item, StockUnit? unit, Guid? conversionId) => ResolveUnit(item, unit, conversionId);
    private (decimal Factor, string Unit) A(DemoStockItem item, StockUnit? unit, Guid? conversionId) => ResolveUnit(item, unit, conversionId);
    private decimal OnHandQuantity(Guid itemId, Guid? warehouseId) => OnHand(itemId, warehouseId);
    private decimal AvailableD(Guid itemId, Guid? warehouseId) => OnHand(itemId, warehouseId);
    private static StockLevelStatus LevelStatus(decimal onHand, decimal? threshold) => StatusOf(onHand, threshold);
    private StockItemDto BuildStockItem(DemoStockItem item) => ItemDto(item);
    private void Apply(DemoStockItem item, decimal inQty, decimal unitCost) => CostUpdate(item, inQty, unitCost);
    private DemoMov AddMovement(StockMovementType t, DemoStockItem item, Guid warehouseId, decimal qty, decimal unitCost,
        DemoStockDocument? doc = null, string? reason = null, bool adj = false, Guid? transferId = null, Guid? orderId = null,
        Guid? productionId = null)
        => Move(t, item, warehouseId, qty, unitCost, doc, reason, adj, transferId, orderId, productionId);
    private DemoMov Record(StockMovementType t, DemoStockItem item, Guid warehouseId, decimal qty, decimal unitCost, DemoStockDocument? doc = null)
        => Move(t, item, warehouseId, qty, unitCost, doc);
    private static decimal Round(decimal q) => RoundQuantity(q);
    private static decimal RoundQty(decimal q) => RoundQuantity(q);
    private static decimal RoundPrecise(decimal q) => RoundQuantity(q);
    private static decimal Rt(decimal q) => RoundQuantity(q);
    private static decimal PerBase(decimal cost) => RoundCost(cost);
    private static decimal RoundMoney(decimal amount) => Money.Round(amount);
    private static string AtDisplay(decimal value) => FormatAmount(value);
    private static string? NullIfWhiteSpace(string? s) => As(s);
    private static string? N(string? s) => As(s);
    private static string? Clean(string? s) => As(s);
    private string NextDocumentNumber(StockDocumentType t) => DocNo(t).ToString(System.Globalization.CultureInfo.InvariantCulture);
    private string? WhName(Guid? warehouseId) => warehouseId is { } id ? ynk.GetValueOrDefault(id)?.Name : null;

    // ---------- stock seed (DemoPosApi.AutoPopulate.cs): the seed helpers of DemoPosApi.49.cs ----------
    private SeedRefs StockSeedRefs() => new() { kitchen = ynk.Values.FirstOrDefault(w => w.Kind == WarehouseKind.Kitchen) ?? ynk.Values.First() };

    private SupplierDto AddSupplier(string name, string? phone, string? email, string? contact)
    {
        var refs = StockSeedRefs();
        return DemoSupplier(name, null, phone, contact ?? email, ref refs);
    }

    private DemoStockItem AddStock(string name, string category, StockUnit unit, decimal criticalLevel, decimal unitCost,
        WarehouseDto warehouse, bool isProducible, string? note, string? batchNote = null, StockItemKind kind = StockItemKind.RawMaterial,
        (string, decimal)[]? conversions = null)
    {
        var refs = StockSeedRefs();
        var item = DemoItem(name, category, unit, criticalLevel, unitCost, warehouse, dailyStockAllowed: isProducible, kind: kind,
            conv: conversions ?? [], refs: ref refs);
        item.Notes = note;
        return item;
    }

    private DemoStockDocument AddSupplierReceipt(SupplierDto supplier, string no, int daysAgo,
        (DemoStockItem item, decimal qty, decimal unitCost, decimal taxRate, int? batchExpiryOffset, string? batch)[] lines)
    {
        var refs = StockSeedRefs();
        return DemoPurchase(supplier, no, daysAgo, lines, ref refs);
    }

    private void AddRecipe(string productName, RecipeLineRequest[] lines)
    {
        var refs = StockSeedRefs();
        DemoRecipe(productName, lines, ref refs);
    }

    private static RecipeLineRequest QtyLine(DemoStockItem item, decimal qty, StockUnit? unit = null, decimal waste = 0m, Guid? conversionId = null)
        => RecipeLineInput(item, qty, unit, waste, conversionId);

    private Guid? FindModifierId(string name)
    {
        var refs = StockSeedRefs();
        return ModifierId(name, ref refs);
    }

    private void ConsumeOrderStock(DemoOrder order, IEnumerable<DemoOrderLine> lines, bool seeding) => ConsumeStock(order, lines, seeding);

    // ---------- reads that a piece hands to Run by a name another piece holds under its own ----------
    private FloorDto Snapshot() => GetFloor();                                          // DemoPosApi.48.cs
    private IReadOnlyList<TableDto> PassiveTableList() => GetHiddenTables();            // DemoPosApi.48.cs
    private ExecReportSettingsDto CurrentExecSettings() => GetExecReportSettings();     // DemoPosApi.48.cs
    private ExecFilterOptionsDto BuildExecFilterOptions() => GetExecFilterOptions();    // DemoPosApi.48.cs
    private IReadOnlyList<DeliveryCourierDto> ListDeliveryCouriers() => GetDeliveryCouriers(); // DemoPosApi.48.cs
    private BranchSyncStatusDto ReadBranchSync() => GetBranchSyncStatus();              // DemoPosApi.48.cs
    private BranchSyncStatusDto SyncBranchNow() => SyncBranch();                        // DemoPosApi.48.cs
    private PendingMenuPackageDto? ReadPendingMenuPackage() => GetPendingMenuPackage(); // DemoPosApi.48.cs
    private void DismissPendingMenuPackage() => DiscardPendingMenuPackage();            // DemoPosApi.48.cs
    private FiscalStatusDto BuildFiscalStatus() => GetFiscalStatus();                   // DemoPosApi.48.cs
    private FiscalReportDto BuildXReport() => GetFiscalXReport();                       // DemoPosApi.48.cs
    private LicenseStatusDto Bg() => GetLicenseStatus();                                // DemoPosApi.48.cs
    private LicenseStatusDto BH() => RefreshLicense();                                  // DemoPosApi.48.cs
    private DeliveryStatusDto Bh() => GetDeliveryStatus();                              // DemoPosApi.48.cs
    private BranchSyncStatusDto O() => BuildBranchSyncStatus();                         // DemoPosApi.13.cs
    private StockChainVerifyDto VerifyStockChain() => DemoStockChainVerify();           // DemoPosApi.49.cs
    private RecipeCostReportDto BuildRecipeCostReport() => DemoRecipeCosts();           // DemoPosApi.49.cs
    private MenuBoardPreviewDto CreateDemoPreview() => DemoBoardPreview();              // DemoPosApi.49.cs
    private StockSetupStateDto BuildStockSetupState() => DemoReadyState();              // DemoPosApi.49.cs
    private DayCloseStatusDto DemoDayCloseStatus() => DayCloseCheck();                  // DemoPosApi.47.cs
    private FiscalReconciliationRunDto RunReconciliation() => RunFiscalReconciliation(); // DemoPosApi.50.cs
    private IReadOnlyList<PromotionTemplateDto> BuildPromotionTemplates() => GetPromotionTemplates(); // DemoPosApi.50.cs
    private PromotionSettingsDto CurrentPromotionSettings() => GetPromotionSettings();  // DemoPosApi.50.cs
    private ReservationSettingsDto CurrentReservationSettings() => GetReservationSettings(); // DemoPosApi.50.cs
    private PurchaseAssistantSettingsDto BQ() => GetPurchaseAssistantSettings();        // DemoPosApi.50.cs
    private QrMenuStatusDto Bq() => CreateQrMenuStatus();                               // DemoPosApi.39.cs
    private QrMenuStatusDto BR() => AcceptQrMenu();                                     // DemoPosApi.50.cs
    private QrMenuSettingsDto Br() => GetQrMenuSettings();                              // DemoPosApi.50.cs
    private void RequireExecReportsAccess() => RequirePermission(Permission.ViewReports);

    // ---------- day reports: BuildEndOfDayReport in DemoPosApi.2.cs ----------
    private EndOfDayReportDto DemoDayReport(DateOnly day) => BuildEndOfDayReport(day);
    private EndOfDayReportDto A(DateOnly day) => BuildEndOfDayReport(day);
    /// <summary>The X report is the running report of the open business day.</summary>
    private EndOfDayReportDto DemoXReport() => BuildEndOfDayReport(ykq);
    private string? DemoBankEodWarning(DateOnly day) => BankEodzDemo(day);               // DemoPosApi.4.cs

    // ---------- fiscal: DemoPosApi.14.cs, .31.cs, .32.cs, .42.cs ----------
    private (string? Msg, string? Hata) FiscalOutcomeFor(PaymentType type) => SimulateFiscalScenario(type);
    private FiscalCancellationDto RecordFiscalCancellation(DemoOrder order, string reason, DemoUser requestedBy, DemoUser approvedBy,
        bool ownerApproved, bool limitOverridden, FiscalCancelSource source, bool cardRefund, Guid? partPaymentId = null)
        => RecordCancellation(order, reason, requestedBy, approvedBy, ownerApproved, limitOverridden, source, cardRefund, partPaymentId);
    private static bool MatchesReceiptProof(string text, params string[] candidates) => MatchesAny(text, candidates);
    private Task<OrderFiscalCancelResponse> FiscalCancel(Guid orderId, OrderFiscalCancelRequest request, string? approvalPin)
        => CancelOrderFiscal(orderId, request, approvalPin);
    private elf FiscalJob(DemoOrder order, FiscalJobKind kind, PaymentDto? payment, string? idemKey) => StartFiscalJob(order, kind, payment, idemKey);

    // ---------- kitchen tickets: EmitTicket in DemoPosApi.28.cs ----------
    private void A(DemoOrder o, IEnumerable<DemoOrderLine> lines, KitchenTicketKind kind) => EmitTicket(o, lines, kind);
    private void SendToKitchen(DemoOrder o, IEnumerable<DemoOrderLine> lines, KitchenTicketKind kind) => EmitTicket(o, lines, kind);
    private void CloseWithRefs(DemoOrder o, IEnumerable<DemoOrderLine> lines, KitchenTicketKind kind) => EmitTicket(o, lines, kind);
    private Task<OrderDto> OpenOrderCoreAsync(OpenOrderRequest r, IdempotencyToken? idem, CancellationToken ct) => OpenOrderCore(r, idem, ct);

    // ---------- tables and QR requests: DemoPosApi.41.cs ----------
    private DemoOrder? j(Guid tableId) => FindOpenOrderForTable(tableId);
    private DemoOrder? ActiveOrderOnTable(Guid tableId) => FindOpenOrderForTable(tableId);
    private QrTableRequestRec J(Guid id) => GetOpenRequest(id);

    // ---------- names and lookups: DemoPosApi.15.cs, .19.cs, .44.cs, .50.cs ----------
    private static string a(LicensedModule m) => ModuleName(m);
    private static string FormatPhone(string? phone) => MaskPhone(phone);
    private static string FormatujTelefon(string? phone) => MaskeleTelefon(phone);
    private LoginUserDto ToLogin(DemoUser u) => ToLoginUser(u);
    private SupplierLeadTimeDto A(KeyValuePair<Guid, int> pair) => LeadTimeRow(pair);
    private Guid? i(string categoryName) => CategoryIdByName(categoryName);
    private Guid? J(string productName) => ProductIdByName(productName);
    private void ApplyMenuPackage(MenuPackagePayload payload) => ApplyMenuPayload(payload);

    // ---------- promotions: DemoPosApi.34.cs, .35.cs ----------
    private TrackedEntry GetPromotionState(Guid orderId) => GetOrAddEntry(orderId);
    private List<PromotionRow> Store() => Environments();
    private PromotionRow GetPromotion(Guid id) => RequiredEnvironment(id);

    // ---------- users, roles, settings and bank end of day (DemoPosApi.4.cs) ----------
    private static (decimal V, decimal IndirimTutari, decimal Tutar) LineTotals(DemoOrderLine l) => Calc(l);   // DemoPosApi.27.cs
    private EndOfDayReportDto UserSales(DateOnly day) => BuildEndOfDayReport(day);
    private IReadOnlyList<UserDto> AllUsers() => yrk.Values.OrderBy(u => u.Name).Select(ToDto).ToList();
    private IReadOnlyList<RoleDto> RoleListGorun() => yrl.Values.OrderBy(r => r.Name).Select(ToDto).ToList();
    private IReadOnlyList<PermissionInfoDto> PermissionListGorun() => Enum.GetValues<Permission>()
        .Select(p => new PermissionInfoDto(p, PermissionNames.Of(p), SessionContext.AlwaysApproval.Contains(p))).ToList();
    private SettingsDto TutumDakikaide() => yrp;
    private IReadOnlyList<DeviceDto> DeviceListGorun() => Devices().Values.ToList();

    /// <summary>The bank end of day is pending while the last failed one (yih) is kept.</summary>
    private BankEodStatusDto BankEodStatusMevut()
        => new(DemoPavo, yih is not null, yih?.Date, yih?.Message ?? string.Empty, yih?.At);

    private BankEodStatusDto BankEodKyricaDemo()
    {
        BankEodRetries++;
        if (!FailBankEodRetry) yih = null;
        return BankEodStatusMevut();
    }

    private static class ApiErrorCode
    {
        public const string ValidationError = Galvotec.Pos.Core.Common.ErrorCodes.ValidationFailed;
        public const string PinInUse = Galvotec.Pos.Core.Common.ErrorCodes.PinInUse;
        public const string UserNotFound = Galvotec.Pos.Core.Common.ErrorCodes.NotFound;
    }

    private static class ApiCodes
    {
        public const string DayClose_Closed = Galvotec.Pos.Core.Common.ErrorCodes.BusinessDayClosed;
        public const string DayClose_PreviousDayNotClosed = Galvotec.Pos.Core.Common.ErrorCodes.PreviousDayNotClosed;
        public const string DayClose_UnresolvedOrders = Galvotec.Pos.Core.Common.ErrorCodes.OpenOrdersExist;
        public const string DayClose_UnresolvedCashSession = Galvotec.Pos.Core.Common.ErrorCodes.CashSessionsOpen;
        public const string DayClose_FiscalUnavailable = Galvotec.Pos.Core.Common.ErrorCodes.FiscalUnreachable;
        public const string DayClose_DayRequiresManagerApproval = Galvotec.Pos.Core.Common.ErrorCodes.ApprovalRequired;
        public const string CounterTopUp_PendingExists = Galvotec.Pos.Core.Common.ErrorCodes.LoyaltyTopUpUnresolved;
        public const string Cash_ChangeExceedsTotal = Galvotec.Pos.Core.Common.ErrorCodes.ValidationFailed;
    }
}
