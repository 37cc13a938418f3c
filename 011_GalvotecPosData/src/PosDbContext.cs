/*
 * Entity Framework Core context for the point-of-sale database. On every save it checks
 * immutability and closed-business-day rules, fills phone lookup hashes, can apply stock
 * consumption, and appends audit and stock movement rows to two separate hash chains.
 * SaveChangesAsync sets the order of these steps; the sealing runs in one transaction, under SQL
 * Server application locks when that provider is used. BeginReclose opens a per-context set of
 * days in which cash sessions may still be closed and day closing times moved later. The scope it
 * returns clears that state when disposed. Providers other than SQL Server get model adjustments:
 * optional strings, DateTimeOffset stored as sortable text, and no nvarchar(max).
 */
using System.Linq.Expressions;
using System.Text.Json;
using Galvotec.Pos.Core.Auditing;
using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Customers;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.CustomerDisplay;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Core.Delivery;
using Galvotec.Pos.Core.Loyalty;
using Galvotec.Pos.Core.Reporting;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.MultiBranch;
using Galvotec.Pos.Core.QrMenu;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data.Auditing;
using Galvotec.Pos.Data.Fiscal;
using Galvotec.Pos.Data.Idempotency;
using Galvotec.Pos.Data.Inventory;
using Galvotec.Pos.Data.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;

namespace Galvotec.Pos.Data;

public sealed class PosDbContext : DbContext
{
    // Uygulama kilidi: denetim zincirinin son kaydı okunup yenisi yazılırken
    // eşzamanlı iki kaydın aynı öncülü zincirlemesi engellenir. Kilit
    // transaction'a bağlıdır; SQL Server dışı sağlayıcılarda alınmaz.
    private const string ChainLockSql =
        "DECLARE @r int; EXEC @r = sp_getapplock @Resource = N'galvotec_audit_chain', " +
        "@LockMode = N'Exclusive', @LockOwner = N'Transaction', @LockTimeout = 15000; " +
        "IF @r < 0 THROW 51001, N'Denetim zinciri kilidi alınamadı.', 1;";

    // Stok zinciri kilidi — denetim zinciriyle aynı desen, ayrı kaynak.
    private const string StockChainLockSql =
        "DECLARE @r int; EXEC @r = sp_getapplock @Resource = N'galvotec_stock_chain', " +
        "@LockMode = N'Exclusive', @LockOwner = N'Transaction', @LockTimeout = 15000; " +
        "IF @r < 0 THROW 51001, N'Stok zinciri kilidi alınamadı.', 1;";

    /// <summary>
    /// Never null after construction, so audit building and AddSecurityEvent can read its fields
    /// without checks.
    /// </summary>
    private readonly IAuditContext _audit;
    private readonly IStockConsumptionPolicy? _stockPolicy;
    private readonly IPosSaveHook? _saveHook;

    /// <summary>
    /// All extra dependencies are optional. Without a policy, stock consumption is skipped; without
    /// a hook, BeforeSaveAsync is skipped; without an audit context, NullAuditContext.Instance
    /// supplies the user and device fields.
    /// </summary>
    public PosDbContext(DbContextOptions<PosDbContext> options, IAuditContext? audit = null,
        IStockConsumptionPolicy? stockPolicy = null, IPosSaveHook? saveHook = null)
        : base(options)
    {
        _audit = audit ?? NullAuditContext.Instance;
        _stockPolicy = stockPolicy;
        _saveHook = saveHook;
    }

    /// <summary>
    /// Each set property is a shortcut to Set&lt;T&gt;(). Table shape comes from the configurations
    /// applied in OnModelCreating and the conventions below.
    /// </summary>
    public DbSet<TaxRate> TaxRates => Set<TaxRate>();
    public DbSet<Category> Categories => Set<Category>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<ProductPortion> ProductPortions => Set<ProductPortion>();
    public DbSet<ProductChannelPrice> ProductChannelPrices => Set<ProductChannelPrice>();
    public DbSet<ModifierGroup> ModifierGroups => Set<ModifierGroup>();
    public DbSet<Modifier> Modifiers => Set<Modifier>();

    public DbSet<Area> Areas => Set<Area>();
    public DbSet<Table> Tables => Set<Table>();

    public DbSet<Order> Orders => Set<Order>();
    public DbSet<OrderLine> OrderLines => Set<OrderLine>();
    public DbSet<Payment> Payments => Set<Payment>();

    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<CustomerAccountPayment> CustomerAccountPayments => Set<CustomerAccountPayment>();

