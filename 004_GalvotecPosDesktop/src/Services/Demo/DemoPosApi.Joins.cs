using System.Net;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Connections;
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.MenuBoard;
using Galvotec.Pos.Contracts.MultiBranch;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Contracts.Settings;
using Galvotec.Pos.Contracts.Users;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.Services.Demo;

// The pieces call one job under several names (FindOrder, Need, RawOrder, ...). Each name here
// forwards to the piece that does the job, named beside it, so every caller runs the same code.
public sealed partial class DemoPosApi
{
    // ---------- orders: GetOrder, EnsureEditable, RaiseOrderChanged in DemoPosApi.LoginAndMenu.cs ----------
    private DemoOrder FindOrder(Guid id) => GetOrder(id);
    private DemoOrder RawOrder(Guid id) => GetOrder(id);
    private DemoOrder Need(Guid id) => GetOrder(id);
    private DemoOrder FindDemoOrder(Guid id) => GetOrder(id);
    private DemoOrder RequireOrder(Guid id) => GetOrder(id);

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

    // ---------- totals and the order view: Calc and ToDto in DemoPosApi.OrderTotals.cs ----------
    private CalcResult ComputeTotals(DemoOrder o) => Calc(o);
    private CalcResult Totals(DemoOrder o) => Calc(o);
    private CalcResult DemoOrderTotals(DemoOrder o) => Calc(o);
    private CalcResult Balance(DemoOrder o) => Calc(o);
    private OrderDto BuildOrderDto(DemoOrder o) => ToDto(o);
    private OrderDto OrderView(DemoOrder o) => ToDto(o);
    private OrderDto Map(DemoOrder o) => ToDto(o);
    private OrderDto Copy(DemoOrder o) => ToDto(o);
    private OrderDto MapDemoTicket(DemoOrder o) => ToDto(o);

    // ---------- menu changes: BumpMenuVersion in DemoPosApi.LoginAndMenu.cs ----------
    private void Emit() => BumpMenuVersion();
    private void BumpProducts() => BumpMenuVersion();
    private void OnMenuChanged() => BumpMenuVersion();
    private void Save() => BumpMenuVersion();
    private void Persist() => BumpMenuVersion();

    // ---------- licence: HasModule in DemoPosApi.OwnerDrawsAndFiscal.cs, RequireModule in DemoPosApi.LicenseAndDelivery.cs,
    // RequireDemoOperational in DemoPosApi.Printing.cs ----------
    private bool Has(LicensedModule module) => HasModule(module);
    private void Lic(LicensedModule module = LicensedModule.Delivery) => RequireModule(module);
    private void B(LicensedModule module) => RequireModule(module);
    private void EnsureDemoLicenseOperational() => RequireDemoOperational();
    private void Q() => RequireDemoOperational();
    private void OpenDayGuard() => RequireDemoOperational();
    private void BackupSettingsStore() => RequireDemoOperational();
    private void CashSessionStore() => RequireDemoOperational();
    private static string BackupFilesSuffix => R(nameof(BackupFilesSuffix));
    private DemoUser SignedIn() => CurrentUser();
    /// <summary>Each user with the role that grants the user's permissions.</summary>
    private IReadOnlyDictionary<Guid, RoleRow> Users => _users.Values.ToDictionary(u => u.Id, u => _roles[u.RoleId]);
    private void Mutate() => RequireDemoOperational();

    // ---------- permissions: GetUser in DemoPosApi.LoginAndMenu.cs ----------
    private DemoUser? HasPermission(Permission permission) => GetUser(permission);
    private DemoUser? ThrowIfPermissionDenied(Permission permission) => GetUser(permission);
    private DemoUser? RequireApproval(Permission permission, string? approvalPin, bool requiresApproval)
        => GetUser(permission, approvalPin, requiresApproval);
    private DemoUser RequireKey() => CurrentUser();
    private DemoUser GetCurrentUser() => CurrentUser();

