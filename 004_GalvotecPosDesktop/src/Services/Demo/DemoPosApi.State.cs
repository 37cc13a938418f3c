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
// store under several names (yrm, _orders, ...); the first name below holds the data and the
// others are properties over it.
public sealed partial class DemoPosApi
{
    // ---------- plumbing ----------
    private readonly object _lock = new();
    private object yki => _lock;
    private object _gate => _lock;
    private object demoGate => _lock;

    private readonly ISessionContext _session;
    private ISessionContext ykj => _session;
    private readonly DemoRealtimeService? _realtime;
    private DemoRealtimeService? ykk => _realtime;
    private DemoRealtimeService? demoHub => _realtime;

    /// <summary>The demo's current business day.</summary>
    private DateOnly ykq = DateOnly.FromDateTime(DateTime.Now);
    private DateOnly _today { get => ykq; set => ykq = value; }
    private DateOnly _businessDate { get => ykq; set => ykq = value; }

    // ---------- fixed demo ids ----------
    internal static readonly Guid DemoTenantId = Guid.Parse("70000000-0000-0000-0000-000000000003");
    internal static readonly Guid DemoLicenseId = Guid.Parse("70000000-0000-0000-0000-000000000004");
    private static readonly Guid DemoBoardBreakfast = Guid.Parse("70000000-0000-0000-0000-000000000101");
    private static readonly Guid DemoBoardLunch = Guid.Parse("70000000-0000-0000-0000-000000000102");
    private static readonly Guid DemoBoardEvening = Guid.Parse("70000000-0000-0000-0000-000000000103");
    private static readonly Guid DemoBoardWeekend = Guid.Parse("70000000-0000-0000-0000-000000000104");
    private static readonly Guid DemoBoardSchedule = Guid.Parse("70000000-0000-0000-0000-000000000105");

    // ---------- reference data ----------
    private SettingsDto yrp;
    private SettingsDto _settings { get => yrp; set => yrp = value; }
    private SettingsDto Settings { get => yrp; set => yrp = value; }
    private LicenseStatusDto ymv;
    private LicenseStatusDto _license { get => ymv; set => ymv = value; }
    private LicenseStatusDto demoLicense { get => ymv; set => ymv = value; }
    private readonly Dictionary<Guid, TaxRateDto> yre = new();
    private Dictionary<Guid, TaxRateDto> _taxRates => yre;
    private readonly Dictionary<Guid, CategoryDto> yrf = new();
    private Dictionary<Guid, CategoryDto> _categories => yrf;
    private Dictionary<Guid, CategoryDto> _kategorie => yrf;
    private readonly Dictionary<Guid, ProductDto> yrg = new();
    private Dictionary<Guid, ProductDto> _products => yrg;
    private Dictionary<Guid, ProductDto> _potrawy => yrg;
    private Dictionary<Guid, ProductDto> products => yrg;
    private Dictionary<Guid, ProductDto> _demoProducts => yrg;
    private readonly Dictionary<Guid, ModifierGroupDto> yrh = new();
    private Dictionary<Guid, ModifierGroupDto> _modifierGroups => yrh;
    private Dictionary<Guid, ModifierGroupDto> _demoModifierGroups => yrh;
    private Dictionary<Guid, ModifierGroupDto> _modGroups => yrh;
    private readonly Dictionary<Guid, AreaDto> yri = new();
    private Dictionary<Guid, AreaDto> _demoAreas => yri;
    private readonly Dictionary<Guid, DemoTable> yrj = new();
    private Dictionary<Guid, DemoTable> _demoTables => yrj;
    private Dictionary<Guid, DemoTable> _tables => yrj;
    private readonly Dictionary<Guid, DemoUser> yrk = new();
    private Dictionary<Guid, DemoUser> _users => yrk;
    private readonly Dictionary<Guid, RoleRow> yrl = new();
    private Dictionary<Guid, RoleRow> _roles => yrl;
    private readonly Dictionary<Guid, CustomerDto> yrn = new();
    private Dictionary<Guid, CustomerDto> Customers => yrn;
    private Dictionary<Guid, CustomerDto> customers => yrn;
    private int _menuVersion = 1;
    private ScaleBarcodeSettingsDto? ykz;
    private ScaleBarcodeSettingsDto? _scaleBarcodeSettings { get => ykz; set => ykz = value; }
    /// <summary>Tables taken out of service (passive), not deleted.</summary>
    private readonly HashSet<Guid> ylm = new();