    public DbSet<CashRegisterSession> CashRegisterSessions => Set<CashRegisterSession>();
    public DbSet<CashMovement> CashMovements => Set<CashMovement>();
    public DbSet<CashRegister> CashRegisters => Set<CashRegister>();
    public DbSet<OwnerAccount> OwnerAccounts => Set<OwnerAccount>();
    public DbSet<CashWithdrawalSettlement> CashWithdrawalSettlements => Set<CashWithdrawalSettlement>();

    public DbSet<Role> Roles => Set<Role>();
    public DbSet<User> Users => Set<User>();
    public DbSet<Device> Devices => Set<Device>();

    public DbSet<RestaurantSettings> Settings => Set<RestaurantSettings>();
    public DbSet<BusinessDay> BusinessDays => Set<BusinessDay>();
    /// <summary>
    /// Rows here are sealed into the audit chain by SaveChangesAsync and may only ever be added.
    /// </summary>
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();

    public DbSet<ChannelOrder> ChannelOrders => Set<ChannelOrder>();
    public DbSet<DeliveryTicketPrint> DeliveryTicketPrints => Set<DeliveryTicketPrint>();
    public DbSet<ChannelMenuMapping> ChannelMenuMappings => Set<ChannelMenuMapping>();
    public DbSet<IntegrationSetting> IntegrationSettings => Set<IntegrationSetting>();
    public DbSet<LoyaltyTransaction> LoyaltyTransactions => Set<LoyaltyTransaction>();
    public DbSet<LoyaltyCounterTopUp> LoyaltyCounterTopUps => Set<LoyaltyCounterTopUp>();
    public DbSet<FiscalReportRecord> FiscalReports => Set<FiscalReportRecord>();
    public DbSet<FiscalCancellation> FiscalCancellations => Set<FiscalCancellation>();
    public DbSet<FiscalReturn> FiscalReturns => Set<FiscalReturn>();
    public DbSet<FiscalReconciliationRun> FiscalReconciliationRuns => Set<FiscalReconciliationRun>();
    public DbSet<FiscalReconciliationItem> FiscalReconciliationItems => Set<FiscalReconciliationItem>();
    public DbSet<StockItem> StockItems => Set<StockItem>();
    public DbSet<StockItemConversion> StockItemConversions => Set<StockItemConversion>();

    public DbSet<Warehouse> Warehouses => Set<Warehouse>();
    public DbSet<Supplier> Suppliers => Set<Supplier>();
    public DbSet<SupplierPayment> SupplierPayments => Set<SupplierPayment>();

    public DbSet<Recipe> Recipes => Set<Recipe>();
    public DbSet<RecipeLine> RecipeLines => Set<RecipeLine>();
    public DbSet<ModifierStockEffect> ModifierStockEffects => Set<ModifierStockEffect>();

    public DbSet<StockDocument> StockDocuments => Set<StockDocument>();
    public DbSet<StockDocumentLine> StockDocumentLines => Set<StockDocumentLine>();
    /// <summary>
    /// Movements form their own hash chain, sealed separately from the audit chain, and are never
    /// audited row by row.
    /// </summary>
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();

    public DbSet<StockLineState> StockLineStates => Set<StockLineState>();

    public DbSet<BranchProfile> BranchProfiles => Set<BranchProfile>();
    public DbSet<CentralMenuLink> CentralMenuLinks => Set<CentralMenuLink>();

    public DbSet<MenuPackageImport> MenuPackageImports => Set<MenuPackageImport>();

    public DbSet<IdempotencyRecord> IdempotencyRecords => Set<IdempotencyRecord>();

    public DbSet<FiscalJob> FiscalJobs => Set<FiscalJob>();

    public DbSet<Courier> Couriers => Set<Courier>();
    // Müşteri ekranı
    public DbSet<CustomerDisplayMedia> CustomerDisplayMedia => Set<CustomerDisplayMedia>();
    public DbSet<CustomerDisplayConfig> CustomerDisplayConfigs => Set<CustomerDisplayConfig>();
    // Rezervasyon ve Etkinlik.
    public DbSet<Reservation> Reservations => Set<Reservation>();
    public DbSet<ReservationSettings> ReservationSettings => Set<ReservationSettings>();
    public DbSet<SetMenu> SetMenus => Set<SetMenu>();
    public DbSet<ReservationPreOrder> ReservationPreOrders => Set<ReservationPreOrder>();
    public DbSet<ReportSettings> ReportSettings => Set<ReportSettings>();
    public DbSet<QrTableRequest> QrTableRequests => Set<QrTableRequest>();
    public DbSet<QrMenuStat> QrMenuStats => Set<QrMenuStat>();