    // ---------- refusals: Err in DemoPosApi.LoginAndMenu.cs ----------
    private static ApiException DemoError(string code, string detail, HttpStatusCode status) => Err(code, detail, status);
    private static ApiException Hata(string code, string detail, HttpStatusCode status) => Err(code, detail, status);
    private static ApiException ServerError(string code, string detail, HttpStatusCode status) => Err(code, detail, status);
    private static ApiException CreateApiException(string code, string detail, HttpStatusCode status) => Err(code, detail, status);
    private static ApiException CreateError(string code, string detail, HttpStatusCode status) => Err(code, detail, status);

    // ---------- stock: GetItem, Wh, ResolveUnit, OnHand, StatusOf, Move, CostUpdate, ItemDto,
    // DocNo and the rounding in DemoPosApi.StockCore.cs; As in DemoPosApi.StockItems.cs ----------
    private DemoStockItem Item(Guid id) => GetItem(id);
    private DemoStockItem RequireItem(Guid id) => GetItem(id);
    private DemoStockItem RequireStockItem(Guid id) => GetItem(id);
    private DemoStockItem Required(Guid id) => GetItem(id);
    private WarehouseDto RequireWarehouse(Guid id) => Wh(id);
    private (decimal Factor, string Unit) Bir(DemoStockItem item, StockUnit? unit, Guid? conversionId) => ResolveUnit(item, unit, conversionId);
    private (decimal Factor, string Unit) ValidateUnit(DemoStockItem item, StockUnit? unit, Guid? conversionId) => ResolveUnit(item, unit, conversionId);
    private (decimal Factor, string Unit) ResolveBase(DemoStockItem item, StockUnit? unit, Guid? conversionId) => ResolveUnit(item, unit, conversionId);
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
    private static decimal PerBase(decimal cost) => RoundCost(cost);
    private static decimal RoundMoney(decimal amount) => Money.Round(amount);
    private static string AtDisplay(decimal value) => FormatAmount(value);
    private static string? NullIfWhiteSpace(string? s) => As(s);
    private static string? Clean(string? s) => As(s);
    private string NextDocumentNumber(StockDocumentType t) => DocNo(t).ToString(System.Globalization.CultureInfo.InvariantCulture);
    private string? WhName(Guid? warehouseId) => warehouseId is { } id ? _warehouses.GetValueOrDefault(id)?.Name : null;

    // ---------- stock seed (DemoPosApi.AutoPopulate.cs): the seed helpers of DemoPosApi.SeedHelpers.cs ----------
    private SeedRefs StockSeedRefs() => new() { kitchen = _warehouses.Values.FirstOrDefault(w => w.Kind == WarehouseKind.Kitchen) ?? _warehouses.Values.First() };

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
        var item = DemoItem(name, category, unit, criticalLevel, unitCost, warehouse, dailyStockAllowed: isProducible,
            code: $"{kind}-{_stockItems.Count + 1:D4}", kind: kind, conv: conversions ?? [], refs: ref refs);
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
    private FloorDto Snapshot() => GetFloor();                                          // DemoPosApi.Readers.cs
    private IReadOnlyList<TableDto> PassiveTableList() => GetHiddenTables();            // DemoPosApi.Readers.cs
    private ExecReportSettingsDto CurrentExecSettings() => GetExecReportSettings();     // DemoPosApi.Readers.cs
    private ExecFilterOptionsDto BuildExecFilterOptions() => GetExecFilterOptions();    // DemoPosApi.Readers.cs
    private IReadOnlyList<DeliveryCourierDto> ListDeliveryCouriers() => GetDeliveryCouriers(); // DemoPosApi.Readers.cs
    private BranchSyncStatusDto ReadBranchSync() => GetBranchSyncStatus();              // DemoPosApi.Readers.cs
    private BranchSyncStatusDto SyncBranchNow() => SyncBranch();                        // DemoPosApi.Readers.cs
    private PendingMenuPackageDto? ReadPendingMenuPackage() => GetPendingMenuPackage(); // DemoPosApi.Readers.cs
    private void DismissPendingMenuPackage() => DiscardPendingMenuPackage();            // DemoPosApi.Readers.cs
    private FiscalStatusDto BuildFiscalStatus() => GetFiscalStatus();                   // DemoPosApi.Readers.cs
    private FiscalReportDto BuildXReport() => GetFiscalXReport();                       // DemoPosApi.Readers.cs
    private LicenseStatusDto Bg() => GetLicenseStatus();                                // DemoPosApi.Readers.cs
    private LicenseStatusDto BH() => RefreshLicense();                                  // DemoPosApi.Readers.cs
    private StockChainVerifyDto VerifyStockChain() => DemoStockChainVerify();           // DemoPosApi.SeedHelpers.cs
    private RecipeCostReportDto BuildRecipeCostReport() => DemoRecipeCosts();           // DemoPosApi.SeedHelpers.cs
    private MenuBoardPreviewDto CreateDemoPreview() => DemoBoardPreview();              // DemoPosApi.SeedHelpers.cs
    private StockSetupStateDto BuildStockSetupState() => DemoReadyState();              // DemoPosApi.SeedHelpers.cs
    private DayCloseStatusDto DemoDayCloseStatus() => DayCloseCheck();                  // DemoPosApi.StoreAndUpdates.cs
    private FiscalReconciliationRunDto RunReconciliation() => RunFiscalReconciliation(); // DemoPosApi.Helpers.cs
    private IReadOnlyList<PromotionTemplateDto> BuildPromotionTemplates() => GetPromotionTemplates(); // DemoPosApi.Helpers.cs
    private PromotionSettingsDto CurrentPromotionSettings() => GetPromotionSettings();  // DemoPosApi.Helpers.cs
    private ReservationSettingsDto CurrentReservationSettings() => GetReservationSettings(); // DemoPosApi.Helpers.cs
    private void RequireExecReportsAccess() => RequirePermission(Permission.ViewReports);