    // ---------- sessions ----------
    private readonly Dictionary<string, Guid> _tokenUsers = new();
    /// <summary>Failed PIN attempts per user; five or more lock the user.</summary>
    private readonly Dictionary<Guid, int> ykm = new();
    private Dictionary<Guid, int> _pinFailures => ykm;
    private Dictionary<Guid, int> _failures => ykm;

    // ---------- orders ----------
    private readonly Dictionary<Guid, DemoOrder> yrm = new();
    private Dictionary<Guid, DemoOrder> _orders => yrm;
    private Dictionary<Guid, DemoOrder> demoDeliveryOrders => yrm;
    private Dictionary<Guid, DemoOrder> _demoOrders => yrm;
    /// <summary>Last daily order number.</summary>
    private int ykn;
    /// <summary>Replayed payment responses by idempotency key.</summary>
    private readonly Dictionary<string, object> ymd = new();
    /// <summary>Fiscal jobs by order.</summary>
    private readonly Dictionary<Guid, elf> yqr = new();
    /// <summary>Orders cancelled on the Pavo device.</summary>
    private readonly HashSet<Guid> yox = new();
    private readonly List<FiscalCancellationDto> yow = new();
    private readonly List<FiscalReturnDto> ypc = new();
    private readonly List<FiscalReconciliationRunDto> yoy = new();
    private readonly Dictionary<Guid, decimal> _takeawayBadgesByOrder = new();
    /// <summary>Orders opened under an idempotency key.</summary>
    private readonly Dictionary<string, Guid> _openOrderResult = new();
    private static readonly IReadOnlyDictionary<Guid, decimal> yoq = new Dictionary<Guid, decimal>();

    // ---------- cash and day close ----------
    private DemoCashSession? yhw;
    private DemoCashSession? _activeCashSession { get => yhw; set => yhw = value; }
    private readonly List<DemoCashSession> yhx = new();
    private List<DemoCashSession> ClosedSessions => yhx;
    /// <summary>Cash left in the drawer when a session closed, by session.</summary>
    private readonly Dictionary<Guid, decimal> yhy = new();
    private Dictionary<Guid, decimal> LeftInDrawerBySession => yhy;
    private readonly List<BusinessDayDto> yhz = new();
    /// <summary>Z report counter and receipt counter.</summary>
    private int ykp;
    private int yko = 1;
    private readonly List<CashRegisterDto> yiu = new();
    private readonly List<ekm> yis = new();
    private readonly List<DemoCashWithdrawal> yir = new();
    /// <summary>Withdrawals above this amount need a manager's approval; null turns the check off.</summary>
    private decimal? yit;
    private readonly List<OwnerAccountDto> yiv = new();
    /// <summary>Sessions closed with the expected amount only (not counted).</summary>
    private readonly HashSet<Guid> yig = new();
    private readonly HashSet<DateOnly> yid = new();
    private string? yie;
    private AutoCloseResultDto? yic;
    private DateTimeOffset? yoz;
    private (DateOnly Date, string Message, DateTimeOffset At)? yih;

    // ---------- fiscal settings ----------
    private FiscalMode? yiw;
    private string? yix;
    private FiscalLink yiy;
    private string? yiz;
    private int? yja;
    private string? yjb;
    private Dictionary<string, string> yjc = new(StringComparer.Ordinal);
    private List<FiscalDepartmentDto> yjd = new();
    private DateTimeOffset? yje;
    private List<FiscalVendorOptionDto> yjs = new();
    private FiscalCancelPolicyDto yov;

