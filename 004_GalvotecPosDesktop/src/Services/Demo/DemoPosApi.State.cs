using System.Globalization;
using System.Text.RegularExpressions;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Contracts.CustomerDisplay;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Contracts.Backup;
using Galvotec.Pos.Contracts.CallerId;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Connections;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Import;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.MenuBoard;
using Galvotec.Pos.Contracts.MultiBranch;
using Galvotec.Pos.Contracts.Notifications;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Contracts.Settings;
using Galvotec.Pos.Contracts.Update;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.Services.Demo;

// The in-memory state of the demo: one store per record and one lock. The pieces read the same
// store under several names (_orders, _demoOrders, ...); the first name below holds the data and the
// others are properties over it.
public sealed partial class DemoPosApi
{
    // ---------- plumbing ----------
    private readonly object _lock = new();
    private object _gate => _lock;
    private object demoGate => _lock;

    private readonly ISessionContext _session;
    private readonly DemoRealtimeService? _realtime;
    private DemoRealtimeService? demoHub => _realtime;

    /// <summary>The demo's current business day.</summary>
    private DateOnly _today = DateOnly.FromDateTime(DateTime.Now);
    private DateOnly _businessDate { get => _today; set => _today = value; }

    // ---------- fixed demo ids ----------
    internal static readonly Guid DemoTenantId = Guid.Parse("70000000-0000-0000-0000-000000000003");
    internal static readonly Guid DemoLicenseId = Guid.Parse("70000000-0000-0000-0000-000000000004");
    private static readonly Guid DemoBoardBreakfast = Guid.Parse("70000000-0000-0000-0000-000000000101");
    private static readonly Guid DemoBoardLunch = Guid.Parse("70000000-0000-0000-0000-000000000102");
    private static readonly Guid DemoBoardEvening = Guid.Parse("70000000-0000-0000-0000-000000000103");
    private static readonly Guid DemoBoardWeekend = Guid.Parse("70000000-0000-0000-0000-000000000104");
    private static readonly Guid DemoBoardSchedule = Guid.Parse("70000000-0000-0000-0000-000000000105");

    // ---------- reference data ----------
    private SettingsDto _settings;
    private SettingsDto Settings { get => _settings; set => _settings = value; }
    private LicenseStatusDto ymv;
    private LicenseStatusDto _license { get => ymv; set => ymv = value; }
    private LicenseStatusDto demoLicense { get => ymv; set => ymv = value; }
    private readonly Dictionary<Guid, TaxRateDto> _taxRates = new();
    private readonly Dictionary<Guid, CategoryDto> _categories = new();
    private Dictionary<Guid, CategoryDto> _kategorie => _categories;
    private readonly Dictionary<Guid, ProductDto> _products = new();
    private Dictionary<Guid, ProductDto> _potrawy => _products;
    private Dictionary<Guid, ProductDto> products => _products;
    private Dictionary<Guid, ProductDto> _demoProducts => _products;
    private readonly Dictionary<Guid, ModifierGroupDto> _modifierGroups = new();
    private Dictionary<Guid, ModifierGroupDto> _demoModifierGroups => _modifierGroups;
    private Dictionary<Guid, ModifierGroupDto> _modGroups => _modifierGroups;
    private readonly Dictionary<Guid, AreaDto> _demoAreas = new();
    private readonly Dictionary<Guid, DemoTable> _tables = new();
    private Dictionary<Guid, DemoTable> _demoTables => _tables;
    private readonly Dictionary<Guid, DemoUser> _users = new();
    private readonly Dictionary<Guid, RoleRow> _roles = new();
    private readonly Dictionary<Guid, CustomerDto> _customers = new();
    private Dictionary<Guid, CustomerDto> Customers => _customers;
    private Dictionary<Guid, CustomerDto> customers => _customers;
    private int _menuVersion = 1;
    private ScaleBarcodeSettingsDto? _scaleBarcodeSettings;
    /// <summary>Tables taken out of service (passive), not deleted.</summary>
    private readonly HashSet<Guid> _passiveTables = new();