    // ---------- day reports: BuildEndOfDayReport in DemoPosApi.EndOfDayReport.cs ----------
    private EndOfDayReportDto DemoDayReport(DateOnly day) => BuildEndOfDayReport(day);
    /// <summary>The X report is the running report of the open business day.</summary>
    private EndOfDayReportDto DemoXReport() => BuildEndOfDayReport(_today);
    private string? DemoBankEodWarning(DateOnly day) => BankEodzDemo(day);               // DemoPosApi.UsersAndBlockedCallers.cs

    // ---------- fiscal: DemoPosApi.Fiscal.cs, .FiscalCancel.cs, .FiscalCancellations.cs, .FiscalJobs.cs ----------
    private (string? Msg, string? Hata) FiscalOutcomeFor(PaymentType type) => SimulateFiscalScenario(type);
    private FiscalCancellationDto RecordFiscalCancellation(DemoOrder order, string reason, DemoUser requestedBy, DemoUser approvedBy,
        bool ownerApproved, bool limitOverridden, FiscalCancelSource source, bool cardRefund, Guid? partPaymentId = null)
        => RecordCancellation(order, reason, requestedBy, approvedBy, ownerApproved, limitOverridden, source, cardRefund, partPaymentId);
    private static bool MatchesReceiptProof(string text, params string[] candidates) => MatchesAny(text, candidates);
    private Task<OrderFiscalCancelResponse> FiscalCancel(Guid orderId, OrderFiscalCancelRequest request, string? approvalPin)
        => CancelOrderFiscal(orderId, request, approvalPin);
    private DemoFiscalJob FiscalJob(DemoOrder order, FiscalJobKind kind, PaymentDto? payment, string? idemKey) => StartFiscalJob(order, kind, payment, idemKey);

    // ---------- kitchen tickets: EmitTicket in DemoPosApi.OrderTotals.cs ----------
    private void SendToKitchen(DemoOrder o, IEnumerable<DemoOrderLine> lines, KitchenTicketKind kind) => EmitTicket(o, lines, kind);
    private void CloseWithRefs(DemoOrder o, IEnumerable<DemoOrderLine> lines, KitchenTicketKind kind) => EmitTicket(o, lines, kind);
    private Task<OrderDto> OpenOrderCoreAsync(OpenOrderRequest r, IdempotencyToken? idem, CancellationToken ct) => OpenOrderCore(r, idem, ct);

    // ---------- tables and QR requests: DemoPosApi.QrMenuStats.cs ----------
    private DemoOrder? ActiveOrderOnTable(Guid tableId) => FindOpenOrderForTable(tableId);