    // ---------- delivery ----------
    private bool yjf;
    private string? yjg;
    private bool yjh;
    private readonly Dictionary<DeliveryChannel, (string StoreId, HashSet<string> Between, bool Enabled)> yji = new();
    private readonly Dictionary<Guid, DemoDeliveryState> ymy = new();
    private DeliveryAutoAcceptDto ymz;
    private readonly List<ChannelMenuMappingDto> yna = new();
    private DateTimeOffset? yqs;
    private readonly List<DeliveryCourierDto> ylw = new();
    /// <summary>The status a delivery order stands at after the channel refused a status change; the demo reports none.</summary>
    private DeliveryOrderStatus? yoe;
    private readonly Dictionary<Guid, string?> yqw = new();

    // ---------- customers, loyalty, caller id ----------
    private readonly List<AccountEntryRecord> ylv = new();
    private readonly List<ekn> ykg = new();
    private int ykh;
    private bool yjj;
    private bool yjk;
    private readonly Dictionary<Guid, LoyaltyTransactionDto> yne = new();
    /// <summary>Loyalty transactions by the charge attempt that made them.</summary>
    private readonly Dictionary<Guid, Guid> ynf = new();
    private readonly HashSet<Guid> yng = new();
    private readonly List<BlockedCallerRow> yim = new();
    private readonly List<IncomingCallDto> yin = new();
    private CallerIdSettingsDto yio;
    /// <summary>The sample callers a test call without a number cycles through (the seeded missed call's number).</summary>
    private static readonly (string Phone, int Line)[] yiq = [(C.Get(321846), 1)];
    private int yip;

    // ---------- backup and recovery ----------
    private BackupSettingsDto yhr;
    private BackupSettingsDto _backupSettings { get => yhr; set => yhr = value; }
    private readonly List<BackupEntryDto> yhq = new();
    private List<BackupEntryDto> _backups => yhq;
    private string? yqu;
    private string? _backupPassphrase { get => yqu; set => yqu = value; }
    private DateTimeOffset? yjl;
    private string? yjm;
    private bool yjn;
    private DateTimeOffset? yjo;
    private DateTimeOffset? yjp;
    private string? ypf;
    private DateTimeOffset? ypg;
    private readonly Dictionary<string, (string Purpose, DateTimeOffset Expires)> yph = new();
    private Guid? ypi;
    private int yjq;

    // ---------- printing ----------
    private PrintingSettingsDto ymn;
    private PrintingSettingsDto _printing { get => ymn; set => ymn = value; }
    private PrintingSettingsDto demoPrintSettings { get => ymn; set => ymn = value; }
    private CupLabelSettingsDto yla;
    private CupLabelSettingsDto _cupLabel { get => yla; set => yla = value; }
    private readonly List<PrintJobDto> demoPrintJobs = new();
    private readonly List<PrintPreviewDto> demoPrintPreviews = new();
    private readonly List<DeliveryTicketPrintDto> demoDeliveryTicketPrints = new();
    private readonly Dictionary<Guid, decimal> demoLastPrintedTotal = new();
    private int demoPrintSequence;
    private List<PrintJobDto> ymo => demoPrintJobs;
    private List<PrintJobDto> _printJobs => demoPrintJobs;
    private int _printSeq { get => demoPrintSequence; set => demoPrintSequence = value; }
    /// <summary>The customer name printed on an order's cup labels, by order.</summary>
    private readonly Dictionary<Guid, string?> _cupLabelNames = new();
    private int ymq { get => demoPrintSequence; set => demoPrintSequence = value; }