    // ---------- sessions ----------
    private readonly Dictionary<string, Guid> _tokenUsers = new();
    /// <summary>Failed PIN attempts per user; five or more lock the user.</summary>
    private readonly Dictionary<Guid, int> _pinFailures = new();
    private Dictionary<Guid, int> _failures => _pinFailures;

    // ---------- orders ----------
    private readonly Dictionary<Guid, DemoOrder> _orders = new();
    private Dictionary<Guid, DemoOrder> demoDeliveryOrders => _orders;
    private Dictionary<Guid, DemoOrder> _demoOrders => _orders;
    /// <summary>Last daily order number.</summary>
    private int _lastOrderNumber;
    /// <summary>Replayed payment responses by idempotency key.</summary>
    private readonly Dictionary<string, object> _idempotentResponses = new();
    /// <summary>Fiscal jobs by order.</summary>
    private readonly Dictionary<Guid, DemoFiscalJob> _fiscalJobs = new();
    /// <summary>Orders cancelled on the Pavo device.</summary>
    private readonly HashSet<Guid> _pavoCancelledOrders = new();
    private readonly List<FiscalCancellationDto> _fiscalCancellations = new();
    private readonly List<FiscalReturnDto> _fiscalReturns = new();
    private readonly List<FiscalReconciliationRunDto> _reconciliationRuns = new();
    private readonly Dictionary<Guid, decimal> _takeawayBadgesByOrder = new();
    /// <summary>Orders opened under an idempotency key.</summary>
    private readonly Dictionary<string, Guid> _openOrderResult = new();
    private static readonly IReadOnlyDictionary<Guid, decimal> NoLineAmounts = new Dictionary<Guid, decimal>();

    // ---------- cash and day close ----------
    private DemoCashSession? _activeCashSession;
    private readonly List<DemoCashSession> _closedSessions = new();
    private List<DemoCashSession> ClosedSessions => _closedSessions;
    /// <summary>Cash left in the drawer when a session closed, by session.</summary>
    private readonly Dictionary<Guid, decimal> _leftInDrawerBySession = new();
    private Dictionary<Guid, decimal> LeftInDrawerBySession => _leftInDrawerBySession;
    private readonly List<BusinessDayDto> _businessDays = new();
    /// <summary>Z report counter and receipt counter.</summary>
    private int _zReportCount;
    private int _receiptCounter = 1;
    private readonly List<CashRegisterDto> _cashRegisters = new();
    private readonly List<OwnerDrawRecord> _ownerDraws = new();
    private readonly List<DemoCashWithdrawal> _cashWithdrawals = new();
    /// <summary>Withdrawals above this amount need a manager's approval; null turns the check off.</summary>
    private decimal? _withdrawalApprovalLimit;
    private readonly List<OwnerAccountDto> _ownerAccounts = new();
    /// <summary>Sessions closed with the expected amount only (not counted).</summary>
    private readonly HashSet<Guid> _uncountedSessions = new();
    private readonly HashSet<DateOnly> _zReportedDays = new();
    private string? _pendingZEventNo;
    private AutoCloseResultDto? _lastAutoClose;
    private DateTimeOffset? _lastZReportAt;
    private (DateOnly Date, string Message, DateTimeOffset At)? _failedBankEod;

    // ---------- fiscal settings ----------
    private FiscalMode? _fiscalMode;
    private string? _fiscalVendor;
    private FiscalLink _fiscalLink;
    private string? _fiscalHost;
    private int? _fiscalPort;
    private string? _fiscalPortName;
    private Dictionary<string, string> _fiscalExtra = new(StringComparer.Ordinal);
    private List<FiscalDepartmentDto> _fiscalDepartments = new();
    private DateTimeOffset? _fiscalUpdatedAt;
    private List<FiscalVendorOptionDto> _fiscalVendors = new();
    private FiscalCancelPolicyDto _fiscalCancelPolicy;