    // ---------- names and lookups: DemoPosApi.Printing.cs, .StockItems.cs, .Reservations.cs, .Helpers.cs ----------
    private static string a(LicensedModule m) => ModuleName(m);
    private static string FormatPhone(string? phone) => MaskPhone(phone);
    private static string FormatujTelefon(string? phone) => MaskeleTelefon(phone);
    private LoginUserDto ToLogin(DemoUser u) => ToLoginUser(u);
    private void ApplyMenuPackage(MenuPackagePayload payload) => ApplyMenuPayload(payload);

    // ---------- promotions: DemoPosApi.ProductBulk.cs, .Promotions.cs ----------
    private TrackedEntry GetPromotionState(Guid orderId) => GetOrAddEntry(orderId);
    private List<PromotionRow> Store() => Environments();
    private PromotionRow GetPromotion(Guid id) => RequiredEnvironment(id);

    // ---------- users, roles, settings and bank end of day (DemoPosApi.UsersAndBlockedCallers.cs) ----------
    private static (decimal V, decimal IndirimTutari, decimal Tutar) LineTotals(DemoOrderLine l) => Calc(l);   // DemoPosApi.MenuBoardMedia.cs
    private EndOfDayReportDto UserSales(DateOnly day) => BuildEndOfDayReport(day);
    private IReadOnlyList<UserDto> AllUsers() => _users.Values.OrderBy(u => u.Name).Select(ToDto).ToList();
    private IReadOnlyList<RoleDto> RoleListGorun() => _roles.Values.OrderBy(r => r.Name).Select(ToDto).ToList();
    private IReadOnlyList<PermissionInfoDto> PermissionListGorun() => Enum.GetValues<Permission>()
        .Select(p => new PermissionInfoDto(p, PermissionNames.Of(p), SessionContext.AlwaysApproval.Contains(p))).ToList();
    private SettingsDto TutumDakikaide() => _settings;
    private IReadOnlyList<DeviceDto> DeviceListGorun() => Devices().Values.ToList();

    /// <summary>The bank end of day is pending while the last failed one (_failedBankEod) is kept.</summary>
    private BankEodStatusDto BankEodStatusMevut()
        => new(DemoPavo, _failedBankEod is not null, _failedBankEod?.Date, _failedBankEod?.Message ?? string.Empty, _failedBankEod?.At);