    // ---------- stock ----------
    private readonly Dictionary<Guid, DemoStockItem> ynj = new();
    private Dictionary<Guid, DemoStockItem> _stockItems => ynj;
    private Dictionary<Guid, DemoStockItem> _items => ynj;
    private readonly Dictionary<Guid, WarehouseDto> ynk = new();
    private readonly Dictionary<Guid, (SupplierDto Dto, string? Phone)> ynl = new();
    private Dictionary<Guid, (SupplierDto Dto, string? Phone)> _suppliers => ynl;
    private readonly List<DemoMov> ynm = new();
    private List<DemoMov> _stockMovements => ynm;
    private List<DemoMov> _movements => ynm;
    private readonly Dictionary<Guid, DemoStockDocument> ynn = new();
    private Dictionary<Guid, DemoStockDocument> _stockDocuments => ynn;
    private Dictionary<Guid, DemoStockDocument> _stockDocs => ynn;
    private Dictionary<Guid, DemoStockDocument> _purchases => ynn;
    private readonly Dictionary<Guid, RecipeState> yno = new();
    private Dictionary<Guid, RecipeState> _recipes => yno;
    private readonly Dictionary<Guid, List<ModifierStockEffectLineRequest>> ynp = new();
    private Dictionary<Guid, List<ModifierStockEffectLineRequest>> _modEffects => ynp;
    private Dictionary<Guid, List<ModifierStockEffectLineRequest>> _modifierStockEffects => ynp;
    private Dictionary<Guid, List<ModifierStockEffectLineRequest>> _modifierStockLinks => ynp;
    private readonly Dictionary<StockDocumentType, int> ynq = new();
    private long ynr;
    /// <summary>Products marked as sold without stock tracking.</summary>
    private readonly HashSet<Guid> ynt = new();
    private HashSet<Guid> _productOrigins => ynt;
    /// <summary>Order lines whose stock has been consumed.</summary>
    private readonly HashSet<Guid> yns = new();
    private readonly List<(Guid ItemId, StockCostChangeDto Change)> ynv = new();
    private List<(Guid ItemId, StockCostChangeDto Change)> _checkpoints => ynv;
    private readonly List<SupplierPaymentDto> ynw = new();
    private List<SupplierPaymentDto> _supplierPayments => ynw;
    /// <summary>Business day of each supplier payment, and the reversed ones.</summary>
    private readonly Dictionary<Guid, DateOnly> ynx = new();
    private Dictionary<Guid, DateOnly> _supplierPaymentDayById => ynx;
    private readonly HashSet<Guid> yny = new();
    private HashSet<Guid> _supplierPaymentCorrections => yny;
    private readonly Dictionary<Guid, byte[]> yni = new();

    // ---------- purchasing ----------
    private Dictionary<Guid, DemoHistory>? yps;
    private readonly List<elc> ypt = new();
    private int ypu;
    private int ypv = 2;
    private int ypw = 7;
    private decimal ypx = 95m;
    private bool ypy = true;
    private readonly Dictionary<Guid, int> ypz = new();

    // ---------- reports and branches ----------
    private ExecReportSettingsDto yln;
    private ReportsDemoData? ylo;
    private static readonly CultureInfo ylt = CultureInfo.GetCultureInfo("tr-TR");
    private static readonly Regex ylu = new(@"\s*\(.*\)\s*$");
    private BranchProfileDto yoa;
    private BranchProfileDto _branchProfile { get => yoa; set => yoa = value; }
    private readonly List<MenuPackageImportDto> yob = new();
    private List<MenuPackageImportDto> _menuPackageImports => yob;
    /// <summary>Central ids of menu records imported from a package, mapped to the local ids.</summary>
    private readonly Dictionary<Guid, Guid> yoc = new();
    private Dictionary<Guid, Guid> _centralIds => yoc;
    private string? ylx;
    private DateTimeOffset? yly;
    private DateTimeOffset? ylz;
    private DateTimeOffset? yma;
    private readonly List<DateOnly> ymb = new();