    // ---------- delivery ----------
    private bool _deliveryEnabled;
    private string? _deliveryDeviceId;
    private bool _deliverySecretSet;
    private readonly Dictionary<DeliveryChannel, (string StoreId, HashSet<string> Between, bool Enabled)> _deliveryChannels = new();
    private readonly Dictionary<Guid, DemoDeliveryState> _deliveries = new();
    private DeliveryAutoAcceptDto _deliverySettings;
    private readonly List<ChannelMenuMappingDto> _menuMappings = new();
    private DateTimeOffset? _deliveryStuckSince;
    private readonly List<DeliveryCourierDto> _couriers = new();
    /// <summary>The status a delivery order stands at after the channel refused a status change; the demo reports none.</summary>
    private DeliveryOrderStatus? _rejectedDeliveryStatus;
    private readonly Dictionary<Guid, string?> _courierPhones = new();

    // ---------- customers, loyalty, caller id ----------
    private readonly List<AccountEntryRecord> _accountEntries = new();
    private readonly List<CounterTopUpEntry> _counterTopUps = new();
    private int _counterTopUpSequence;
    private bool _loyaltyEnabled;
    private bool _loyaltyKeySet;
    private readonly Dictionary<Guid, LoyaltyTransactionDto> _loyaltyTransactions = new();
    /// <summary>Loyalty transactions by the charge attempt that made them.</summary>
    private readonly Dictionary<Guid, Guid> _loyaltyTransactionByAttempt = new();
    private readonly HashSet<Guid> _pendingRewards = new();
    private readonly List<BlockedCallerRow> _blockedCallers = new();
    private readonly List<IncomingCallDto> _incomingCalls = new();
    private CallerIdSettingsDto _callerIdSettings;
    /// <summary>The sample callers a test call without a number cycles through (the seeded missed call's number).</summary>
    private static readonly (string Phone, int Line)[] SampleCallers = [(C.Get(321846), 1)];
    private int _testCallIndex;

    // ---------- backup and recovery ----------
    private BackupSettingsDto _backupSettings;
    private readonly List<BackupEntryDto> _backups = new();
    private string? _backupPassphrase;
    private DateTimeOffset? _lastCloudBackupAt;
    private string? _recoveryEmail;
    private bool _recoveryEmailVerified;
    private DateTimeOffset? _lastKitSentAt;
    private DateTimeOffset? _passphraseVerifiedAt;
    private string? _adminRecoveryCode;
    private DateTimeOffset? _adminRecoveryCodeAt;
    private readonly Dictionary<string, (string Purpose, DateTimeOffset Expires)> _recoveryTickets = new();
    private Guid? _cloudRecoveryRequestId;
    private int _kitEmailsSent;

    // ---------- printing ----------
    private PrintingSettingsDto _printing;
    private PrintingSettingsDto demoPrintSettings { get => _printing; set => _printing = value; }
    private CupLabelSettingsDto _cupLabel;
    private readonly List<PrintJobDto> demoPrintJobs = new();
    private readonly List<PrintPreviewDto> demoPrintPreviews = new();
    private readonly List<DeliveryTicketPrintDto> demoDeliveryTicketPrints = new();
    private readonly Dictionary<Guid, decimal> demoLastPrintedTotal = new();
    private int demoPrintSequence;
    private List<PrintJobDto> _printJobs => demoPrintJobs;
    private int _printSeq { get => demoPrintSequence; set => demoPrintSequence = value; }
    /// <summary>The customer name printed on an order's cup labels, by order.</summary>
    private readonly Dictionary<Guid, string?> _cupLabelNames = new();