    private BankEodStatusDto BankEodKyricaDemo()
    {
        BankEodRetries++;
        if (!FailBankEodRetry) _failedBankEod = null;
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

    // ---------- promotions in totals: SepetAra in DemoPosApi.MenuBoardMedia.cs, GetDiscountAmounts in .OrderPromotions.cs ----------
    private (IReadOnlyDictionary<Guid, decimal> Amount, decimal) Search(DemoOrder o) => GetDiscountAmounts(o);
    private (decimal PosAmount, IReadOnlyDictionary<Guid, decimal> ByLine) PromoDiscounts(DemoOrder o)
    {
        var (byLine, basket) = SepetAra(o);
        return (byLine.Values.Sum() + basket, byLine);
    }

    private static (decimal LineTotal, decimal Gross, decimal Discount) LineTotal(DemoOrderLine l)
    {
        var (gross, discount, net) = Calc(l);
        return (net, gross, discount);
    }

    // ---------- print history: the job list of DemoPosApi.Printing.cs ----------
    private void PrintDocument(string printerName, string kind, string description)
    {
        var now = DateTimeOffset.Now;
        demoPrintJobs.Add(new PrintJobDto(Guid.NewGuid(), ++demoPrintSequence, printerName, $"{kind}: {description}",
            PrintJobStatus.Printed, 1, now, now, now, null));
    }

    private void PrintKitchenTicket(DemoOrder o, IReadOnlyList<DemoOrderLine> lines, bool reprint)
        => PrintDocument(_printing.Printers.FirstOrDefault()?.Name ?? string.Empty, nameof(KitchenTicketKind),
            $"#{o.Number} {o.TableName} ({lines.Count})");

    // ---------- floor, printing and writes named by DemoPosApi.LoginAndMenu.cs, .FloorAndCupLabels.cs, DepositTransfer.cs ----------
    private TableDto ToTableDto(DemoTable t) => TableView(t);                           // DemoPosApi.FloorAndCupLabels.cs
    private void RelayTableChanged(Guid tableId) => RaiseTableChanged(tableId);         // DemoPosApi.LoginAndMenu.cs
    /// <summary>The running charge of a table's order is the order's totals.</summary>
    private CalcResult TimeCharge(DemoOrder o) => Calc(o);                              // DemoPosApi.OrderTotals.cs
    private void Printed(string printerName, string kind, string description) => PrintDocument(printerName, kind, description);
    /// <summary>The demo keeps the printing settings in memory (_printing), always current: nothing to reload.</summary>
    private void Reload() { }
    private void RequireWritable() => RequireDemoOperational();                         // DemoPosApi.Printing.cs
    private void Write() => RequireDemoOperational();
    private void InvalidateAggregators() => BumpMenuVersion();                          // DemoPosApi.LoginAndMenu.cs
    private DemoUser? Guard(Permission permission) => GetUser(permission);
    private AreaDto Area(string name, int sort) => AddArea(name, sort);                // DemoPosApi.SeedMenu.cs
    /// <summary>An area as the floor shows it: with its active tables.</summary>
    private AreaDto Clone(AreaDto area) => area with
    {
        Tables = _tables.Values.Where(t => t.AreaId == area.Id && t.IsActive).OrderBy(t => t.SortOrder).Select(TableView).ToList()
    };
    private TableDto Clone(DemoTable t) => TableView(t);
    private bool HasOpenOrder(DemoTable t) => FindOpenOrderForTable(t.Id) is not null; // DemoPosApi.QrMenuStats.cs
    private static void ValidateExecRange(ExecReportFilter f) => CheckExecFilter(f);   // DemoPosApi.ExecReports.cs

    // ---------- stock documents: ToStockDoc, ToStockDocSummary, NewStockDoc, Receive and Issue in DemoPosApi.RecipesAndDocuments.cs ----------
    private StockDocumentDto Document(DemoStockDocument d) => ToStockDoc(d);
    private StockDocumentDto ToDto(DemoStockDocument d) => ToStockDoc(d);
    private StockDocumentSummaryDto ToSummary(DemoStockDocument d) => ToStockDocSummary(d);
    private StockDocumentLineDto ToStockDocLine(DemoStockDocumentLine l) => DemoDocLine(l);   // DemoPosApi.SeedHelpers.cs
    private StockMovementDto MapMovement(DemoMov m) => ToDto(m);                              // DemoPosApi.SupplierPayments.cs
    private StockMovementDto ToMovement(DemoMov m) => ToDto(m);
    private StockItemDto ToDto(DemoStockItem item) => ItemDto(item);                         // DemoPosApi.StockCore.cs
    private StockItemDto ToCard(DemoStockItem item) => ItemDto(item);
    private WarehouseDto Warehouse(Guid id) => Wh(id);
    private static string? Trim(string? s) => As(s);                                        // DemoPosApi.StockItems.cs
    private void FillCountLines(DemoStockDocument doc, IReadOnlyList<CountLineRequest> lines, IReadOnlyList<Guid> remove)
        => Fill(doc, lines, remove);                                                        // DemoPosApi.Stock.cs
    private DemoMov ApplyD(StockMovementType t, DemoStockItem item, Guid warehouseId, decimal qty, decimal unitCost,
        DemoStockDocument? doc = null, string? reason = null, bool adj = false) => Move(t, item, warehouseId, qty, unitCost, doc, reason, adj);
    private DemoStockDocument BuildDoc(StockDocumentType type, Guid warehouseId, string? note,
        IReadOnlyList<StockDocumentLineRequest> lines, bool adjustIn) => NewStockDoc(type, warehouseId, note, lines, false, false);
    /// <summary>Incoming movements raise the average cost (Receive); outgoing ones go out at it (Issue).</summary>
    private void ApplyMoves(DemoStockDocument d, StockMovementType t, Guid warehouseId)
    {
        if (t is StockMovementType.TransferIn or StockMovementType.BranchTransferIn) Receive(d, t, warehouseId);
        else Issue(d, t, warehouseId);
    }
    /// <summary>A count is a draft until approved; every other document posts when it is made.</summary>
    private static StockDocumentStatus StatusOf(StockDocumentType t)
        => t == StockDocumentType.Count ? StockDocumentStatus.Pending : StockDocumentStatus.Posted;
    /// <summary>A new document takes the next number of its type, and a code made of the type and that number.</summary>
    private void Number(DemoStockDocument d)
    {
        if (d.No != 0) return;
        d.No = DocNo(d.Type);
        d.Code ??= $"{d.Type}-{d.No:D4}";
    }
    /// <summary>Stores a document under its number, before its movements refer to it.</summary>
    private StockDocumentDto Stash(DemoStockDocument d)
    {
        Number(d);
        _stockDocs[d.Id] = d;
        return ToStockDoc(d);
    }
    private StockDocumentDto Post(DemoStockDocument d) => Stash(d);
    private void Gate(LicensedModule module) => RequireModule(module);                      // DemoPosApi.LicenseAndDelivery.cs
    private DemoUser? Check(Permission permission, string? approvalPin, bool inventory, bool allowDeviceWithoutUser)
        => RequirePermission(permission, approvalPin, inventory, allowDeviceWithoutUser);

    // ---------- loyalty, images and resale links: DemoPosApi.StockCore.cs, .FiscalCancel.cs, Inventory.cs ----------
    /// <summary>The loyalty cloud's manager PIN, as the loyalty reversals of DemoPosApi.FiscalCancel.cs check it.</summary>
    private static string ManagerPin => baa.gaz.atR();
    /// <summary>The demo's one device is reached through the signed-in session on it.</summary>
    private CurrentUserDto EnsureDevice() => _session.User ?? throw Err(Texts.SesioniKaSkaduar, Texts.DemoKyquniPerseri, HttpStatusCode.Unauthorized);
    private StockItemDto Dto(DemoStockItem item) => ItemDto(item);
    private RecipeDto Dto(RecipeState recipe) => ToRecipeDto(recipe);                        // DemoPosApi.WarehousesAndSuppliers.cs

    // ---------- menu board and order info: DemoPosApi.MenuBoardScreens.cs, .MenuBoardMedia.cs ----------
    private void DevKahve() => EnsureMenuBoardSeed();                                       // DemoPosApi.MenuBoardScreens.cs
    /// <summary>The file a menu board image is kept under: its id and the extension of its type.</summary>
    private static string DemoMenuBoardMediaFileName(string id, string mime) => id + DemoMenuBoardExtension(mime);
    private static string DemoMenuBoardExtension(string mime) => mime switch
    {
        "image/jpeg" => ".jpg",
        "image/webp" => ".webp",
        _ => ".png",
    };
    private Task<T> Islem<T>(Func<T> work) => Run(work);
    private DemoUser? Izin(Permission permission) => GetUser(permission);
    private DemoOrder Siparis(Guid id) => GetOrder(id);
    private void Erisim(DemoOrder o) => CheckOrderAccess(o);
    private OrderDto Dto(DemoOrder o) => ToDto(o);

    /// <summary>The image types a menu board takes, told from the file's leading bytes.</summary>
    private static class MenuBoardImageLimits
    {
        public static string? DemoMimeFromBytes(byte[] b) =>
            b.Length >= 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47 ? "image/png"
            : b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF ? "image/jpeg"
            : b.Length >= 12 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F'
              && b[8] == 'W' && b[9] == 'E' && b[10] == 'B' && b[11] == 'P' ? "image/webp"
            : null;

        /// <summary>An image passes when its type is known and it has content; the size limits are checked apart.</summary>
        public static bool Passes(string? mime, long size, int width, int height) => mime is not null && size > 0 && width > 0 && height > 0;
    }

    // ---------- closing, fiscal status and splits: DemoPosApi.OwnerDrawsAndFiscal.cs, .Fiscal.cs, .StockItems.cs, .OrderTotals.cs, .SplitAndClose.cs ----------
    private void ApplyLines(DemoOrder o, IEnumerable<DemoOrderLine> lines, bool seeding) => ConsumeStock(o, lines, seeding); // DemoPosApi.StockItems.cs
    /// <summary>The demo device prints a closed order's receipt at once.</summary>
    private void IssueReceipt(DemoOrder o)
    {
        o.IsFiscalized = true;
        o.FiscalizedAt = DateTimeOffset.Now;
        o.Printed = true;
        PrintDocument(_printing.Printers.FirstOrDefault()?.Name ?? string.Empty, "receipt", $"#{o.Number} {o.ReceiptNo}");
    }
    private FiscalStatusDto ApplyStatusOverrides(FiscalStatusDto s) => Wrap(s);              // DemoPosApi.OwnerDrawsAndFiscal.cs
    private void CloseOrderDemo(DemoOrder o, string? receiptNo) => CloseOrder(o, receiptNo); // DemoPosApi.Fiscal.cs
    private DemoUser CurrentWaiter() => CurrentUser();
    private decimal Amount(DemoOrder o, IEnumerable<LineSelectionDto> selected) => ProRataForLines(o, selected); // DemoPosApi.OrderTotals.cs
    private DemoUser? Gate(Permission permission, string? approvalPin, bool requireApproval) => GetUser(permission, approvalPin, requireApproval);

    // ---------- delivery board: DemoPosApi.LicenseAndDelivery.cs, .FiscalJobs.cs ----------
    private DeliveryOrderDto Advance(Guid id, DeliveryOrderStatus target, Action<DemoDeliveryState, DemoOrder> effect)
        => TransitionDelivery(id, target, effect);                                         // DemoPosApi.LicenseAndDelivery.cs
    private DemoDeliveryState Meta(Guid id) => FindDelivery(id);
    private DeliveryOrderDto ToDeliveryDto(DemoDeliveryState d) => RefreshDelivery(d);
    private void Audit(DeliveryOrderDto delivery, bool broadcast) => PublishDeliveryEvent(delivery, broadcast);
    private void LoadCouriers() => SeedCouriers();                                          // DemoPosApi.FiscalJobs.cs

    // ---------- branch menu packages and reports: DemoPosApi.ExecReports.cs, .RecipesAndDocuments.cs, .BranchProfile.cs, .MenuPackages.cs ----------
    /// <summary>The key id CreateDemoMenuPackageJson (DemoPosApi.MenuPackages.cs) signs demo packages under.</summary>
    private const string DemoMenuKeyId = "demo-2026-05";
    private static string Sign(byte[] payloadBytes) => SignEnvelopeB64(payloadBytes);        // DemoPosApi.MenuPackages.cs
    /// <summary>The local id of a central menu record; a record seen first gets a new local id.</summary>
    private Guid MapCentralId(Guid centralId) => _centralIds.TryGetValue(centralId, out var local) ? local : _centralIds[centralId] = Guid.NewGuid();
    private StockDocumentDto StockDocument(DemoStockDocument d) => ToStockDoc(d);
    private StockDocumentSummaryDto StockSummary(DemoStockDocument d) => ToStockDocSummary(d);
    private static void ValidateRange(DateOnly from, DateOnly to) => CheckExecFilter(new ExecReportFilter { From = from, To = to });
    /// <summary>Purchase reports need the inventory module and the stock view permission.</summary>
    private void Gate(bool purchase)
    {
        RequireModule(LicensedModule.Inventory);
        RequirePermission(purchase ? Permission.StockView : Permission.ViewReports);
    }

    // ---------- cash sessions: ShapeSession and SupervisorCaps in DemoPosApi.Backup.cs ----------
    private CashSessionDto MapDetail(DemoCashSession s, bool full) => ShapeSession(s, full);
    private bool Reconcile() => SupervisorCaps();

    // ---------- connections page: DemoPosApi.OwnerDrawsAndFiscal.cs, .Connections.cs ----------
    /// <summary>The cloud address the demo's connection cards show; the demo reaches no cloud.</summary>
    private const string DemoCloudUrl = "https://demo.local";
    /// <summary>The e-mail verification code the demo accepts for the recovery kit.</summary>
    private const string DemoEmailCode = "123456";
    /// <summary>Counter top-ups are off, with the reason shown to the cashier.</summary>
    private LoyaltyCounterTopUpSettingsDto Offline(string reason)
        => new(false, reason, 50m, 1000m, CounterTopUpThreshold, true, 15);
    private ConnectionsOverviewDto al() => ConnectionsOverview();                            // DemoPosApi.Missing.cs

    // ---------- reports: DemoPosApi.ExecReports.cs, .DemoPromotions.cs ----------
    private async Task<StockCoverReportDto> BuildStockCoverAsync(CancellationToken ct)
        => (await GetExecutiveStockCoverReportAsync(ct))!;                                   // DemoPosApi.DemoPromotions.cs
    /// <summary>A report window: both ends optional, the start not after the end.</summary>
    private static (DateTime? From, DateTime? To) ToDateTimeRange(DateOnly? from, DateOnly? to)
    {
        if (from is { } f && to is { } t && f > t)
            throw Err(Galvotec.Pos.Core.Common.ErrorCodes.ValidationFailed, Texts.ValidimDeshtoi, HttpStatusCode.BadRequest);
        return (from?.ToDateTime(TimeOnly.MinValue), to?.ToDateTime(TimeOnly.MaxValue));
    }

    // ---------- day close, counter top-ups, licence codes, menu board: DemoPosApi.DayClose.cs, .Connections.cs, .CounterTopUps.cs, .LicenseAndDelivery.cs, .MenuBoardScreens.cs ----------
    /// <summary>
    /// Before the Z the sales since the last one are reconciled against the device (Pavo only), as
    /// the server does; a failed run does not stop the close.
    /// </summary>
    private void DemoPrepareZReport()
    {
        if (!DemoPavo) return;
        try { RunFiscalReconciliation(); } catch (ApiException) { }                        // DemoPosApi.Helpers.cs
    }
    /// <summary>A Z report needs the fiscal device; FiscalUnreachable makes the demo device answer nothing.</summary>
    private void DemoEnsureFiscalReachable()
    {
        if (FiscalUnreachable)
            throw new ApiException(ApiCodes.DayClose_FiscalUnavailable, T.Appf.Demo_FiscalUnavailable, HttpStatusCode.ServiceUnavailable);
    }
    private CashSessionDto CurrentSessionSummary(DemoCashSession s, bool includeCash) => ShapeSession(s, includeCash);
    private LoyaltyCounterTopUpSettingsDto LoyaltySettings() => CurrentCounterTopUp();       // DemoPosApi.Connections.cs
    private static decimal SumByMethod(IEnumerable<LoyaltyCounterTopUpDto> topUps, CounterTopUpMethod method)
        => topUps.Where(t => t.Method == method).Sum(t => t.Amount);
    /// <summary>The symbols of an offline licence code: no 0/1/I/L/O, as RecoveryCode uses.</summary>
    private const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";
    private static MenuBoardPlaylistDto DemoMbDeepCopy(MenuBoardPlaylistDto p)
        => p with { Scenes = p.Scenes.Select(s => s with { CategoryIds = [.. s.CategoryIds] }).ToList() };
    private static MenuBoardScheduleDto DemoMbDeepCopy(MenuBoardScheduleDto s)
        => s with { Rules = s.Rules.Select(r => r with { Days = r.Days is null ? null : [.. r.Days] }).ToList() };

    // ---------- order lines: DemoPosApi.Orders.cs ----------
    private T WithIdem<T>(IdempotencyToken? idem, string scope, Func<T> commit) => Idem(idem, scope, commit);
    /// <summary>A line's gross, its discount and what is left to pay (DemoPosApi.MenuBoardMedia.cs).</summary>
    private static (decimal Subtotal, decimal Discount, decimal Total) LineAmount(DemoOrderLine l) => Calc(l);

    // ---------- fiscal cancel check: DemoPosApi.Admin.cs ----------
    /// <summary>The payments one receipt proof covers: the payment and any other live payment on its receipt.</summary>
    private static List<PaymentDto> ProofsFor(DemoOrder o, PaymentDto pay) => o.Payments
        .Where(p => !p.IsVoided && (p.Id == pay.Id || (pay.FiscalReceiptNo is not null && p.FiscalReceiptNo == pay.FiscalReceiptNo)))
        .ToList();
}