    // ---------- menu board ----------
    private bool yol;
    private readonly List<MenuBoardScreenDto> yof = new();
    private readonly List<MenuBoardPlaylistDto> yog = new();
    private readonly List<MenuBoardScheduleDto> yoh = new();
    private readonly List<MenuBoardMediaDto> yoi = new();
    private readonly List<MenuBoardGroupDto> yoj = new();
    private readonly Dictionary<string, byte[]> yok = new();
    private string? yop;

    // ---------- customer display ----------
    private readonly List<(CustomerDisplayMediaDto Dto, byte[] Bytes)> _demoDisplayMedia = new();
    private int _demoSlideIntervalSeconds = new CustomerDisplayConfigRequest().ImageSeconds;

    // ---------- promotions ----------
    private readonly List<CouponDto> ypo = new();
    private List<PromotionRow>? _environments;
    private readonly Dictionary<Guid, TrackedEntry> ypp = new();
    private PromotionSettingsDto ypq;

    // ---------- qr menu ----------
    private QrMenuSettingsDto yqa;
    private readonly Dictionary<Guid, QrMenuProductRequest> yqb = new();
    private readonly Dictionary<Guid, byte[]> yqc = new();
    private byte[]? yqd;
    private DateTimeOffset? yqe;
    private string yqf = Guid.NewGuid().ToString("N");
    private readonly List<QrTableRequestRec> yqh = new();
    private QrRequestSettingsDto yqi;
    private readonly Dictionary<Guid, byte[]> yqj = new();

    // ---------- reservations ----------
    private readonly Dictionary<Guid, ReservationState> yqz = new();
    private readonly Dictionary<Guid, ReservationPreOrderDto> ypl = new();
    private readonly Dictionary<Guid, SetMenuDto> ypk = new();
    private ReservationSettingsDto yra;
    private ReservationSettingsDto _ustawieniaRezerwacji { get => yra; set => yra = value; }

    // ---------- licensing and update ----------
    private LicensedModule? yrs;
    private bool yrr;
    private OfflineChallengeDto? ymx;
    private Guid yrz;
    private Guid yrt;
    private bool yhl = true;
    private UpdateStatusDto ysl;
    private DateTimeOffset ysj;

    // ---------- backing fields of the demo's switches ----------
    private bool yia, yib, yif, yii, yij, yju, yll, ylp, ymj, ymk, yon, yor, yql, yqn, yqo, ypd, yru, yrv;
    private bool ylr = true, ynb = true, yqg = true, ysc = true, ysf = true, ypj = true;
    private bool demoProbeFails, ysg;
    private int yik, yjr, yls, ymc, yme, ymf, ymh, ync, ynh, ynu, yod, you, ype, yqp, yqq, yqv, ysd, ysh;
    private int yom = 3, yqt = 50;
    private TimeSpan yjt, ylq, ynd, yqm = TimeSpan.FromSeconds(2);
    private long? ynz;
    private string? yml;
    private bool? yos;
    private Guid? yqx;
    private ImportResultDto? yqy;
    private DemoFiscalScenario ymi;
    private DemoPavoScenario ypa;
    private Task? ypr;
    private StoreQuoteDto? yrw;
    private TrialStartRequestDto? yrx;
    private LoginPurpose? yry;
    private (Galvotec.Pos.Contracts.DeviceKind? Kind, string? Station)? yot;
    private Func<DateTimeOffset> yoo = () => DateTimeOffset.Now;
    private Func<DateTimeOffset> _zegarRezerwacji = () => DateTimeOffset.Now;
    private readonly List<string> ymg = new();
    private readonly List<FiscalDiscoveredDeviceDto> yjv = new();
    private readonly List<FiscalPendingSaleDto> yjw = new();
    private readonly List<NotificationCountDto> yse = new();
    private readonly Queue<Exception> ysi = new();
    private List<DiscoveredPrinterDto> demoScanResult = new();
    /// <summary>The modules a fresh demo licence carries; the desktop enables all of them on start.</summary>
    private static readonly LicensedModule[] DemoModules = Enum.GetValues<LicensedModule>();
    private static readonly string yqk = typeof(DemoPosApi).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
}