    // ---------- stock ----------
    private readonly Dictionary<Guid, DemoStockItem> _stockItems = new();
    private Dictionary<Guid, DemoStockItem> _items => _stockItems;
    private readonly Dictionary<Guid, WarehouseDto> _warehouses = new();
    private readonly Dictionary<Guid, (SupplierDto Dto, string? Phone)> _suppliers = new();
    private readonly List<DemoMov> _stockMovements = new();
    private List<DemoMov> _movements => _stockMovements;
    private readonly Dictionary<Guid, DemoStockDocument> _stockDocuments = new();
    private Dictionary<Guid, DemoStockDocument> _stockDocs => _stockDocuments;
    private Dictionary<Guid, DemoStockDocument> _purchases => _stockDocuments;
    private readonly Dictionary<Guid, RecipeState> _recipes = new();
    private readonly Dictionary<Guid, List<ModifierStockEffectLineRequest>> _modifierStockEffects = new();
    private Dictionary<Guid, List<ModifierStockEffectLineRequest>> _modEffects => _modifierStockEffects;
    private Dictionary<Guid, List<ModifierStockEffectLineRequest>> _modifierStockLinks => _modifierStockEffects;
    private readonly Dictionary<StockDocumentType, int> _documentNumbers = new();
    private long _lastMovementId;
    /// <summary>Products marked as sold without stock tracking.</summary>
    private readonly HashSet<Guid> _productOrigins = new();
    /// <summary>Order lines whose stock has been consumed.</summary>
    private readonly HashSet<Guid> _consumedLines = new();
    private readonly List<(Guid ItemId, StockCostChangeDto Change)> _checkpoints = new();
    private readonly List<SupplierPaymentDto> _supplierPayments = new();
    /// <summary>Business day of each supplier payment, and the reversed ones.</summary>
    private readonly Dictionary<Guid, DateOnly> _supplierPaymentDayById = new();
    private readonly HashSet<Guid> _supplierPaymentCorrections = new();
    private readonly Dictionary<Guid, byte[]> _productImages = new();

    // ---------- purchasing ----------
    private Dictionary<Guid, DemoHistory>? _stockHistories;
    private readonly List<DemoPurchaseDraft> _purchaseDrafts = new();
    private int _lastDraftNumber;
    private int _defaultLeadTimeDays = 2;
    private int _defaultCoverageDays = 7;
    private decimal _serviceLevelPercent = 95m;
    private bool _includeWasteInDemand = true;
    private readonly Dictionary<Guid, int> _supplierLeadTimes = new();

    // ---------- reports and branches ----------
    private ExecReportSettingsDto _execReportSettings;
    private ReportsDemoData? _reportsData;
    private static readonly CultureInfo TurkishCulture = CultureInfo.GetCultureInfo("tr-TR");
    private static readonly Regex TrailingParentheses = new(@"\s*\(.*\)\s*$");
    private BranchProfileDto _branchProfile;
    private readonly List<MenuPackageImportDto> _menuPackageImports = new();
    /// <summary>Central ids of menu records imported from a package, mapped to the local ids.</summary>
    private readonly Dictionary<Guid, Guid> _centralIds = new();
    private string? _pendingPackageJson;
    private DateTimeOffset? _pendingPackageReceivedAt;
    private DateTimeOffset? _lastPullAt;
    private DateTimeOffset? _lastPushAt;
    private readonly List<DateOnly> _reportQueue = new();

    // ---------- menu board ----------
    private bool _menuBoardSeeded;
    private readonly List<MenuBoardScreenDto> _boardScreens = new();
    private readonly List<MenuBoardPlaylistDto> _boardPlaylists = new();
    private readonly List<MenuBoardScheduleDto> _boardSchedules = new();
    private readonly List<MenuBoardMediaDto> _boardMedia = new();
    private readonly List<MenuBoardGroupDto> _boardGroups = new();
    private readonly Dictionary<string, byte[]> _boardMediaFiles = new();
    private string? _lastClaimedBoardCode;

    // ---------- customer display ----------
    private readonly List<(CustomerDisplayMediaDto Dto, byte[] Bytes)> _demoDisplayMedia = new();
    private int _demoSlideIntervalSeconds = new CustomerDisplayConfigRequest().ImageSeconds;

    // ---------- promotions ----------
    private readonly List<CouponDto> _coupons = new();
    private List<PromotionRow>? _environments;
    private readonly Dictionary<Guid, TrackedEntry> _orderPromotionStates = new();
    private PromotionSettingsDto _promotionSettings;

    // ---------- qr menu ----------
    private QrMenuSettingsDto _qrMenuSettings;
    private readonly Dictionary<Guid, QrMenuProductRequest> _qrMenuProducts = new();
    private readonly Dictionary<Guid, byte[]> _qrMenuImages = new();
    private byte[]? _qrMenuLogo;
    private DateTimeOffset? _qrMenuPublishedAt;
    private string _qrTableSecret = Guid.NewGuid().ToString("N");
    private readonly List<QrTableRequestRec> _qrRequests = new();
    private QrRequestSettingsDto _qrRequestSettings;
    private readonly Dictionary<Guid, byte[]> _qrCategoryImages = new();