    /// <summary>
    /// Lookup hashes are filled on add, and these rows are left out of the audit trail.
    /// </summary>
    public DbSet<IncomingCallRecord> IncomingCalls => Set<IncomingCallRecord>();
    public DbSet<BlockedCaller> BlockedCallers => Set<BlockedCaller>();

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // Model-wide defaults: decimals get precision 18 and scale 2, strings get length 200.
        // Explicit settings in the entity configurations override them.
        configurationBuilder.Properties<decimal>().HavePrecision(18, 2);
        configurationBuilder.Properties<string>().HaveMaxLength(200);
        // SQL Server's columns come from the migrations; other providers (the SQLite stand-in)
        // build them from the model, where a non-nullable string would turn into NOT NULL although
        // the entities leave such strings null (receipt texts, audit changes).
        if (!Database.IsSqlServer())
        {
            // With this convention removed, non-nullable reference strings are mapped as optional
            // columns on these providers.
            configurationBuilder.Conventions.Remove(typeof(NonNullableReferencePropertyConvention));
            // SQLite can neither compare nor order DateTimeOffset: the stand-in stores the UTC ticks
            // (fixed width, so text order is time order) followed by the offset, which keeps both.
            configurationBuilder.Properties<DateTimeOffset>().HaveConversion<SortableDateTimeOffsetConverter>();
        }
    }

    /// <summary>
    /// Writes the UTC ticks as 19 zero-padded digits, then the offset's sign, hours and minutes.
    /// For example, ticks 638000000000000000 at +03:00 become "0638000000000000000+0300". Reading
    /// parses characters 0–18 as UTC ticks, character 19 as the sign and 20–23 as hhmm, then
    /// converts to that offset, so both the instant and the offset come back. The "hhmm" format
    /// drops a negative span's sign, so the sign is written separately.
    /// </summary>
    private sealed class SortableDateTimeOffsetConverter() : Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<DateTimeOffset, string>(
        v => v.UtcTicks.ToString("D19") + (v.Offset < TimeSpan.Zero ? "-" : "+") + v.Offset.ToString("hhmm"),
        v => new DateTimeOffset(long.Parse(v.Substring(0, 19)), TimeSpan.Zero)
            .ToOffset((v[19] == '-' ? -1 : 1) * new TimeSpan(int.Parse(v.Substring(20, 2)), int.Parse(v.Substring(22, 2)), 0)));

    // Bütün Guid anahtarlar istemci tarafından atanır (offline-safe UUID);
    // veritabanı değer üretmez.
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Applied before the loop so that the column types and keys set by those configurations
        // are visible to it.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(PosDbContext).Assembly);

        foreach (var entity in modelBuilder.Model.GetEntityTypes())
        {
            // nvarchar(max) is SQL Server's; other providers (the SQLite stand-in) map the type
            // themselves.
            if (!Database.IsSqlServer())
                foreach (var property in entity.GetProperties().Where(p => p.GetColumnType() == "nvarchar(max)"))
                    property.SetColumnType(null);

            // Keyless entities yield an empty property list. For keyed ones, every Guid key part
            // is marked as never generated, so EF keeps the value the entity already carries.
            var key = entity.FindPrimaryKey();
            foreach (var property in key?.Properties ?? [])
            {
                if (property.ClrType == typeof(Guid))
                {
                    property.ValueGenerated = Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never;
                }
            }
        }
    }

    // Kaydetmez: olay bekleyen değişikliklerle birlikte bir sonraki
    // SaveChanges'te denetim zincirine girer.
    public void AddSecurityEvent(string operation, string entityType, string entityId, object? details = null)
    {
        // Builds an Added Security audit row from the current audit identity, with details as
        // compact JSON or null. SaveChangesAsync later picks up Added AuditLog rows and seals them
        // ahead of its own staged rows. EnforceImmutabilityAsync also calls this for reclose
        // events.
        AuditLogs.Add(new AuditLog(DateTimeOffset.UtcNow,
            _audit.UserId, _audit.UserName, _audit.DeviceId, _audit.ApprovedByUserId,
            operation, entityType, entityId, AuditAction.Security,
            details is null ? null : JsonSerializer.Serialize(details, AuditJson)));
    }

    // Yeniden kapama izninin kapsamı; Dispose izni ve denetlenen seans
    // kümesini temizler.
    private sealed class RecloseScope(PosDbContext db) : IDisposable
    {
        /// <summary>
        /// Set to null on the first Dispose, so later Dispose calls do nothing.
        /// </summary>
        private PosDbContext? _db = db;

        public void Dispose()
        {
            if (_db is null) return;
            // Null closes the scope, so InRecloseScope returns false for every day again.
            _db._recloseDays = null;
            _db._recloseAudited.Clear();
            _db = null;
        }
    }

    /// <summary>
    /// Null when no reclose scope is open; otherwise holds the days on which reclose actions are
    /// allowed.
    /// </summary>
    private HashSet<DateOnly>? _recloseDays;
    // Aynı seansın yeniden kapama olayı bir kapsam içinde tek kez denetlenir.
    private readonly HashSet<Guid> _recloseAudited = new();

    public IDisposable BeginReclose(IReadOnlyCollection<DateOnly> days)
    {
        // Only one scope can be open at a time; the previous one must be disposed before a new one
        // is opened.
        if (_recloseDays is not null)
            throw new InvalidOperationException("Yeniden kapama izni zaten açık.");
        // Copied into a new set, so duplicate days collapse and later changes to the caller's
        // collection have no effect.
        _recloseDays = days.ToHashSet();
        _recloseAudited.Clear();
        return new RecloseScope(this);
    }

    /// <summary>
    /// False whenever no scope is open.
    /// </summary>
    private bool InRecloseScope(DateOnly day) => _recloseDays?.Contains(day) == true;

    // İzinli gün kümesindeki bir kasa seansının Açık → Kapalı geçişi; seansın
    // iş günü değişmemiş olmalıdır.
    private bool IsRecloseSessionClose(Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry entry, CashRegisterSession s)
        => InRecloseScope(s.BusinessDate) && entry.State == EntityState.Modified
           && !entry.Property(nameof(CashRegisterSession.BusinessDate)).IsModified
           && (CashSessionStatus)entry.Property(nameof(CashRegisterSession.Status)).OriginalValue! == CashSessionStatus.Open
           && s.Status == CashSessionStatus.Closed;

    /// <summary>
    /// The synchronous save blocks on the async path, so both run the same checks, hooks and
    /// sealing.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
        => SaveChangesAsync(acceptAllChangesOnSuccess).GetAwaiter().GetResult();

    // Denetim ve mali kayıtlar değiştirilemez; kapanmış iş günlerine dokunan
    // değişiklikler reddedilir. İzinli yeniden kapama yalnız kasa seansının
    // kapatılmasına ve gün kapanış zamanının ileri alınmasına izin verir; her
    // seans için bir güvenlik olayı yazılır.
    private async Task EnforceImmutabilityAsync(CancellationToken ct)
    {
        // Read from settings lazily, at most once per save, and reused as the closed-day floor
        // further down.
        DateOnly? today = null;

        // First pass: per-type rules on the tracked entry's state. Added entries pass every case
        // here.
        foreach (var entry in ChangeTracker.Entries())
        {
            switch (entry.Entity)
            {
                // A day row may be edited while it is today's business date or later. A locked day
                // may only be edited inside a reclose scope, and only when ClosedAt moves later.
                // Any other edit or any deletion throws.
                case BusinessDay day:
                    // The ??= assignment runs the settings query only when a modified day row is
                    // actually met.
                    if (entry.State == EntityState.Modified &&
                        day.Date >= (today ??= await CurrentBusinessDateAsync(ct)))
                        break;
                    // Example: day D is in scope, ClosedAt was 22:00 and is now 23:30, so the edit
                    // is accepted. Moving it back to 21:00 falls through to the throw.
                    if (entry.State == EntityState.Modified &&
                        InRecloseScope(day.Date) &&
                        entry.Property(nameof(BusinessDay.ClosedAt)).IsModified &&
                        (DateTimeOffset)entry.Property(nameof(BusinessDay.ClosedAt)).CurrentValue!
                            > (DateTimeOffset)entry.Property(nameof(BusinessDay.ClosedAt)).OriginalValue!)
                        break;
                    if (entry.State is EntityState.Deleted or EntityState.Modified)
                        throw new DomainException("record_immutable");
                    break;
                // Audit and fiscal report rows are append-only: both modification and deletion are
                // rejected.
                case AuditLog:
                case FiscalReportRecord:
                case FiscalCancellation:
                case FiscalReturn:
                    if (entry.State is EntityState.Deleted or EntityState.Modified)
                        throw new DomainException("record_immutable");
                    break;
                // These rows may be updated but never deleted.
                case FiscalReconciliationRun:
                case FiscalReconciliationItem:
                case Order:
                case OrderLine:
                case OrderLineModifier:
                case Payment:
                case CashRegister:
                case OwnerAccount:
                    if (entry.State == EntityState.Deleted)
                        throw new DomainException("record_immutable");
                    break;
                // Cash, stock movement and menu import records are append-only as well.
                case CashMovement:
                case CashCountLine:
                case CashWithdrawalSettlement:
                case StockMovement:
                case MenuPackageImport:
                    if (entry.State is EntityState.Deleted or EntityState.Modified)
                        throw new DomainException("record_immutable");
                    break;
                // For stock documents, the status loaded from the database decides which edits are
                // allowed.
                case StockDocument document:
                    if (entry.State == EntityState.Deleted)
                        throw new DomainException("record_immutable");
                    if (entry.State == EntityState.Modified)
                    {
                        // Taslak serbestçe düzenlenir; işlenmiş belge yalnız iptal edilebilir.
                        var originalStatus = (StockDocumentStatus)entry.Property(nameof(StockDocument.Status)).OriginalValue!;
                        // A document whose original status is Pending can be edited freely. A
                        // Posted one may only change to Cancelled. Any other original status, or a
                        // Posted edit that keeps Posted, throws.
                        if (!(originalStatus == StockDocumentStatus.Pending ||
                              originalStatus == StockDocumentStatus.Posted && document.Status == StockDocumentStatus.Cancelled))
                            throw new DomainException("record_immutable");
                    }
                    break;
                // Lines follow their header's stored status: only lines of a Pending document may
                // be edited or removed.
                case StockDocumentLine line:
                    if (entry.State is EntityState.Deleted or EntityState.Modified)
                    {
                        var header = ChangeTracker.Entries<StockDocument>()
                            .FirstOrDefault(d => d.Entity.Id == line.DocumentId);
                        // Prefers the tracked header's original status, so a header moving away
                        // from Pending in the same save still counts as Pending. Otherwise one
                        // database read is made.
                        var status = header is not null
                            ? (StockDocumentStatus)header.Property(nameof(StockDocument.Status)).OriginalValue!
                            : await StockDocuments.AsNoTracking().Where(d => d.Id == line.DocumentId)
                                .Select(d => d.Status).FirstOrDefaultAsync(ct);
                        if (status != StockDocumentStatus.Pending)
                            throw new DomainException("record_immutable");
                    }
                    break;
                // A session can never be deleted. It may be modified only while its stored status
                // is not Closed, which includes the Open → Closed change.
                case CashRegisterSession:
                    if (entry.State is EntityState.Deleted or EntityState.Modified &&
                        (entry.State == EntityState.Deleted ||
                         (CashSessionStatus)entry.Property(nameof(CashRegisterSession.Status)).OriginalValue! == CashSessionStatus.Closed))
                        throw new DomainException("record_immutable");
                    break;
            }
        }

        // Değişikliklerin dokunduğu iş günleri toplanır.
        var dates = new HashSet<DateOnly>();
        // Lines and payments carry no date of their own; they are mapped to their order's business
        // date below.
        var orderIds = new HashSet<Guid>();
        var recloseSessions = new List<CashRegisterSession>();

        // Second pass: collects every business date touched by this save, to check it against
        // closed days.
        foreach (var entry in ChangeTracker.Entries())
        {
            if (entry.State is EntityState.Detached or EntityState.Unchanged)
                continue;

            switch (entry.Entity)
            {
                // For a modified order, both the new and the original date are added, so moving an
                // order into or out of a closed day is caught.
                case Order order:
                    dates.Add(order.BusinessDate);
                    if (entry.State == EntityState.Modified)
                        dates.Add((DateOnly)entry.Property(nameof(Order.BusinessDate)).OriginalValue!);
                    break;
                case OrderLine orderLine:
                    orderIds.Add(orderLine.OrderId);
                    break;
                case Payment payment:
                    orderIds.Add(payment.OrderId);
                    break;
                // A permitted reclose close (see IsRecloseSessionClose) is set aside from the
                // closed-day check and handled after it; any other session change adds its date.
                case CashRegisterSession session:
                    if (IsRecloseSessionClose(entry, session))
                        recloseSessions.Add(session);
                    else
                        dates.Add(session.BusinessDate);
                    break;
                case SupplierPayment supplierPayment:
                    dates.Add(supplierPayment.BusinessDate);
                    break;
                // A movement's date is known only when its session is tracked in this context;
                // otherwise no date is added for it.
                case CashMovement movement:
                    var movementSession = ChangeTracker.Entries<CashRegisterSession>()
                        .FirstOrDefault(s => s.Entity.Id == movement.CashRegisterSessionId)?.Entity;
                    if (movementSession is not null)
                        dates.Add(movementSession.BusinessDate);
                    break;
            }
        }

        // A tracked order gives its current date; the rest are resolved with one query.
        var untracked = new List<Guid>();
        foreach (var id in orderIds)
        {
            var trackedOrder = ChangeTracker.Entries<Order>().FirstOrDefault(e => e.Entity.Id == id)?.Entity;
            if (trackedOrder is not null)
                dates.Add(trackedOrder.BusinessDate);
            else
                untracked.Add(id);
        }

        if (untracked.Count > 0)
        {
            // UnionWith removes dates that were already collected.
            dates.UnionWith(await Orders.AsNoTracking()
                .Where(o => untracked.Contains(o.Id))
                .Select(o => o.BusinessDate)
                .ToListAsync(ct));
        }

        // Nothing to check, so the settings and day queries are skipped entirely.
        if (dates.Count == 0 && recloseSessions.Count == 0)
            return;

        var floor = today ?? await CurrentBusinessDateAsync(ct);

        if (dates.Count > 0)
        {
            // A date is locked when a BusinessDay row exists for it and it is earlier than today's
            // business date. Dates with no day row are not blocked. The first locked date found is
            // reported.
            var closedDay = await BusinessDays.AsNoTracking()
                .Where(d => dates.Contains(d.Date) && d.Date < floor)
                .Select(d => d.Date)
                .FirstOrDefaultAsync(ct);
            // default(DateOnly) means no row matched, since FirstOrDefaultAsync returns it on an
            // empty result.
            if (closedDay != default)
                throw new DomainException("business_day_closed", closedDay.ToDateTime(TimeOnly.MinValue));
        }

        if (recloseSessions.Count == 0)
            return;

        // Only reclose sessions whose day is actually locked get a security event; closes on days
        // that are still open pass without one.
        var sessionDays = recloseSessions.Select(s => s.BusinessDate).ToHashSet();
        var lockedDays = (await BusinessDays.AsNoTracking()
            .Where(d => sessionDays.Contains(d.Date) && d.Date < floor)
            .Select(d => d.Date)
            .ToListAsync(ct)).ToHashSet();

        // HashSet.Add returns false for a session already audited in this scope, so repeated saves
        // write one event per session.
        foreach (var closedSession in recloseSessions.Where(s =>
                     lockedDays.Contains(s.BusinessDate) && _recloseAudited.Add(s.Id)))
        {
            // These events are added before SaveChangesAsync collects Added AuditLog rows, so they
            // are sealed in this same save.
            AddSecurityEvent("day.reclose.cash-close", "CashRegisterSession", closedSession.Id.ToString(),
                new
                {
                    Date = closedSession.BusinessDate.ToString("yyyy-MM-dd"),
                    closedSession.RegisterName,
                    closedSession.CountedCash,
                    closedSession.ExpectedCash
                });
        }
    }

    private async Task<DateOnly> CurrentBusinessDateAsync(CancellationToken ct)
    {
        // The hour offset comes from the singleton settings row. A missing row or null value gives
        // 0.
        var shift = await Settings.AsNoTracking()
            .Where(s => s.Id == RestaurantSettings.SingletonId)
            .Select(s => (int?)s.BusinessDayStartHour).FirstOrDefaultAsync(ct) ?? 0;
        // Example: start hour 4 and local time 02:30 give a time 4 hours earlier, which falls on
        // the previous calendar date. Work before 04:00 therefore belongs to the prior business
        // day.
        return DateOnly.FromDateTime(DateTimeOffset.Now.AddHours(-shift).DateTime);
    }

    private void ApplyComputedFields()
    {
        // Telefon arama özeti tek noktada, SaveChanges'te hesaplanır.
        foreach (var entry in ChangeTracker.Entries<Customer>())
        {
            // Recomputed only for new customers or when Phone is marked modified, which keeps the
            // hash in step with the number.
            if (entry.State is EntityState.Added or EntityState.Modified
                && (entry.State == EntityState.Added
                    || entry.Property(c => c.Phone).IsModified))
            {
                entry.Entity.SetPhoneLookupHash(FieldEncryption.LookupHash(entry.Entity.Phone));
            }
        }

        // Call records get their hash only when added.
        foreach (var entry in ChangeTracker.Entries<IncomingCallRecord>().Where(e => e.State == EntityState.Added))
            entry.Entity.SetPhoneLookupHash(FieldEncryption.LookupHash(entry.Entity.Phone));
    }

    private List<AuditLog> BuildAuditEntries()
    {
        // Every row built in one save shares this timestamp.
        var now = DateTimeOffset.UtcNow;
        var entries = new List<AuditLog>();

        foreach (var entry in ChangeTracker.Entries())
        {
            // Skips the audit rows themselves, the separately chained stock movements, and
            // bookkeeping types, as well as any entry with nothing to persist.
            if (entry.Entity is AuditLog or StockMovement or StockLineState or IdempotencyRecord or FiscalJob or QrMenuStat or IncomingCallRecord ||
                entry.State is EntityState.Detached or EntityState.Unchanged)
            {
                continue;
            }

            // Any remaining state here is Modified.
            var action = entry.State switch
            {
                EntityState.Added => AuditAction.Added,
                EntityState.Deleted => AuditAction.Deleted,
                _ => AuditAction.Modified
            };

            var changes = Describe(entry, action);

            // A modification whose values did not really change yields null and is dropped. Added
            // and Deleted rows are kept even when Describe returns null.
            if (action == AuditAction.Modified && changes is null)
                continue;

            // The entity type is recorded by its short CLR name, and the operation name comes from
            // the audit context.
            entries.Add(new AuditLog(now, _audit.UserId, _audit.UserName, _audit.DeviceId,
                _audit.ApprovedByUserId,
                _audit.Operation, entry.Metadata.ClrType.Name, KeyOf(entry), action, changes));
        }

        return entries;
    }

    /// <summary>
    /// Joins the key values with ':' in invariant culture; for example, a composite key of a Guid
    /// and 3 becomes "&lt;guid&gt;:3". An entity without a primary key yields "?".
    /// </summary>
    private static string KeyOf(Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry entry)
    {
        var key = entry.Metadata.FindPrimaryKey();
        if (key is null) return "?";

        return string.Join(":", key.Properties.Select(p =>
            Convert.ToString(entry.Property(p.Name).CurrentValue,
                System.Globalization.CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Matched by exact ordinal name on every entity type, whatever the entity.
    /// </summary>
    private static readonly HashSet<string> MaskedProperties = new(StringComparer.Ordinal)
    {
        "PinHash", "SecurityStamp", "SecretHash",
        "Phone", "PhoneLookupHash", "Email", "AddressLine",
        "Directions", "DeliveryAddress", "CustomerLabelName"
    };

    /// <summary>
    /// Compact JSON for both security details and change descriptions.
    /// </summary>
    private static readonly JsonSerializerOptions AuditJson = new() { WriteIndented = false };

    /// <summary>
    /// Returns JSON of property values: current values for Added, original values for Deleted, and
    /// from/to pairs for Modified. It returns null when nothing was recorded.
    /// </summary>
    private static string? Describe(Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry entry, AuditAction action)
    {
        var changes = new Dictionary<string, object?>(StringComparer.Ordinal);

        foreach (var property in entry.Properties)
        {
            var name = property.Metadata.Name;
            // The concurrency token changes on every update and is left out of the description.
            if (name == "RowVersion")
            {
                continue;
            }

            // A property is masked if its name is listed, if it carries the encrypted-column
            // annotation, or if it is a blocked caller's reason.
            var sensitive =
                MaskedProperties.Contains(name) ||
                property.Metadata.FindAnnotation("Galvotec:Encrypted") is not null ||
                (entry.Entity is BlockedCaller && name == nameof(BlockedCaller.Reason));

            switch (action)
            {
                case AuditAction.Added:
                    // Nulls are omitted for new rows but kept for deletions.
                    if (property.CurrentValue is null) continue;
                    changes[name] = sensitive ? "***" : property.CurrentValue;
                    break;
                case AuditAction.Deleted:
                    changes[name] = sensitive ? "***" : property.OriginalValue;
                    break;
                default:
                    // The extra Equals check drops properties flagged as modified whose value
                    // stayed the same. Masked properties still show that a change happened, but
                    // not the values.
                    if (property.IsModified && !Equals(property.OriginalValue, property.CurrentValue))
                        changes[name] = sensitive
                            ? (object?)new { from = "***", to = "***" }
                            : new { from = property.OriginalValue, to = property.CurrentValue };
                    break;
            }
        }

        // An empty dictionary gives null, which lets BuildAuditEntries skip modifications with no
        // real change.
        return changes.Count == 0 ? null : JsonSerializer.Serialize(changes, AuditJson);
    }

    // Zincir aynı transaction'da imzalanır: kilit al → son kaydı oku →
    // mühürle → kaydet → commit. Hata olursa bu turda eklenen denetim
    // satırları ayrılır, mühürler ve stok tüketimi geri alınır.
    public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        // Makes the entry states current before the immutability checks read them. After the hook
        // and after stock consumption, DetectChanges runs again.
        ChangeTracker.DetectChanges();
        await EnforceImmutabilityAsync(cancellationToken);
        // Kayıt öncesi kanca (varsa) çalışır; eklediği değişiklikler yeniden algılanır.
        if (_saveHook is not null) { await _saveHook.BeforeSaveAsync(this, cancellationToken); ChangeTracker.DetectChanges(); }
        // Runs before audit building, so changes to the computed hash appear in the audit trail,
        // masked.
        ApplyComputedFields();
        // Stok tüketimi denetim kayıtları oluşturulmadan önce uygulanır.
        StockConsumptionBatch? stockBatch = null;
        // Consumption runs before movement and audit rows are collected, so its changes are
        // audited and its movements sealed in this save.
        if (_stockPolicy?.IsEnabled == true)
        {
            stockBatch = await StockConsumptionEngine.ApplyAsync(this, _audit, cancellationToken,
                _stockPolicy.RecipesEnabled);
            if (stockBatch is not null)
                ChangeTracker.DetectChanges();
        }

        // Audit rows added earlier, by callers or by AddSecurityEvent, are captured before the
        // staged rows join the context. This keeps the two groups apart for sealing and rollback.
        var entries = ChangeTracker.Entries<AuditLog>().Where(e => e.State == EntityState.Added)
            .Select(e => e.Entity).ToList();
        var stockEntries = ChangeTracker.Entries<StockMovement>().Where(e => e.State == EntityState.Added)
            .Select(e => e.Entity).ToList();
        var staged = BuildAuditEntries();

        // Zincire girecek kayıt yoksa doğrudan kaydedilir
        if (staged.Count == 0 && entries.Count == 0 && stockEntries.Count == 0)
        {
            // With nothing to chain, no transaction or lock is needed.
            return await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        }

        // A transaction is opened only when none is active. Otherwise the caller's transaction
        // holds the locks and decides the commit.
        var tx = Database.CurrentTransaction is null
            ? await Database.BeginTransactionAsync(cancellationToken) : null;
        try
        {
            try
            {
                // The lock is owned by the transaction and held until it ends. Concurrent savers
                // therefore wait between reading the chain tail and committing, instead of
                // chaining onto the same row.
                if (staged.Count > 0 || entries.Count > 0)
                {
                    if (Database.IsSqlServer())
                        await Database.ExecuteSqlRawAsync(ChainLockSql, cancellationToken);

                    // An empty table starts the chain at sequence 0 with the previous hash
                    // "GENESIS".
                    var auditEvent = await AuditLogs.AsNoTracking()
                        .OrderByDescending(a => a.Sequence)
                        .Select(a => new { a.Sequence, a.Hash })
                        .FirstOrDefaultAsync(cancellationToken);
                    var auditSeal = auditEvent?.Sequence ?? 0;
                    var auditHash = auditEvent?.Hash ?? "GENESIS";
                    // Rows added earlier are sealed before staged ones. Each row takes the
                    // previous row's hash. Example: tail sequence 41 and two earlier rows give 42
                    // and 43; staged rows continue from 44.
                    foreach (var row in entries.Concat(staged))
                    {
                        row.Seal(++auditSeal, auditHash);
                        auditHash = row.Hash;
                    }
                    // Staged rows join the context only after they are sealed.
                    AuditLogs.AddRange(staged);
                }

                if (stockEntries.Count > 0)
                {
                    if (Database.IsSqlServer())
                        await Database.ExecuteSqlRawAsync(StockChainLockSql, cancellationToken);

                    // The stock chain has its own tail, starting at 0 with "STOCK-GENESIS" when
                    // empty.
                    var stockEvent = await StockMovements.AsNoTracking()
                        .OrderByDescending(m => m.Sequence)
                        .Select(m => new { m.Sequence, m.Hash })
                        .FirstOrDefaultAsync(cancellationToken);
                    var stockSeal = stockEvent?.Sequence ?? 0;
                    var stockHash = stockEvent?.Hash ?? "STOCK-GENESIS";
                    foreach (var row in stockEntries)
                    {
                        row.Seal(++stockSeal, stockHash);
                        stockHash = row.Hash;
                    }
                }

                // Writes everything, including the sealed rows, in one batch within the
                // transaction.
                var result = await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);

                if (tx is not null)
                {
                    // Only a transaction opened here is committed here.
                    await tx.CommitAsync(cancellationToken);
                }

                return result;
            }
            catch
            {
                // Bu turda eklenen denetim satırları ayrılır; önceden eklenmiş
                // satırların mührü geri alınır ki yeniden denemede tekrar mühürlensin.
                foreach (var row in staged)
                    Entry(row).State = EntityState.Detached;
                // Earlier rows are unsealed so that a retry seals them against whatever the chain
                // tail is then.
                foreach (var row in entries)
                    row.Unseal();
                if (stockBatch is not null)
                    StockConsumptionEngine.Rollback(this, stockBatch);
                // After restoring the tracked state, the original exception is rethrown unchanged.
                throw;
            }
        }
        finally
        {
            // Disposing a transaction that was never committed rolls it back and releases the
            // application locks.
            if (tx is not null)
            {
                await tx.DisposeAsync();
            }
        }
    }
}