    // ---------- reservations ----------
    private readonly Dictionary<Guid, ReservationState> _reservations = new();
    private readonly Dictionary<Guid, ReservationPreOrderDto> _preOrders = new();
    private readonly Dictionary<Guid, SetMenuDto> _setMenus = new();
    private ReservationSettingsDto _reservationSettings;
    private ReservationSettingsDto _ustawieniaRezerwacji { get => _reservationSettings; set => _reservationSettings = value; }

    // ---------- licensing and update ----------
    private LicensedModule? yrs;
    private bool yrr;
    private OfflineChallengeDto? ymx;
    private Guid yrz;
    private Guid yrt;
    private bool yhl = true;
    private UpdateStatusDto _updateStatus;
    private DateTimeOffset _lastAvailabilityStamp;

    // ---------- backing fields of the demo's switches ----------
    private bool _dayCloseStatusMissing, _autoDayClose, _fiscalUnreachable, _failNextBankEodWithZ, _failBankEodRetry, _fiscalUnreachableStatus, _qrCardsPrinted, _emptyExecFilterOptions, _simulatePaperLow, _orphanReceiptOpen, _menuBoardOffline, _promotionsInTotals, _asyncFiscalJobs, _holdFiscalJobs, _suppressFiscalProgress, _demoReturnLosesAnswer, yru, yrv;
    private bool _execTopProductsAvailable = true, _loyaltyOnline = true, _qrCloudOnline = true, _notificationSummaryAvailable = true, _productAvailabilityAvailable = true, _demoRecoveryCloudAvailable = true;
    private bool demoProbeFails, _autoReopenAtDayStart;
    private int _bankEodRetries, _recoveryKitsSent, _execProductsRequests, _branchSyncs, _dropResponsesAfterCommit, _failRequestsBeforeCommit, _idempotentCommits, _loyaltyOfflineCount, _loyaltyCloudCalls, _countApprovals, _menuImportsApplied, you, _demoReturnsIssued, _fiscalJobsStarted, _fiscalStatusQueries, _passphraseChanges, _notificationSummaryRequests, _productAvailabilityRequests;
    private int _menuBoardScreenQuota = 3, _statementTake = 50;
    private TimeSpan _fiscalStatusDelay, _execFilterOptionsDelay, _loyaltyApprovalDelay, _asyncFiscalJobDuration = TimeSpan.FromSeconds(2);
    private long? _simulateBrokenChainAt;
    private string? _orphanReceiptDeviceText;
    private bool? _lastBillRequestPrint;
    private Guid? _lastAssignedCourierId;
    private ImportResultDto? _lastImport;
    private DemoFiscalScenario _fiscalScenario;
    private DemoPavoScenario _pavoScenario;
    private Task? _orderPromotionsGate;
    private StoreQuoteDto? yrw;
    private TrialStartRequestDto? yrx;
    private LoginPurpose? yry;
    private (Galvotec.Pos.Contracts.DeviceKind? Kind, string? Station)? _lastPairingRequest;
    private Func<DateTimeOffset> _menuBoardNow = () => DateTimeOffset.Now;
    private Func<DateTimeOffset> _zegarRezerwacji = () => DateTimeOffset.Now;
    private readonly List<string> _receivedIdempotencyKeys = new();
    private readonly List<FiscalDiscoveredDeviceDto> _discoverableFiscalDevices = new();
    private readonly List<FiscalPendingSaleDto> _demoPendingSales = new();
    private readonly List<NotificationCountDto> _notificationSummaryExtra = new();
    private readonly Queue<Exception> _availabilityFailures = new();
    private List<DiscoveredPrinterDto> demoScanResult = new();
    /// <summary>The modules a fresh demo licence carries; the desktop enables all of them on start.</summary>
    private static readonly LicensedModule[] DemoModules = Enum.GetValues<LicensedModule>();
    private static readonly string _productVersion = typeof(DemoPosApi).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
}
