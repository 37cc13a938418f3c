using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Backup;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Contracts.Settings;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Health;
using Galvotec.Pos.Contracts.Connections;
using Galvotec.Pos.Contracts.Import;
using Galvotec.Pos.Contracts.MultiBranch;
using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Contracts.Notifications;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Contracts.SystemInfo;
using Galvotec.Pos.Contracts.Update;
using Galvotec.Pos.Contracts.CustomerDisplay;
using Galvotec.Pos.Contracts.CallerId;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services.Setup;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Insights;
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Users;
using Galvotec.Pos.Contracts.Reports.Executive;

namespace Galvotec.Pos.Desktop.Services.Api;

/// <summary>
/// Strongly-typed client for the GALVOTEC POS Server REST API.
/// </summary>
public interface IPosApi
{
    // --- Auth (v2.3 device provisioning + login) ---
    Task SetupAsync(SetupRequest request, CancellationToken ct = default);
    Task<UserDto?> UnlockUserAsync(Guid userId, CancellationToken ct = default);
    Task<DeviceDto> UpdateDeviceAsync(Guid deviceId, UpdateDeviceRequest request, CancellationToken ct = default);
    Task<DeviceDto> UnlockDeviceAsync(Guid deviceId, CancellationToken ct = default);

    /// <summary>
    /// An account payment returns the updated customer, so the caller can refresh the balance from
    /// the response.
    /// </summary>
    Task<CustomerDto> TakeAccountPaymentAsync(Guid customerId, AccountPaymentRequest request, CancellationToken ct = default);

    // --- Backup ---
    Task<IReadOnlyList<BackupEntryDto>> GetBackupsAsync(CancellationToken ct = default);
    Task<BackupEntryDto> CreateBackupAsync(CreateBackupNowRequest request, CancellationToken ct = default);
    Task<BackupSettingsDto> GetBackupSettingsAsync(CancellationToken ct = default);
    Task<BackupSettingsDto> SaveBackupSettingsAsync(UpdateBackupSettingsRequest request, CancellationToken ct = default);
    /// <summary>File/Name là GUID server trả trong BackupEntryDto — KHÔNG BAO GIỜ là đường dẫn.
    /// approvalPin is sent as the x-approval-pin header (server requires ManageBackups + PIN).</summary>
    Task<RestoreBackupResultDto> RestoreBackupAsync(RestoreBackupRequest request, string approvalPin, CancellationToken ct = default);

    /// <summary>Download the backup archive as it stays on the server — the file is what the server
    /// wrote, never re-encoded over the network. Used by the download control in the cloud
    /// window and by the local list's right-click menu. The save dialog is the caller's job; this
    /// only moves bytes.</summary>
    Task DownloadBackupAsync(string fileName, Stream destination, CancellationToken ct = default);

    /// <summary>Отправить .ordbk во временное место — затем сервер проверяет хеш и подпись.</summary>
    Task<BackupImportResultDto> ImportBackupAsync(Stream source, string fileName, CancellationToken ct = default);

    // --- Bank EoD sync status — banking runs on the server; these relay it ---
    Task<BankEodStatusDto> GetBankEodStatusAsync(CancellationToken ct = default);
    /// <summary>
    /// A retry returns the fresh status. Read the outcome from the returned DTO.
    /// </summary>
    Task<BankEodStatusDto> RetryBankEodAsync(CancellationToken ct = default);

    // --- Cash withdrawals (Kasa çekmeleri) ---
    // personnelAdvance is supplied only by the dedicated staff-advance action.
    Task<CashSessionDto> AddCashWithdrawalAsync(Guid sessionId, CashWithdrawalRequest request, string approvalPin, CancellationToken ct = default);
    Task<IReadOnlyList<OpenCashWithdrawalDto>> GetOpenCashWithdrawalsAsync(CancellationToken ct = default);
    /// <summary>
    /// Settling needs approvalPin, like adding a withdrawal.
    /// </summary>
    Task SettleCashWithdrawalAsync(Guid movementId, CashWithdrawalSettleRequest request, string approvalPin, CancellationToken ct = default);
    /// <summary>Withdrawals for any date range and state. The category limits to CariHesap (companies)
    /// or PersonnelAdvance — an empty category returns both, which would hide a company's open pot
    /// among staff advances.</summary>
    Task<CashWithdrawalReportDto> GetCashWithdrawalReportAsync(DateOnly from, DateOnly to, string user, CashWithdrawalState? state, CancellationToken ct = default, string category = null);
    Task<CashWithdrawalSettingsDto> GetCashWithdrawalSettingsAsync(CancellationToken ct = default);
    Task<CashWithdrawalSettingsDto> SaveCashWithdrawalSettingsAsync(CashWithdrawalSettingsRequest request, CancellationToken ct = default);

    // --- Owner draws (Patron Tarafından Çekilen Para ve Hesaplar) ---
    // One screen serves staff and patron (a defensive staff device sees the same report + posts staff
    // draws); account CRUD + migrate are patron-only. approvalPin is sent as the header the guard wants.
    Task<CashSessionDto> AddOwnerDrawAsync(Guid sessionId, OwnerDrawRequest request, string approvalPin, CancellationToken ct = default);
    /// <summary>
    /// Reversal is by the movement id of the draw, not the session id.
    /// </summary>
    Task ReverseOwnerDrawAsync(Guid movementId, string approvalPin, CancellationToken ct = default);
    /// <summary>
    /// Null registerId or accountId means no filter on that field.
    /// </summary>
    Task<OwnerDrawReportDto> GetOwnerDrawReportAsync(DateOnly from, DateOnly to, Guid? registerId, Guid? accountId, CancellationToken ct = default);
    /// <summary>Active cash registers — read-only dropdown source for the owner-withdrawal "Çekildiği yer" field and the no-session owner-withdrawal surface.</summary>
    Task<IReadOnlyList<CashRegisterDto>> GetCashRegistersAsync(CancellationToken ct = default);
    /// <summary>Create (POST) when id is null, update (PUT) when present — one server guard serves both.</summary>
    Task<IReadOnlyList<CashRegisterDto>> SaveCashRegisterAsync(Guid? id, CashRegisterRequest request, CancellationToken ct = default);
    /// <summary>
    /// Save methods for accounts and registers return the whole list after the change, not just the
    /// saved row.
    /// </summary>
    Task<IReadOnlyList<OwnerAccountDto>> GetOwnerAccountsAsync(CancellationToken ct = default);
    /// <summary>Create (POST) when id is null, update (PUT) when present — one server guard serves both.</summary>
    Task<IReadOnlyList<OwnerAccountDto>> SaveOwnerAccountAsync(Guid? id, OwnerAccountRequest request, CancellationToken ct = default);

    // --- External connections ---
    /// <summary>Fiscal + Delivery + Backup readiness in one call. A partial server failure still
    /// returns rows for the areas that answered — one broken connection never blanks the page.</summary>
    Task<ConnectionsOverviewDto> GetConnectionsAsync(CancellationToken ct = default);
    /// <summary>Full fiscal detail for the Fiscal connection page.</summary>
    Task<FiscalSettingsDto> GetFiscalSettingsAsync(CancellationToken ct = default);
    /// <summary>Lightweight fiscal snapshot for list/poll surfaces. Does not enumerate serial ports.</summary>
    Task<FiscalSettingsDto> GetFiscalSettingsQuickAsync(CancellationToken ct = default);
    /// <summary>Save fiscal settings. <paramref name="approvalPin"/> is sent as the x-approval-pin
    /// header on the provider-driver switch.</summary>
    Task<FiscalSettingsDto> SaveFiscalSettingsAsync(UpdateFiscalSettingsRequest request, string approvalPin, CancellationToken ct = default);
    /// <summary>The Test button uses this.</summary>
    Task<FiscalTestResultDto> TestFiscalAsync(CancellationToken ct = default);
    /// <summary>Discover readable-port probe candidates.
    /// Callers must pass a cancellation token they can abandon.</summary>
    Task<IReadOnlyList<FiscalDiscoveredDeviceDto>> DiscoverFiscalAsync(CancellationToken ct = default);
    /// <summary>OS-visible serial ports. Abandonable tokens only.</summary>
    Task<FiscalPortsDto> GetFiscalPortsAsync(CancellationToken ct = default);
    /// <summary>Operational feed for Bugün-satışlar fiscal action strips.</summary>
    Task<FiscalPendingSalesDto> GetFiscalPendingSalesAsync(CancellationToken ct = default);
    /// <summary>
    /// A read without a PIN. Only saves carry approvalPin.
    /// </summary>
    Task<DeliveryConnectionDto> GetDeliveryConnectionAsync(CancellationToken ct = default);
    /// <summary>PIN carries the x-approval-pin header; server verifies ManageConnections before
    /// mutating the master + per-channel enable flags.</summary>
    Task<DeliveryConnectionDto> SaveDeliveryConnectionAsync(UpdateDeliveryConnectionRequest request, string approvalPin, CancellationToken ct = default);
    /// <summary>Per-channel save — Jahez/Getir/YemekSepeti/HungerStation each get
    /// their own endpoint and key/secret shape.</summary>
    Task<DeliveryConnectionDto> SaveDeliveryChannelAsync(DeliveryChannel channel, SaveDeliveryChannelRequest request, string approvalPin, CancellationToken ct = default);
    /// <summary>Test connection — server hits the channel's <c>connection/test</c> endpoint.</summary>
    Task<DeliveryTestResultDto> TestDeliveryConnectionAsync(CancellationToken ct = default);
    Task<LoyaltyConnectionDto> GetLoyaltyConnectionAsync(CancellationToken ct = default);
    /// <summary>
    /// Saving the loyalty connection needs approvalPin.
    /// </summary>
    Task<LoyaltyConnectionDto> SaveLoyaltyConnectionAsync(UpdateLoyaltyConnectionRequest request, string approvalPin, CancellationToken ct = default);
    Task<LoyaltyTestResultDto> TestLoyaltyConnectionAsync(CancellationToken ct = default);
    Task<CloudBackupStatusDto> GetCloudBackupAsync(CancellationToken ct = default);
    /// <summary>Disable-only on the v2.16 wire — sending Enabled=true is ignored server-side
    /// (enable happens in the wizard's License step).</summary>
    Task<CloudBackupStatusDto> SetCloudBackupAsync(UpdateCloudBackupRequest request, CancellationToken ct = default);
    /// <summary>When eligible, queues/waits for vault create + upload + verify.</summary>
    Task<CloudBackupUploadResultDto> UploadBackupNowAsync(CancellationToken ct = default);
    Task<CloudBackupListDto> ListCloudBackupsAsync(CancellationToken ct = default);
    /// <summary>
    /// Restoring from the cloud needs approvalPin, like a local restore.
    /// </summary>
    Task<RestoreBackupResultDto> RestoreFromCloudAsync(RestoreFromCloudRequest request, string approvalPin, CancellationToken ct = default);
    /// <summary>May return the challenge code in the result — the caller surfaces it in its status row.</summary>
    Task<RecoveryEmailStartResultDto> StartRecoveryEmailAsync(RecoveryEmailStartDto request, CancellationToken ct = default);
    Task<RecoveryStatusDto> VerifyRecoveryEmailAsync(RecoveryEmailVerifyDto request, CancellationToken ct = default);
    /// <summary>
    /// The email variant does not return the secret. Only RevealRecoveryKitAsync carries it.
    /// </summary>
    Task<RecoveryKitEmailResultDto> EmailRecoveryKitAsync(RecoveryKitRequest request, string approvalPin, CancellationToken ct = default);
    /// <summary>Same route as email, different delivery — the one call that carries the secret.
    /// <see cref="Galvotec.Pos.Contracts.Connections.RecoveryKitDocumentDto"/> carries it present only here.</summary>
    Task<RecoveryKitDocumentDto> RevealRecoveryKitAsync(RecoveryKitRequest request, string approvalPin, CancellationToken ct = default);

    // --- Loyalty punch-card (/loyalty/counter/topups) ---
    /// <summary>Counter presets + max-entry ceiling for the top-up screen.</summary>
    Task<LoyaltyCounterTopUpSettingsDto> GetLoyaltyCounterTopUpSettingsAsync(CancellationToken ct = default);
    /// <summary>Hesabıma aktar — creates one TopUp awaiting external Citrus confirmation. On transport
    /// failure or a post-persist response-processing error the caller polls the reconciliation
    /// endpoint for the idempotencyKey before retrying; the caller NEVER shows "money loaded" and
    /// NEVER falls back to a loyalty point. <paramref name="approvalPin"/> travels as x-approval-pin.</summary>
    Task<LoyaltyCounterTopUpDto> CreateLoyaltyCounterTopUpAsync(LoyaltyCounterTopUpRequest request, string approvalPin, CancellationToken ct = default);
    /// <summary>Recent top-ups, newest terminal state first while Pending rows are always returned.</summary>
    Task<IReadOnlyList<LoyaltyCounterTopUpDto>> ListLoyaltyCounterTopUpsAsync(DateOnly? date, CancellationToken ct = default);
    /// <summary>İptal (void) a SUCCEEDED top-up. The server refuses while any fiscal mapping references
    /// the top-up's settlement order — the caller surfaces the 409 as "iptal edilemiyor, işlenmiş fiş var".</summary>
    Task<LoyaltyCounterTopUpDto> VoidLoyaltyCounterTopUpAsync(Guid id, LoyaltyCounterTopUpVoidRequest request, string approvalPin, CancellationToken ct = default);
    /// <summary>Reprint an already-issued top-up receipt. Server refuses unless State == Succeeded.</summary>
    Task<LoyaltyCounterTopUpDto> ReprintLoyaltyCounterTopUpAsync(Guid id, CancellationToken ct = default);
    /// <summary>Pending → Abandoned. Use only when the customer refused to complete the transaction
    /// or after the insufficient-balance recovery flow; server refuses on a terminal (non-pending) row.</summary>
    Task<LoyaltyCounterTopUpDto> AbandonLoyaltyCounterTopUpAsync(Guid id, AbandonCounterTopUpRequest request, string approvalPin, CancellationToken ct = default);
    /// <summary>Independent reconciliation — reads cannot mutate Citrus. Used when
    /// the POST transport failed but the top-up may have been created server-side.</summary>
    Task<LoyaltyCounterTopUpReconciliationDto> GetLoyaltyCounterTopUpReconciliationAsync(DateOnly? date, CancellationToken ct = default);

    // --- System (v2.3.2) ---
    /// <summary>"Destek" page's version tile.</summary>
    Task<ServerInfoDto?> GetServerInfoAsync(CancellationToken ct = default);

    // --- Device provisioning (anonymous — authed via the setup pairing code, v2.30) ---
    Task<RegisterDeviceResponse> RegisterDeviceAsync(RegisterDeviceRequest request, CancellationToken ct = default);
    /// <summary>
    /// The login user list is fetched with device credentials, before any user has logged in.
    /// </summary>
    Task<IReadOnlyList<LoginUserDto>> GetLoginUsersAsync(DeviceCredentials device, CancellationToken ct = default);
    Task<LoginResponse> PinLoginAsync(PinLoginRequest request, CancellationToken ct = default);
    Task<LoginResponse> ChangePinAsync(ChangePinRequest request, CancellationToken ct = default);
    /// <summary>İşlem onayı — requires a logged-in device+user; verifies the PIN holds the scope/role.</summary>
    Task<VerifyApprovalResponse> VerifyApprovalAsync(VerifyApprovalRequest request, CancellationToken ct = default);

    // --- Menu ---
    Task<MenuFetchResult> GetMenuSnapshotAsync(string? etag, CancellationToken ct = default);
    Task<IReadOnlyList<CategoryDto>> GetCategoriesAsync(CancellationToken ct = default);
    /// <summary>id == null creates; otherwise updates.</summary>
    Task<CategoryDto> SaveCategoryAsync(Guid? id, CategoryRequest request, CancellationToken ct = default);
    Task<IReadOnlyList<ProductDto>> GetProductsAsync(CancellationToken ct = default);
    Task<ProductDto> SaveProductAsync(Guid? id, ProductRequest request, CancellationToken ct = default);
    Task<IReadOnlyList<TaxRateDto>> GetTaxRatesAsync(CancellationToken ct = default);
    Task<TaxRateDto> SaveTaxRateAsync(Guid? id, TaxRateRequest request, CancellationToken ct = default);
    Task<IReadOnlyList<ModifierGroupDto>> GetModifierGroupsAsync(CancellationToken ct = default);
    Task<ModifierGroupDto> SaveModifierGroupAsync(Guid? id, ModifierGroupRequest request, CancellationToken ct = default);

    // --- Floor ---
    Task<FloorDto> GetFloorAsync(CancellationToken ct = default);
    Task<AreaDto> SaveAreaAsync(Guid? id, AreaRequest request, CancellationToken ct = default);
    Task<TableDto> SaveTableAsync(Guid? id, TableRequest request, CancellationToken ct = default);
    Task CancelReservationAsync(Guid tableId, CancellationToken ct = default);

    // --- Orders ---
    Task<PagedResult<OrderSummaryDto>> GetOrdersAsync(OrderQuery query, CancellationToken ct = default);
    /// <summary>
    /// Null means the order was not found.
    /// </summary>
    Task<OrderDto?> GetOrderAsync(Guid orderId, CancellationToken ct = default);
    /// <summary>
    /// When idem is given, the server can recognise a repeated open and return the first result
    /// instead of opening a second order. Reuse the same token when retrying after a transport
    /// failure.
    /// </summary>
    Task<OrderDto> OpenOrderAsync(OpenOrderRequest request, IdempotencyToken? idem = null, CancellationToken ct = default);
    /// <summary>
    /// Reuse the same idempotency token when retrying an add. A fresh token on retry can add the
    /// lines twice.
    /// </summary>
    Task<OrderDto> AddLinesAsync(Guid orderId, AddLinesRequest request, IdempotencyToken? idem = null, CancellationToken ct = default);
    Task<OrderDto> UpdateLineAsync(Guid orderId, Guid lineId, UpdateLineRequest request, CancellationToken ct = default);
    Task<OrderDto> VoidLineAsync(Guid orderId, Guid lineId, VoidLineRequest request, string approvalPin, IdempotencyToken? idem = null, CancellationToken ct = default);
    Task<OrderDto> CompLineAsync(Guid orderId, Guid lineId, CompRequest request, string approvalPin, CancellationToken ct = default);
    Task<OrderDto> DiscountLineAsync(Guid orderId, Guid lineId, DiscountRequest request, string approvalPin, CancellationToken ct = default);
    Task<OrderDto> DiscountOrderAsync(Guid orderId, DiscountRequest request, string approvalPin, CancellationToken ct = default);
    Task<OrderDto> UncompLineAsync(Guid orderId, Guid lineId, string approvalPin, CancellationToken ct = default);
    Task<OrderDto> RemoveLineDiscountAsync(Guid orderId, Guid lineId, string approvalPin, CancellationToken ct = default);
    Task<OrderDto> RemoveOrderDiscountAsync(Guid orderId, string approvalPin, CancellationToken ct = default);
    Task<OrderDto> SetServiceChargeAsync(Guid orderId, ServiceChargeRequest request, string approvalPin, CancellationToken ct = default);
    Task<OrderDto> ReprintKitchenTicketsAsync(Guid orderId, CancellationToken ct = default);
    /// <summary>
    /// A retried send must reuse its idempotency token, or the kitchen may receive the tickets
    /// again.
    /// </summary>
    Task<OrderDto> SendToKitchenAsync(Guid orderId, IdempotencyToken? idem = null, CancellationToken ct = default);
    Task<TableRentSettingsDto> SetTableRentAsync(bool enabled, CancellationToken ct = default);
    /// <summary>
    /// Here approvalPin is optional, unlike most order mutations in this interface. Null sends no
    /// PIN.
    /// </summary>
    Task<OrderDto> TimeChargeAsync(Guid orderId, TimeChargeRequest request, string? approvalPin = null, IdempotencyToken? idem = null, CancellationToken ct = default);
    Task<OrderDto> MoveOrderAsync(Guid orderId, MoveOrderRequest request, string approvalPin, CancellationToken ct = default);
    Task<OrderDto> MergeOrderAsync(Guid orderId, MergeOrderRequest request, string approvalPin, CancellationToken ct = default);
    Task<OrderDto> SplitToOrderAsync(Guid orderId, SplitToOrderRequest request, string approvalPin, CancellationToken ct = default);
    Task<SplitPreviewResponse> SplitPreviewAsync(Guid orderId, SplitPreviewRequest request, CancellationToken ct = default);
    Task<OrderDto> ChangeWaiterAsync(Guid orderId, ChangeWaiterRequest request, string approvalPin, CancellationToken ct = default);
    Task<OrderDto> RequestBillAsync(Guid orderId, CancellationToken ct = default);
    /// <summary>
    /// This is the plain close. CloseOrderWithJobAsync is the variant that returns a job outcome.
    /// </summary>
    Task<OrderDto> CloseOrderAsync(Guid orderId, CancellationToken ct = default);
    /// <summary>
    /// Payments take an idempotency token. A retry after a timeout must reuse it so a payment is
    /// not recorded twice.
    /// </summary>
    Task<PaymentResponse> AddPaymentAsync(Guid orderId, AddPaymentRequest request, string approvalPin, IdempotencyToken? idem = null, CancellationToken ct = default);
    /// <summary>
    /// Voiding a payment needs both approvalPin and, on retry, the same idempotency token.
    /// </summary>
    Task<OrderDto> VoidPaymentAsync(Guid orderId, Guid paymentId, VoidPaymentRequest request, string approvalPin, IdempotencyToken? idem = null, CancellationToken ct = default);
    /// <summary>Void an order: releases its table and stock, and — if a fiscal receipt was already
    /// issued — fiscally reverses it (server-side). Manager-gated: CancelOrder scope + ApprovalPin.</summary>
    Task<OrderDto> CancelOrderAsync(Guid orderId, CancelOrderRequest request, string approvalPin, IdempotencyToken? idem = null, CancellationToken ct = default);

    // --- Customers ---
    Task<PagedResult<CustomerSummaryDto>> SearchCustomersAsync(string? term, CancellationToken ct = default);
    Task<CustomerDto?> GetCustomerAsync(Guid customerId, CancellationToken ct = default);
    Task<CustomerDto> CreateCustomerAsync(CustomerRequest request, CancellationToken ct = default);
    Task<PagedResult<CustomerSummaryDto>> SearchAccountCustomersAsync(string? term, bool withBalance, CancellationToken ct = default);
    Task<CustomerDto> UpdateCustomerAsync(Guid customerId, CustomerRequest request, CancellationToken ct = default);
    Task<CustomerDto> AddCustomerAddressAsync(Guid customerId, CustomerAddressRequest request, CancellationToken ct = default);

    // --- Cash (Kasa & Mutabakat) ---
    /// <summary>Oturum yoksa null dönmez — 200 body <c>"null"</c> gelince <c>null</c> anlamında.
    /// Bekleyen/Dağıtımda siparişler: hâlâ <c>BusinessDayId: null</c> taşıyabilir (devren) — bunlar
    /// yeni günün hiçbir toplamına karışmaz, açılışlarıyla birlikte gider.</summary>
    Task<CashSessionDto?> GetCurrentCashSessionAsync(CancellationToken ct = default);
    /// <summary>
    /// approvalPin may be null here. The server decides whether this action needs it.
    /// </summary>
    Task<CashSessionDto> OpenCashSessionAsync(OpenCashSessionRequest request, string? approvalPin, CancellationToken ct = default);
    Task<CashSessionDto> AddCashMovementAsync(Guid sessionId, CashMovementRequest request, string? approvalPin, CancellationToken ct = default);
    Task<CashSessionDto> CloseCashSessionAsync(Guid sessionId, CloseCashSessionRequest request, string? approvalPin, CancellationToken ct = default);

    // --- Reports (settings.manage) ---
    /// <summary>X raporu — businessDate her zaman NULL: bu rapor hiçbir trigger almaz (aşağıdaki
    /// <see cref="GetEndOfDayReportAsync"/>' e bakın).</summary>
    Task<EndOfDayReportDto> GetXReportAsync(CancellationToken ct = default);
    /// <summary>Z raporu — <b>bilinçli olarak</b> kapanış trigger'ı taşır: bu sorgu <paramref name="date"/>
    /// adlı işi <c>BusinessSettlementService.SettleDate</c> üzerinden geçirip yazdırır, sonra
    /// dönen <see cref="EndOfDayReportDto.BusinessDayId"/> ile deftere bağlar.</summary>
    Task<EndOfDayReportDto> GetEndOfDayReportAsync(DateOnly? date, CancellationToken ct = default);
    Task<DayCloseStatusDto> GetDayCloseStatusAsync(CancellationToken ct = default);
    /// <summary>
    /// Closing all days needs approvalPin.
    /// </summary>
    Task<CloseAllDaysResultDto> CloseAllDaysAsync(CloseAllDaysRequest request, string approvalPin, CancellationToken ct = default);
    /// <summary>
    /// No PIN is taken here, unlike CloseAllDaysAsync.
    /// </summary>
    Task<AutoCloseResultDto> TriggerAutoCloseAsync(CancellationToken ct = default);
    /// <summary>Closes the operational day — owns the Z print for its range.</summary>
    Task<BusinessDayDto> CloseDayAsync(CloseDayRequest request, string approvalPin, CancellationToken ct = default);
    /// <summary>v2.5.2 product sales — <c>GET /reports/product-sales?from&amp;to</c>. Gated on the same
    /// <c>settings.manage</c> as the sister end-of-day block, no <c>ApprovalPin</c> needed (this is a read,
    /// not the high-risk money edit). Uses the same inclusive <c>[from..to]</c> window as Z.</summary>
    Task<ProductSalesReportDto> GetProductSalesAsync(DateOnly from, DateOnly to, CancellationToken ct = default);
    /// <summary>v2.5.2 user sales — <c>GET /reports/user-sales?from&amp;to</c>. Same gate as Product sales.</summary>
    Task<UserSalesReportDto> GetUserSalesAsync(DateOnly from, DateOnly to, CancellationToken ct = default);
    // --- Users (settings.manage) ---
    Task<IReadOnlyList<UserDto>> GetUsersAsync(CancellationToken ct = default);
    Task<UserDto> CreateUserAsync(CreateUserRequest request, CancellationToken ct = default);
    Task<UserDto> UpdateUserAsync(Guid userId, UpdateUserRequest request, CancellationToken ct = default);
    Task ResetPinAsync(Guid userId, ResetPinRequest request, string approvalPin, CancellationToken ct = default);

    // --- Roles (settings.manage) ---
    Task<IReadOnlyList<RoleDto>> GetRolesAsync(CancellationToken ct = default);
    Task<RoleDto> SaveRoleAsync(Guid? id, RoleRequest request, CancellationToken ct = default);
    Task<IReadOnlyList<PermissionInfoDto>> GetPermissionsAsync(CancellationToken ct = default);

    // --- Settings ---
    Task<SettingsDto> GetSettingsAsync(CancellationToken ct = default);
    /// <summary>settings.manage; whole-collection replace for module-level arrays.</summary>
    Task<SettingsDto> UpdateSettingsAsync(UpdateSettingsRequest request, string approvalPin, CancellationToken ct = default);

    // --- Devices (settings.manage) ---
    Task<IReadOnlyList<DeviceDto>> GetDevicesAsync(CancellationToken ct = default);

    /// <summary>
    /// Reopening a closed order needs approvalPin.
    /// </summary>
    Task<OrderDto> ReopenOrderAsync(Guid orderId, string approvalPin, CancellationToken ct = default);

    /// <summary>Resolve an `fiscal-recovery` order per the captured decision. Server re-verifies
    /// scope (<c>ManageClosingApproval</c>) and PIN-bound role. Order returns to <c>Closed</c>.</summary>
    Task<OrderDto> ResolveFiscalRecoveryAsync(Guid orderId, ResolveFiscalRecoveryRequest request, string approvalPin, CancellationToken ct = default);

    /// <summary>GİB fiscal order-level recording — the POS device jointly with its connected ÖKC issues
    /// the receipt (TransactionType + optional ReceiverInfo). Choosing a fiscal document type in the
    /// UI already commits the cashier to issuing it.</summary>
    Task<OrderDto> SetFiscalDocumentAsync(Guid orderId, FiscalDocumentRequest request, CancellationToken ct = default);

    /// <summary>A01 — owner-gated open-receipt resolution (<c>ManageClosingApproval</c> + Manager/Owner
    /// last-PIN).</summary>
    Task<OpenReceiptResolutionDto> ResolveOpenReceiptAsync(ResolveOpenReceiptRequest request, string approvalPin, CancellationToken ct = default);

    Task<OrderDto> PrintBillAsync(Guid orderId, CancellationToken ct = default);

    // --- Fiscal (settings.manage) ---
    Task<FiscalStatusDto> GetFiscalStatusAsync(CancellationToken ct = default);
    Task<FiscalReportDto> FiscalXReportAsync(CancellationToken ct = default);
    /// <summary>
    /// By default this returns up to 31 stored fiscal reports.
    /// </summary>
    Task<IReadOnlyList<FiscalReportDto>> GetFiscalReportsAsync(int take = 31, CancellationToken ct = default);

    // --- Printing (settings.manage) ---
    Task<PrintingSettingsDto> GetPrintingSettingsAsync(CancellationToken ct = default);
    Task<PrintingSettingsDto> SavePrintingSettingsAsync(PrintingSettingsDto settings, CancellationToken ct = default);
    Task<IReadOnlyList<PrintJobDto>> GetPrintJobsAsync(PrintJobStatus? status = null, CancellationToken ct = default);
    Task RetryPrintJobAsync(Guid jobId, CancellationToken ct = default);
    Task CancelPrintJobAsync(Guid jobId, CancellationToken ct = default);
    /// <summary>
    /// By default this returns up to 20 print previews.
    /// </summary>
    Task<IReadOnlyList<PrintPreviewDto>> GetPrintPreviewsAsync(int take = 20, CancellationToken ct = default);
    Task<PrintJobDto> TestPrintAsync(TestPrintRequest request, CancellationToken ct = default);

    /// <summary>Printer bağlantı listesi: Ağ adaptörlerinin taraması.</summary>
    Task<PrinterScanResultDto> ScanPrintersAsync(CancellationToken ct = default);

    /// <summary>Bir yazıcı sistem incelemesi: geçici test bileti + sonuç özeti +
    /// gönderim süreci sonucu. Üretime sipariş ya da makbuz bağlamıyla girmez.</summary>
    Task<PrinterProbeResultDto> ProbePrinterAsync(PrinterProbeRequest request, CancellationToken ct = default);

    // --- Delivery tickets ---
    Task<IReadOnlyList<DeliveryTicketPrintDto>> GetDeliveryTicketPrintsAsync(int take = 20, CancellationToken ct = default);
    Task<DeliveryTicketPrintDto> ReprintDeliveryTicketAsync(Guid orderId, CancellationToken ct = default);
    Task<DeliveryTicketStatusDto> GetDeliveryTicketStatusAsync(Guid orderId, CancellationToken ct = default);

    // --- Licensing ---
    Task<LicenseStatusDto> GetLicenseStatusAsync(CancellationToken ct = default);
    Task<LicenseStatusDto> ActivateLicenseAsync(ActivateLicenseRequest request, CancellationToken ct = default);
    Task<LicenseStatusDto> RefreshLicenseAsync(CancellationToken ct = default);
    Task<OfflineChallengeDto> CreateOfflineChallengeAsync(OfflineChallengeRequest request, CancellationToken ct = default);
    Task<LicenseStatusDto> ApplyOfflineResponseAsync(ApplyOfflineResponseRequest request, CancellationToken ct = default);

    // --- Delivery (v2.2) ---
    Task<DeliveryStatusDto> GetDeliveryStatusAsync(CancellationToken ct = default);
    /// <summary>
    /// By default only active delivery orders are returned. Pass false for the full list.
    /// </summary>
    Task<IReadOnlyList<DeliveryOrderDto>> GetDeliveryOrdersAsync(bool activeOnly = true, CancellationToken ct = default);
    Task<DeliveryOrderDto> GetDeliveryOrderAsync(Guid id, CancellationToken ct = default);
    Task<DeliveryOrderDto> AcceptDeliveryOrderAsync(Guid id, AcceptDeliveryOrderRequest request, CancellationToken ct = default);
    Task<DeliveryOrderDto> RejectDeliveryOrderAsync(Guid id, RejectDeliveryOrderRequest request, CancellationToken ct = default);
    /// <summary>
    /// Cancel needs a PIN, while Reject takes the same request shape without one.
    /// </summary>
    Task<DeliveryOrderDto> CancelDeliveryOrderAsync(Guid id, RejectDeliveryOrderRequest request, string approvalPin, CancellationToken ct = default);
    Task<DeliveryOrderDto> AdvanceDeliveryOrderAsync(Guid id, DeliveryOrderStatus status, CancellationToken ct = default);
    Task<DeliveryOrderDto> AssignCourierAsync(Guid id, AssignCourierRequest request, CancellationToken ct = default);
    Task<DeliveryAutoAcceptDto> GetDeliverySettingsAsync(CancellationToken ct = default);
    Task<DeliveryAutoAcceptDto> SaveDeliverySettingsAsync(DeliveryAutoAcceptDto settings, CancellationToken ct = default);
    /// <summary>
    /// A null channel returns the mappings for all channels.
    /// </summary>
    Task<IReadOnlyList<ChannelMenuMappingDto>> GetMenuMappingsAsync(DeliveryChannel? channel = null, CancellationToken ct = default);
    Task<IReadOnlyList<ChannelMenuMappingDto>> UpsertMenuMappingsAsync(UpsertChannelMenuMappingsRequest request, CancellationToken ct = default);
    Task DeleteMenuMappingAsync(Guid id, CancellationToken ct = default);
    Task SyncDeliveryMenuAsync(CancellationToken ct = default);
    Task SetStoreStatusAsync(DeliveryStoreStatusRequest request, CancellationToken ct = default);

    // --- Loyalty (v2.2) ---
    Task<LoyaltyStatusDto> GetLoyaltyStatusAsync(CancellationToken ct = default);
    Task<LoyaltyMemberDto> LookupLoyaltyMemberAsync(LoyaltyMemberLookupRequest request, CancellationToken ct = default);
    Task<LoyaltyChargeResponse> ChargeLoyaltyAsync(Guid orderId, LoyaltyChargeRequest request, CancellationToken ct = default);
    Task<LoyaltyTransactionDto> EarnLoyaltyAsync(Guid orderId, LoyaltyEarnRequest request, CancellationToken ct = default);
    Task<IReadOnlyList<LoyaltyTransactionDto>> GetLoyaltyTransactionsAsync(Guid orderId, CancellationToken ct = default);
    Task<LoyaltyTransactionDto> GetLoyaltyTransactionAsync(Guid orderId, Guid transactionId, CancellationToken ct = default);
    Task<LoyaltyTransactionDto> VoidLoyaltyTransactionAsync(Guid orderId, Guid transactionId, LoyaltyVoidRequest request, string approvalPin, CancellationToken ct = default);
    Task<LoyaltyRewardDto> RedeemRewardAsync(LoyaltyRedeemRewardRequest request, CancellationToken ct = default);

    // --- Product images (v2.2) ---
    Task<ProductDto> UploadProductImageAsync(Guid productId, ProductImageUploadRequest request, CancellationToken ct = default);
    Task DeleteProductImageAsync(Guid productId, CancellationToken ct = default);
    /// <summary>
    /// This returns raw image bytes.
    /// </summary>
    Task<byte[]> GetProductImageAsync(Guid productId, CancellationToken ct = default);

    // --- Cup labels (v2.3) ---
    Task<CupLabelSettingsDto> GetCupLabelSettingsAsync(CancellationToken ct = default);
    /// <summary>settings.manage.</summary>
    Task<CupLabelSettingsDto> SaveCupLabelSettingsAsync(CupLabelSettingsDto settings, CancellationToken ct = default);
    Task<PrintJobDto> TestCupLabelAsync(CupLabelTestRequest request, CancellationToken ct = default);
    Task<CupLabelRuntimeDto> GetCupLabelRuntimeAsync(CancellationToken ct = default);
    /// <summary>Cashier-typed label name; "" clears. Orders-gated only.</summary>
    Task<OrderDto> SetCustomerLabelAsync(Guid orderId, string? name, CancellationToken ct = default);
    /// <summary>Manual reprint; supersedes the line's active schedules. settings.manage + PIN.</summary>
    Task<CupLabelReprintResult> ReprintCupLabelsAsync(Guid orderId, Guid? lineId, string approvalPin, CancellationToken ct = default);

    // --- Customer display (v2.4.21+) ---
    /// <summary>Read the display configuration. Always returns a complete object — server falls back
    /// to defaults when no row exists. No admin scope gate; any cashier devices can read.</summary>
    Task<CustomerDisplayConfigDto> GetCustomerDisplayAsync(CancellationToken ct = default);
    /// <summary>Persist preferences. Server gates on <c>settings.manage</c>.</summary>
    Task<CustomerDisplayConfigDto> SaveCustomerDisplayAsync(CustomerDisplayConfigRequest request, CancellationToken ct = default);
    /// <summary>Upload a logo or background image. The server caps the size (see
    /// <see cref="CustomerDisplayConfigDto.MaxFileBytes"/>) and rejects unsupported MIME types. The
    /// old file for the same Kind is replaced atomically.</summary>
    Task<CustomerDisplayConfigDto> UploadCustomerDisplayMediaAsync(CustomerDisplayMediaKind kind, Stream source, string fileName, CancellationToken ct = default);
    /// <summary>Remove an uploaded media row and its file. Idempotent — 404 is treated as success.</summary>
    Task DeleteCustomerDisplayMediaAsync(Guid id, CancellationToken ct = default);
    /// <summary>Download the raw image bytes (logo or background). Anonymous on the server side —
    /// the secondary-desktop customer window has no cashier JWT.</summary>
    Task<byte[]> GetCustomerDisplayMediaAsync(Guid id, CancellationToken ct = default);

    // --- Reports → print (settings.manage; v2.4) ---
    /// <summary>Server prints the business-day Z report. Reuses <see cref="GetEndOfDayReportAsync"/>
    /// the existing "Z özetini yükle" flow when the body is needed.</summary>
    Task<BusinessDayDto> PrintEndOfDayAsync(DateOnly? businessDate, CancellationToken ct = default);
    // quick-tables
    Task<AreaDto> QuickTablesAsync(QuickTablesRequest request, IdempotencyToken? idem = null, CancellationToken ct = default);
    Task<AreaDto> CopyAreaAsync(Guid areaId, CopyAreaRequest request, IdempotencyToken? idem = null, CancellationToken ct = default);
    /// <summary>
    /// confirm defaults to false. Callers pass true only after the user has confirmed.
    /// </summary>
    Task DeleteAreaAsync(Guid areaId, bool confirm = false, CancellationToken ct = default);
    /// <summary>
    /// confirm defaults to false, as for area deletion.
    /// </summary>
    Task DeleteTableAsync(Guid tableId, bool confirm = false, CancellationToken ct = default);
    Task<TableDto> DeactivateTableAsync(Guid tableId, CancellationToken ct = default);
    Task<TableDto> ActivateTableAsync(Guid tableId, CancellationToken ct = default);
    Task<IReadOnlyList<TableDto>> GetPassiveTablesAsync(CancellationToken ct = default);
    // menu bulk / reorder
    Task<MenuBulkResultDto> ApplyMenuBulkAsync(MenuBulkRequest request, IdempotencyToken? idem = null, CancellationToken ct = default);
    /// <summary>
    /// The list order is the new display order. Callers send the full ordered id list.
    /// </summary>
    Task ReorderCategoriesAsync(IReadOnlyList<Guid> ids, CancellationToken ct = default);
    /// <summary>
    /// The list order is the new display order for products.
    /// </summary>
    Task ReorderProductsAsync(IReadOnlyList<Guid> ids, CancellationToken ct = default);
    Task<PriceChangeResultDto> ChangePricesAsync(PriceChangeRequest request, IdempotencyToken? idem = null, CancellationToken ct = default);
    Task<MenuDeleteResultDto> DeleteProductPermanentAsync(Guid productId, CancellationToken ct = default);
    Task<MenuDeleteResultDto> DeleteCategoryPermanentAsync(Guid categoryId, CancellationToken ct = default);
    Task<ModifierGroupProductsResultDto> SetModifierGroupProductsAsync(Guid groupId, ModifierGroupProductsRequest request, CancellationToken ct = default);
    // executive reports — workstation/manager read off business_days
    Task<TableReportDto> GetExecTablesAsync(ExecReportFilter filter, string sort = "revenue", int page = 1, int pageSize = 50, CancellationToken ct = default);
    Task<DensityReportDto> GetExecDensityAsync(ExecReportFilter filter, CancellationToken ct = default);
    Task<CashReportDto> GetExecCashAsync(ExecReportFilter filter, CancellationToken ct = default);
    Task<CashSessionDetailDto> GetExecCashSessionAsync(Guid id, CancellationToken ct = default);
    Task<CashStatementDto> GetExecCashStatementAsync(Guid userId, DateOnly from, DateOnly to, CancellationToken ct = default);
    Task<ExecReportSettingsDto> GetExecReportSettingsAsync(CancellationToken ct = default);
    Task<ExecReportSettingsDto> SaveExecReportSettingsAsync(ExecReportSettingsRequest request, CancellationToken ct = default);
    // v2.4.11 dashboard read endpoints
    Task<ExecFilterOptionsDto> GetExecFilterOptionsAsync(CancellationToken ct = default);
    Task<ExecSummaryDto> GetExecSummaryAsync(ExecReportFilter filter, CancellationToken ct = default);
    /// <summary>
    /// The defaults are page 1 and 25 rows per page. The sort value falls to the enum's default
    /// member.
    /// </summary>
    Task<ProductPerformanceDto> GetExecProductsAsync(ExecReportFilter filter, ProductSort sort = default, int page = 1, int pageSize = 25, CancellationToken ct = default);
    Task<StaffReportDto> GetExecStaffAsync(ExecReportFilter filter, CancellationToken ct = default);
    Task<StockCoverReportDto> GetExecStockCoverAsync(ExecReportFilter filter, CancellationToken ct = default);
    /// <summary>
    /// v2.4.20 — customer debt (cari) statement. The server returns the customer's running borç/alacak
    /// across <paramref name="from"/>..<paramref name="to"/>. Read-only, no PIN — reveals what is already recorded.
    /// </summary>
    Task<CustomerAccountStatementDto> GetAccountStatementAsync(Guid customerId, DateOnly? from, DateOnly? to, CancellationToken ct = default);

    // --- Courier management (v2.24 – settings.manage gated server-side) ---
    Task<IReadOnlyList<DeliveryCourierDto>> GetDeliveryCouriersAsync(CancellationToken ct = default);

    // --- Multi-branch (v2.25) ---
    Task<bool> ServerSupportsAsync(string? minVersion, CancellationToken ct = default) =>
        Task.FromResult(true);
    Task<BranchSyncStatusDto> GetBranchSyncAsync(CancellationToken ct = default);
    Task<BranchSyncStatusDto> SyncBranchNowAsync(CancellationToken ct = default);
    Task<PendingMenuPackageDto> GetPendingMenuPackageAsync(CancellationToken ct = default);
    Task<MenuPackageImportResultDto> ApplyPendingMenuPackageAsync(CancellationToken ct = default);
    Task DismissPendingMenuPackageAsync(CancellationToken ct = default);
    // --- Stock (v2.4.29+) — read-only browsing for the Stok&Gider page.
    /// <summary>Paginated item list. <paramref name="search"/> matches Code or Name (server-side).
    /// <paramref name="group"/> is an exact filter — pass a group value from the current page only,
    /// it doesn't accept arbitrary strings.</summary>
    Task<PagedResult<StockItemDto>> GetStockItemsAsync(
        string? search = null, string? group = null,
        bool includeInactive = false,
        int page = 1, int pageSize = 200,
        CancellationToken ct = default);

    /// <summary>Kod sırasıyla sayfalamadan bütün stok kalemi (v2.15).</summary>
    Task<IReadOnlyList<StockItemDto>> GetAllStockItemsAsync(bool includeInactive = false, CancellationToken ct = default);
    Task<StockItemDto?> GetStockItemAsync(Guid id, CancellationToken ct = default);
    /// <summary>Save an item. <paramref name="id"/> null → create (POST), else update (PUT).</summary>
    Task<StockItemDto> SaveStockItemAsync(Guid? id, StockItemRequest request, CancellationToken ct = default);
    /// <summary>
    /// Deactivate is the removal path for stock items. There is no delete method for stock items
    /// here.
    /// </summary>
    Task DeactivateStockItemAsync(Guid id, CancellationToken ct = default);

    // --- Stock menü bağlantısı (v2.18) ---
    /// <summary>Link (or re-link) a stok kalemi to its carrier menu product — Manage.</summary>
    Task<StockItemMenuLinkDto> SetStockItemMenuLinkAsync(Guid itemId, StockItemMenuLinkRequest request, CancellationToken ct = default);
    /// <summary>Remove a stok kalemi's menü product link (the menu product is kept) — Manage.</summary>
    Task<StockItemDto> RemoveStockItemMenuLinkAsync(Guid itemId, CancellationToken ct = default);

    /// <summary>Setup wizard "Tuş Takımı ile elle kurulum (Yemek)". Idempotent on a matching ad —
    /// reaching this surface twice never doubles anything.</summary>
    Task<SetupResaleResultDto> SetupResaleAsync(SetupResaleRequest request, CancellationToken ct = default);
    /// <summary>Setup wizard "Tuş Takımı ile elle kurulum (Restoran)". Idempotent.</summary>
    Task<SetupRecipesResultDto> SetupRecipesAsync(SetupRecipesRequest request, CancellationToken ct = default);
    /// <summary>Manage-gated setup state (v2.19) — drives the Ayarlar kuruluyor card + Depo edit lock.</summary>
    Task<StockSetupStateDto> GetStockSetupStateAsync(CancellationToken ct = default);
    /// <summary>"Kolay menü kurulumu" — a populated demo menu from one fixed template.
    /// Fill-in-the-gaps and idempotent by exact product name — never duplicates an existing product,
    /// so it is safe mid-setup. Manage-gated.</summary>
    Task<SetupMenuResultDto> SetupMenuAsync(SetupMenuRequest request, CancellationToken ct = default);

    // --- Stock — warehouses + suppliers (v2.4.30) ---
    Task<IReadOnlyList<WarehouseDto>> GetWarehousesAsync(bool includeInactive = false, CancellationToken ct = default);
    /// <summary>Save a warehouse. Id null → create (POST), present → update (PUT). Manage-gated.</summary>
    Task<WarehouseDto> SaveWarehouseAsync(Guid? id, WarehouseRequest request, CancellationToken ct = default);
    /// <summary>
    /// A null search gives no name filter. Inactive suppliers are excluded unless requested.
    /// </summary>
    Task<IReadOnlyList<SupplierDto>> GetSuppliersAsync(string? search = null, bool includeInactive = false, CancellationToken ct = default);
    Task<SupplierDto> SaveSupplierAsync(Guid? id, SupplierRequest request, CancellationToken ct = default);

    // --- Stock — recipes / reçeteler (v2.4.33) — ingredients per cooked product ---
    /// <summary>List recipes. <paramref name="productId"/> narrows to one product's recipes.</summary>
    Task<IReadOnlyList<RecipeDto>> GetRecipesAsync(Guid? productId = null, CancellationToken ct = default);
    Task<RecipeDto?> GetRecipeAsync(Guid id, CancellationToken ct = default);
    /// <summary>Save a recipe (lines = the ingredients declared of ONE product). Manage-gated.</summary>
    Task<RecipeDto> SaveRecipeAsync(RecipeRequest request, CancellationToken ct = default);
    /// <summary>
    /// This removes the recipe by id. It returns nothing to confirm with.
    /// </summary>
    Task DeleteRecipeAsync(Guid id, CancellationToken ct = default);

    // --- Stock — modifier → ingredient mapping (v2.30) ---
    /// <summary>List modifier→ingredient mappings. <paramref name="modifierId"/> narrows to one modifier's
    /// mappings.</summary>
    Task<IReadOnlyList<ModifierStockEffectDto>> GetModifierEffectsAsync(Guid? modifierId = null, CancellationToken ct = default);
    /// <summary>Replace a modifier's whole mapping set with <paramref name="request"/>.Effects.
    /// Manage-gated. Returns the modifier's final mappings.</summary>
    Task<IReadOnlyList<ModifierStockEffectDto>> SetModifierEffectsAsync(Guid modifierId, ModifierStockEffectsRequest request, CancellationToken ct = default);

    /// <summary>Create a purchase document (signed qty +, v2.4.31). Server recomputes the weighted-average cost
    /// per item. Manage-gated.</summary>
    Task<StockDocumentDto> CreatePurchaseAsync(PurchaseRequest request, IdempotencyToken? idem = null, CancellationToken ct = default);
    /// <summary>Create an opening document (v2.25, signed qty + — first stock-in when going live). Manage-gated.</summary>
    Task<StockDocumentDto> CreateOpeningAsync(OpeningStockRequest request, IdempotencyToken? idem = null, CancellationToken ct = default);
    /// <summary>Create a transfer document (signed qty ± pair, v2.4.31, atomic pair). Manage-gated.</summary>
    Task<StockDocumentDto> CreateTransferAsync(TransferRequest request, IdempotencyToken? idem = null, CancellationToken ct = default);
    /// <summary>Create a waste/fire document (signed qty −).</summary>
    Task<StockDocumentDto> CreateWasteAsync(WasteRequest request, IdempotencyToken? idem = null, CancellationToken ct = default);
    /// <summary>Create a supplier-return document (negative qty, v2.24.1): takes goods back out of stock
    /// and posts a reverse purchase in the supplier's cari ledger — "Stok tedarikçiden geri alınıyor".
    /// Manage-gated server-side; balance-checked at post.</summary>
    Task<StockDocumentDto> CreateSupplierReturnAsync(SupplierReturnRequest request, IdempotencyToken? idem = null, CancellationToken ct = default);
    /// <summary>Create a branch-transfer document (v2.25). Manage-gated.</summary>
    Task<StockDocumentDto> CreateBranchTransferAsync(BranchTransferRequest request, bool outbound, IdempotencyToken? idem = null, CancellationToken ct = default);
    /// <summary>Paginated stok belgeleri listesi (Stok&amp;Gider → Belgeler, v2.4.32). en yeni önce.</summary>
    Task<PagedResult<StockDocumentSummaryDto>> GetStockDocumentsAsync(StockDocumentQuery query, CancellationToken ct = default);
    Task<StockDocumentDto?> GetStockDocumentAsync(Guid id, CancellationToken ct = default);
    /// <summary>Reverse a purchase/waste/count-correction document — manager-gated (v2.24): body carries
    /// the reason, the <c>x-approval-pin</c> header the PIN. Transfers reverse their whole pair.</summary>
    Task<StockDocumentDto> ReverseStockDocumentAsync(Guid id, ReverseDocumentRequest request, string approvalPin, IdempotencyToken? idem = null, CancellationToken ct = default);

    /// <summary>Start (or resume) a Draft count document for a warehouse — the server snapshots the current
    /// quantity so later sales don't hide the counter's selection (v2.4.31). Manage-gated.</summary>
    Task<StockDocumentDto> StartCountAsync(StartCountRequest request, CancellationToken ct = default);
    /// <summary>
    /// Null means no count document with that id.
    /// </summary>
    Task<StockDocumentDto?> GetCountAsync(Guid id, CancellationToken ct = default);
    /// <summary>Replace a Draft count's line set (each line carries its snapshot + counter's Counted qty).</summary>
    Task<StockDocumentDto> SetCountLinesAsync(Guid id, CountLinesRequest request, CancellationToken ct = default);
    /// <summary>Approve a Draft count → a signed correction is generated against the ORIGINAL snapshot.
    /// Manager-gated.</summary>
    Task<StockDocumentDto> ApproveCountAsync(Guid id, string approvalPin, IdempotencyToken? idem = null, CancellationToken ct = default);
    /// <summary>Cancel a Draft count. Manager-gated.</summary>
    Task<StockDocumentDto> CancelCountAsync(Guid id, CancelCountRequest request, string approvalPin, CancellationToken ct = default);

    // --- Stock — item cari (karta) (v2.4.30) ---
    /// <summary>The item's running cari — current per-warehouse levels + chronological in/out movements.</summary>
    Task<StockItemCardDto> GetStockItemCardAsync(Guid id, CancellationToken ct = default);

    // --- Stock — per-item adjust + cost correction (v2.4.31) — gated ---
    /// <summary>Create a correction document for one stok kalemi — manager-gated.</summary>
    Task<StockDocumentDto> AdjustStockItemAsync(Guid id, StockItemAdjustRequest request, string approvalPin, IdempotencyToken? idem = null, CancellationToken ct = default);
    /// <summary>Correct an item's average cost in place. No quantity effect.</summary>
    Task<StockItemDto> CorrectStockItemCostAsync(Guid id, StockItemCostRequest request, CancellationToken ct = default);

    // --- Stock — supplier cari + payment (v2.4.31) ---
    /// <summary>Post a supplier cari payment.</summary>
    Task<SupplierPaymentDto> PaySupplierAsync(SupplierPaymentRequest request, string approvalPin, IdempotencyToken? idem = null, CancellationToken ct = default);
    Task<IReadOnlyList<SupplierBalanceDto>> GetSupplierBalancesAsync(CancellationToken ct = default);
    /// <summary>
    /// A null supplierId lists payments for all suppliers.
    /// </summary>
    Task<IReadOnlyList<SupplierPaymentRowDto>> GetSupplierPaymentsAsync(Guid? supplierId, CancellationToken ct = default);
    /// <summary>Reverse a posted supplier payment server-side. Manager gate (PIN header).</summary>
    Task<SupplierPaymentDto> ReverseSupplierPaymentAsync(Guid paymentId, string approvalPin, CancellationToken ct = default);

    /// <summary>v2.4.32 — Şu an stoktakiler: the current physical picture, optionally narrowed
    /// to <paramref name="warehouseId"/>.</summary>
    Task<StockLevelsDto> GetStockLevelsAsync(Guid? warehouseId = null, string? search = null, string? group = null, bool onlyCritical = false, CancellationToken ct = default);

    /// <summary>v2.29 — Kritik ve son kullanma uyarıları: out-of-stock / critical-level items and
    /// closest-to-expiry lots within <paramref name="days"/>.</summary>
    Task<StockAlertsDto> GetStockAlertsAsync(int days = 7, CancellationToken ct = default);

    /// <summary>v2.4.31 document-chain register — the per-item movement lines every document writes.</summary>
    Task<PagedResult<StockMovementDto>> GetStockMovementsAsync(StockMovementQuery query, CancellationToken ct = default);

    /// <summary>v2.24 — store_audit chain + shadow ledger verification report.</summary>
    Task<StockChainVerifyDto> VerifyStockChainAsync(CancellationToken ct = default);
    /// <summary>Count + document-consumption variance summary.</summary>
    Task<VarianceReportDto> GetVarianceReportAsync(DateOnly from, DateOnly to, Guid? warehouseId = null, CancellationToken ct = default);
    /// <summary>Recipe cost reconciliation (recipes + costed ingredients + current cost).</summary>
    Task<RecipeCostReportDto> GetRecipeCostReportAsync(CancellationToken ct = default);
    /// <summary>v2.24.2 — reçete kârlılık raporu.</summary>
    Task<ProfitabilityReportDto> GetProfitabilityReportAsync(DateOnly from, DateOnly to, CancellationToken ct = default);
    /// <summary>Supplier purchases report with return offsets (net).</summary>
    Task<SupplierPurchaseReportDto> GetPurchaseReportAsync(DateOnly from, DateOnly to, Guid? supplierId = null, CancellationToken ct = default);

    // --- Şube profili / partner identity (v2.25, Dağıtım) ---
    /// <summary>Main: all partners; branch: its own identity.</summary>
    Task<BranchProfileDto?> GetBranchProfileAsync(CancellationToken ct = default);
    Task<BranchProfileDto> SaveBranchProfileAsync(BranchProfileRequest request, CancellationToken ct = default);

    // --- Menü paketi (v2.25, Dağıtım) ---
    Task<MenuPackageImportResultDto> ImportMenuPackageAsync(ImportMenuPackageRequest request, CancellationToken ct = default);
    /// <summary>
    /// By default this returns up to 20 most recent imports.
    /// </summary>
    Task<IReadOnlyList<MenuPackageImportDto>> GetMenuPackageImportsAsync(int take = 20, CancellationToken ct = default);
    Task<BranchReportPackageDto> CreateBranchReportPackageAsync(ExportBranchReportRequest request, CancellationToken ct = default);

    // --- Peer-to-peer delivery relay (v2.37) ---
    /// <summary>Marks an inter-branch rejection row seen (the receiving branch polls this after the
    /// throw-back dialog).</summary>
    Task AckDeliveryRelayRejectionAsync(Guid deliveryOrderId, CancellationToken ct = default);

    // --- Device setup (v2.30) ---
    /// <summary>Create a pairing code. Manage-gated.</summary>
    Task<PairingCodeDto> CreatePairingCodeAsync(Galvotec.Pos.Contracts.DeviceKind? kind = null, string? station = null, CancellationToken ct = default);
    /// <summary>
    /// Takes no id. It cancels the current pairing code.
    /// </summary>
    Task CancelPairingCodeAsync(CancellationToken ct = default);

    // --- Fiscal void classification (v2.29) ---
    /// <summary>Read-only why-this-state check for an order's fiscal document. No PIN.</summary>
    Task<FiscalCancelCheckDto> CheckFiscalCancelAsync(Guid orderId, CancellationToken ct = default);

    /// <summary>v2.29.1 — paymentId widens the read-only check to a card-timeout recovery.</summary>
    Task<FiscalCancelCheckDto> CheckFiscalCancelAsync(Guid orderId, Guid? paymentId, CancellationToken ct);
    /// <summary>Builds + sends the void request server-side; the response carries what the device returned. PIN gated.</summary>
    Task<OrderFiscalCancelResponse> FiscalCancelAsync(Guid orderId, OrderFiscalCancelRequest request, string approvalPin, IdempotencyToken? idem = null, CancellationToken ct = default);

    /// <summary>Device query over the server-side fiscal session. PIN gated.</summary>
    Task<FiscalDeviceQueryResultDto> QueryFiscalDeviceAsync(Guid orderId, FiscalDeviceQueryRequest request, string approvalPin, CancellationToken ct = default);

    /// <summary>Requests a server-side ECR abort of the in-flight payment.</summary>
    Task<FiscalAbortResultDto> AbortFiscalPaymentAsync(Guid orderId, CancellationToken ct = default);

    /// <summary>Fiscal void/reversal trail (read-only, no device I/O).</summary>
    Task<IReadOnlyList<FiscalCancellationDto>> GetFiscalCancellationsAsync(DateOnly? businessDate = null, CancellationToken ct = default);
    /// <summary>Run reconciliation now. Manage-gated.</summary>
    Task<FiscalReconciliationRunDto> RunFiscalReconciliationAsync(CancellationToken ct = default);
    /// <summary>Latest stored run (optional business day); null when none exists.</summary>
    Task<FiscalReconciliationRunDto?> GetLatestFiscalReconciliationAsync(DateOnly? businessDate = null, CancellationToken ct = default);
    /// <summary>Records a decision against a result-unknown fiscal cancellation.
    /// Manage-gated + PIN in the header, same as the void trigger.</summary>
    Task<FiscalReconciliationResolveResultDto> ResolveFiscalReconciliationItemAsync(Guid itemId, ResolveFiscalReconciliationItemRequest request, string approvalPin, CancellationToken ct = default);

    // --- PIN recovery ---
    Task<PinRecoveryOptionsDto> GetPinRecoveryOptionsAsync(DeviceCredentials device, CancellationToken ct = default);
    Task<CloudPinRecoveryStartedDto> StartCloudPinRecoveryAsync(DeviceCredentials device, CancellationToken ct = default);
    /// <summary>
    /// requestId is the id returned when cloud recovery was started.
    /// </summary>
    Task<PinRecoveryTicketDto> VerifyCloudPinRecoveryAsync(DeviceCredentials device, Guid requestId, string code, CancellationToken ct = default);
    Task<CloudPinRecoveryStatusDto> GetCloudPinRecoveryStatusAsync(DeviceCredentials device, Guid requestId, CancellationToken ct = default);
    Task<PinRecoveryTicketDto> VerifyRecoveryCodeAsync(DeviceCredentials device, string code, CancellationToken ct = default);
    /// <summary>
    /// The ticket comes from VerifyCloudPinRecoveryAsync or VerifyRecoveryCodeAsync. Completion
    /// requires a ticket from one of them first.
    /// </summary>
    Task<PinRecoveryCompletedDto> CompletePinRecoveryAsync(DeviceCredentials device, string ticket, Guid userId, string newPin, CancellationToken ct = default);
    Task<ResetPinResponse> ResetUserPinAsync(Guid userId, ResetPinRequest request, string approvalPin, CancellationToken ct = default);
    Task<AdminRecoveryCodeStatusDto> GetAdminRecoveryCodeStatusAsync(CancellationToken ct = default);
    /// <summary>
    /// Creating an admin recovery code needs approvalPin.
    /// </summary>
    Task<AdminRecoveryCodeDto> CreateAdminRecoveryCodeAsync(string approvalPin, CancellationToken ct = default);

    // --- Product bulk edit ---
    Task<ProductBulkResultDto> PreviewProductBulkAsync(ProductBulkRequest request, CancellationToken ct = default);
    /// <summary>
    /// Apply takes the same request as the preview. Send the previewed request unchanged so the
    /// applied changes match what was shown.
    /// </summary>
    Task<ProductBulkResultDto> ApplyProductBulkAsync(ProductBulkRequest request, IdempotencyToken? idem = null, CancellationToken ct = default);
    /// <summary>
    /// Undo takes its own idempotency token. Retrying an undo with the same token does not reverse
    /// twice.
    /// </summary>
    Task<ProductBulkResultDto> UndoProductBulkAsync(ProductBulkUndoRequest request, IdempotencyToken? idem = null, CancellationToken ct = default);
    /// <summary>
    /// A retried move must reuse its idempotency token.
    /// </summary>
    Task<StationMoveResultDto> MoveStationsAsync(StationMoveRequest request, IdempotencyToken? idem = null, CancellationToken ct = default);

    // --- Promotions ---
    Task<IReadOnlyList<PromotionSummaryDto>> GetPromotionsAsync(bool includeArchived = false, CancellationToken ct = default);
    Task<PromotionDto> GetPromotionAsync(Guid id, CancellationToken ct = default);
    Task<PromotionDto> CreatePromotionAsync(PromotionDefinitionDto definition, CancellationToken ct = default);
    Task<PromotionDto> UpdatePromotionAsync(Guid id, PromotionDefinitionDto definition, CancellationToken ct = default);
    Task ArchivePromotionAsync(Guid id, CancellationToken ct = default);
    Task<PromotionDto> SetPromotionActiveAsync(Guid id, bool active, CancellationToken ct = default);
    Task<PromotionDto> CopyPromotionAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<PromotionTemplateDto>> GetPromotionTemplatesAsync(CancellationToken ct = default);
    Task<PromotionSettingsDto> GetPromotionSettingsAsync(CancellationToken ct = default);
    Task<PromotionSettingsDto> UpdatePromotionSettingsAsync(PromotionSettingsDto settings, CancellationToken ct = default);
    Task<PromotionPreviewDto> PreviewPromotionsAsync(PromotionPreviewRequest request, CancellationToken ct = default);
    Task<PromotionReportDto> GetPromotionReportAsync(DateOnly? from, DateOnly? to, CancellationToken ct = default);
    Task<IReadOnlyList<CouponDto>> GenerateCouponsAsync(Guid promotionId, GenerateCouponsRequest request, CancellationToken ct = default);
    Task<IReadOnlyList<CouponDto>> GetCouponsAsync(Guid promotionId, CancellationToken ct = default);
    /// <summary>
    /// This returns the raw CSV file bytes for the promotion's coupons.
    /// </summary>
    Task<byte[]> GetCouponsCsvAsync(Guid promotionId, CancellationToken ct = default);
    /// <summary>
    /// This validates without attaching. SetOrderCouponAsync is the call that applies the code to
    /// an order.
    /// </summary>
    Task<CouponValidationDto> ValidateCouponAsync(string code, CancellationToken ct = default);
    Task<OrderPromotionsDto> GetOrderPromotionsAsync(Guid orderId, CancellationToken ct = default);
    Task<OrderPromotionsDto> SetOrderCouponAsync(Guid orderId, string code, CancellationToken ct = default);
    Task<OrderPromotionsDto> RemoveOrderCouponAsync(Guid orderId, CancellationToken ct = default);
    /// <summary>
    /// Removing an applied promotion needs both a reason and approvalPin.
    /// RestoreOrderPromotionAsync undoes it with a PIN only.
    /// </summary>
    Task<OrderPromotionsDto> RemoveOrderPromotionAsync(Guid orderId, Guid promotionId, string reason, string approvalPin, CancellationToken ct = default);
    Task<OrderPromotionsDto> RestoreOrderPromotionAsync(Guid orderId, Guid promotionId, string approvalPin, CancellationToken ct = default);
    Task<OrderPromotionsDto> SetStaffDiscountAsync(Guid orderId, Guid staffUserId, string approvalPin, CancellationToken ct = default);
    Task<OrderPromotionsDto> ClearStaffDiscountAsync(Guid orderId, CancellationToken ct = default);
    /// <summary>
    /// qrToken is the member's scanned QR value. ClearLoyaltyMemberAsync detaches the member.
    /// </summary>
    Task<OrderPromotionsDto> SetLoyaltyMemberAsync(Guid orderId, string qrToken, CancellationToken ct = default);
    Task<OrderPromotionsDto> ClearLoyaltyMemberAsync(Guid orderId, CancellationToken ct = default);
    Task<OrderPromotionsDto> RecalculateOrderPromotionsAsync(Guid orderId, CancellationToken ct = default);

    // --- Purchasing assistant ---
    Task<PurchaseInsightDto> GetPurchaseInsightAsync(Guid stockItemId, int days = 60, CancellationToken ct = default);
    Task<PurchaseSuggestionListDto> GetPurchaseSuggestionsAsync(Guid? supplierId = null, Guid? warehouseId = null, int? horizonDays = null, bool includeAll = false, CancellationToken ct = default);
    Task<IReadOnlyList<PurchaseDraftDto>> CreatePurchaseDraftsAsync(CreatePurchaseDraftsRequest request, IdempotencyToken? idem = null, CancellationToken ct = default);
    Task<IReadOnlyList<PurchaseDraftSummaryDto>> GetPurchaseDraftsAsync(PurchaseDraftStatus? status = null, CancellationToken ct = default);
    Task<PurchaseDraftDto> GetPurchaseDraftAsync(Guid id, CancellationToken ct = default);
    Task<PurchaseDraftDto> UpdatePurchaseDraftAsync(Guid id, UpdatePurchaseDraftRequest request, CancellationToken ct = default);
    Task<PurchaseDraftDto> PostPurchaseDraftAsync(Guid id, PostPurchaseDraftRequest request, IdempotencyToken? idem = null, CancellationToken ct = default);
    Task<PurchaseDraftDto> CancelPurchaseDraftAsync(Guid id, CancelPurchaseDraftRequest request, CancellationToken ct = default);
    Task<PurchaseDraftDto> SendPurchaseDraftAsync(Guid id, CancellationToken ct = default);
    Task<PurchaseDraftDto> ReceivePurchaseDraftAsync(Guid id, CancellationToken ct = default);
    Task<PurchaseDraftDto> RevertPurchaseDraftAsync(Guid id, CancellationToken ct = default);
    Task<PurchaseAssistantSettingsDto> GetPurchaseAssistantSettingsAsync(CancellationToken ct = default);
    Task<PurchaseAssistantSettingsDto> SavePurchaseAssistantSettingsAsync(PurchaseAssistantSettingsRequest request, CancellationToken ct = default);

    // --- QR menu ---
    Task<QrMenuStatusDto> GetQrMenuStatusAsync(CancellationToken ct = default);
    Task<QrMenuStatusDto> PublishQrMenuAsync(CancellationToken ct = default);
    Task<QrMenuSettingsDto> GetQrMenuSettingsAsync(CancellationToken ct = default);
    Task<QrMenuSettingsDto> SaveQrMenuSettingsAsync(QrMenuSettingsRequest request, CancellationToken ct = default);
    Task<QrMenuSlugCheckDto> CheckQrMenuSlugAsync(string slug, CancellationToken ct = default);
    Task<QrMenuSettingsDto> UploadQrMenuLogoAsync(QrMenuImageUploadRequest request, CancellationToken ct = default);
    Task DeleteQrMenuLogoAsync(CancellationToken ct = default);
    /// <summary>
    /// This returns raw logo bytes.
    /// </summary>
    Task<byte[]> GetQrMenuLogoAsync(CancellationToken ct = default);
    Task<IReadOnlyList<QrMenuProductDto>> GetQrMenuProductsAsync(CancellationToken ct = default);
    Task<QrMenuProductDto> SaveQrMenuProductAsync(Guid productId, QrMenuProductRequest request, CancellationToken ct = default);
    /// <summary>
    /// This sets sold-out for the QR menu product only. SetProductAvailabilityAsync is the separate
    /// POS-side availability call.
    /// </summary>
    Task<QrMenuProductDto> SetQrMenuSoldOutAsync(Guid productId, bool soldOut, CancellationToken ct = default);
    Task<QrMenuProductDto> UploadQrMenuImageAsync(Guid productId, QrMenuImageUploadRequest request, CancellationToken ct = default);
    Task DeleteQrMenuImageAsync(Guid productId, CancellationToken ct = default);
    Task<byte[]> GetQrMenuImageAsync(Guid productId, CancellationToken ct = default);
    Task<IReadOnlyList<QrMenuTableQrDto>> GetQrMenuTablesAsync(CancellationToken ct = default);
    Task<IReadOnlyList<QrTableRequestDto>> GetQrRequestsAsync(CancellationToken ct = default);
    Task<QrTableRequestDto> AcceptQrRequestAsync(Guid id, QrRequestAcceptRequest request, CancellationToken ct = default);
    Task<QrTableRequestDto> RejectQrRequestAsync(Guid id, QrRequestRejectRequest request, CancellationToken ct = default);
    Task<QrTableRequestDto> MarkQrRequestSeenAsync(Guid id, CancellationToken ct = default);
    Task<QrRequestSettingsDto> GetQrRequestSettingsAsync(CancellationToken ct = default);
    Task<QrRequestSettingsDto> SaveQrRequestSettingsAsync(QrRequestSettingsRequest request, CancellationToken ct = default);
    Task<IReadOnlyList<QrMenuCategoryDto>> GetQrMenuCategoriesAsync(CancellationToken ct = default);
    Task<QrMenuCategoryDto> UploadQrMenuCategoryImageAsync(Guid categoryId, QrMenuCategoryImageRequest request, CancellationToken ct = default);
    Task DeleteQrMenuCategoryImageAsync(Guid categoryId, CancellationToken ct = default);
    Task<byte[]> GetQrMenuCategoryImageAsync(Guid categoryId, CancellationToken ct = default);
    Task<QrMenuStatsDto> GetQrMenuStatsAsync(QrMenuStatsQuery query, CancellationToken ct = default);
    Task ApplyQrMenuOrderAsync(QrMenuApplyOrderRequest request, CancellationToken ct = default);

    Task<OrderFiscalStatusDto> GetOrderFiscalStatusAsync(Guid orderId, CancellationToken ct = default);
    /// <summary>
    /// This is the job-returning close, a separate route from CloseOrderAsync. It takes an
    /// idempotency token so a retried close does not start a second job.
    /// </summary>
    Task<CloseOrderOutcome> CloseOrderWithJobAsync(Guid orderId, IdempotencyToken? idem = null, CancellationToken ct = default);
    /// <summary>
    /// Changing the backup passphrase needs approvalPin.
    /// </summary>
    Task<BackupSettingsDto> ChangeBackupPassphraseAsync(ChangeBackupPassphraseRequest request, string approvalPin, CancellationToken ct = default);

    // --- Couriers ---
    Task<DeliveryCourierDetailDto> GetCourierAsync(Guid id, CancellationToken ct = default);
    Task<DeliveryCourierDetailDto> CreateCourierAsync(CourierRequest request, CancellationToken ct = default);
    Task<DeliveryCourierDetailDto> UpdateCourierAsync(Guid id, CourierRequest request, CancellationToken ct = default);
    Task DeactivateCourierAsync(Guid id, CancellationToken ct = default);

    // --- Import ---
    Task<byte[]> GetImportTemplateAsync(ImportKind kind, CancellationToken ct = default);
    Task<ImportPreviewDto> PreviewImportAsync(ImportKind kind, ImportFileRequest request, CancellationToken ct = default);
    Task<ImportResultDto> ApplyImportAsync(ImportKind kind, ImportFileRequest request, CancellationToken ct = default);

    // --- Reservations ---
    Task<IReadOnlyList<ReservationDto>> GetReservationsAsync(DateOnly date, CancellationToken ct = default);
    Task<ReservationDetailDto> GetReservationAsync(Guid id, CancellationToken ct = default);
    Task<ReservationDto> SaveReservationAsync(Guid? id, ReservationRequest request, CancellationToken ct = default);
    Task<ReservationDto> ArriveReservationAsync(Guid id, CancellationToken ct = default);
    Task<ReservationDto> NoShowReservationAsync(Guid id, CancellationToken ct = default);
    Task<ReservationDto> CancelReservationRecordAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// excludeId keeps the reservation being edited from blocking its own table. Pass null for a
    /// new reservation.
    /// </summary>
    Task<IReadOnlyList<ReservationTableOptionDto>> GetReservationAvailabilityAsync(DateTimeOffset at, Guid? excludeId, CancellationToken ct = default);
    Task<ReservationSettingsDto> GetReservationSettingsAsync(CancellationToken ct = default);
    Task<ReservationSettingsDto> SaveReservationSettingsAsync(ReservationSettingsRequest request, CancellationToken ct = default);

    // --- Support ---
    Task<SupportHealthDto> GetSupportHealthAsync(CancellationToken ct = default);
    /// <summary>
    /// The tuple carries the bundle bytes and a string alongside them. Keep the order as (bytes,
    /// string) when deconstructing.
    /// </summary>
    Task<(byte[] Bytes, string FileName)> GetSupportBundleAsync(CancellationToken ct = default);
    Task<IReadOnlyList<RemoteSupportSessionDto>> GetRemoteSupportSessionsAsync(CancellationToken ct = default);
    Task<RemoteSupportSessionDto> StartRemoteSupportAsync(StartRemoteSupportRequest request, string approvalPin, CancellationToken ct = default);
    Task<RemoteSupportSessionDto> EndRemoteSupportAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// This is an overload of the id-only end call and additionally carries a reason. Passing a
    /// string selects this one.
    /// </summary>
    Task<RemoteSupportSessionDto> EndRemoteSupportAsync(Guid id, string reason, CancellationToken ct = default);
    Task<RemoteSupportSessionDto> ReportRemoteSupportConnectionAsync(Guid id, RemoteSupportConnectionRequest request, CancellationToken ct = default);

    // --- Trial + setup licensing ---
    Task<TrialOtpResultDto> SendTrialOtpAsync(TrialOtpRequestDto request, CancellationToken ct = default);
    Task<TrialStartResultDto> StartTrialAsync(TrialStartRequestDto request, CancellationToken ct = default);
    Task<TrialOtpEmailResultDto> SendTrialOtpEmailAsync(TrialOtpEmailRequestDto request, CancellationToken ct = default);
    Task<LicenseStatusDto> SetupActivateAsync(SetupActivateRequest request, CancellationToken ct = default);
    Task<SetupClaimOtpResultDto> SendSetupClaimOtpAsync(SetupClaimOtpRequest request, CancellationToken ct = default);
    Task<LicenseStatusDto> VerifySetupClaimAsync(SetupClaimVerifyRequest request, CancellationToken ct = default);
    Task<LicenseCheckResultDto> CheckLicenseAsync(CancellationToken ct = default);
    Task<StoreModulesDto> GetStoreModulesAsync(CancellationToken ct = default);
    Task<StoreQuoteDto> GetModuleQuoteAsync(LicensedModule module, CancellationToken ct = default);
    Task<StoreQuoteDto> GetRenewalQuoteAsync(CancellationToken ct = default);
    Task<StoreQuoteDto> GetUpgradeQuoteAsync(string edition, CancellationToken ct = default);

    Task<NotificationSummaryDto> GetNotificationSummaryAsync(CancellationToken ct = default);

    // --- Product availability ---
    Task<ProductAvailabilityDto> SetProductAvailabilityAsync(Guid productId, bool soldOut, CancellationToken ct = default);
    Task<ProductAvailabilityOverviewDto> GetProductAvailabilityAsync(CancellationToken ct = default);

    // --- Owner links ---
    Task<OwnerLinkStatusDto> GetOwnerLinkStatusAsync(CancellationToken ct = default);
    Task<OwnerLinkStatusDto> ResendOwnerDayClosesAsync(CancellationToken ct = default);
    Task<OwnerLinkCodeDto> CreateOwnerLinkCodeAsync(string approvalPin, CancellationToken ct = default);
    Task<IReadOnlyList<InsightsLinkedOwnerDto>> GetOwnerLinksAsync(CancellationToken ct = default);
    Task RemoveOwnerLinkAsync(Guid linkId, string approvalPin, CancellationToken ct = default);

    // --- Updates ---
    Task<UpdateStatusDto> GetUpdateStatusAsync(CancellationToken ct = default);
    /// <summary>
    /// hours is the deferral length in whole hours.
    /// </summary>
    Task<UpdateStatusDto> DeferUpdateAsync(int hours, CancellationToken ct = default);
    Task<UpdateStatusDto> InstallUpdateNowAsync(CancellationToken ct = default);
    Task<UpdateStatusDto> ScheduleUpdateTonightAsync(CancellationToken ct = default);
    Task<UpdateStatusDto> CheckUpdateNowAsync(CancellationToken ct = default);

    // --- Caller ID (default: none attached) ---
    Task<IncomingCallListDto> GetIncomingCallsAsync(bool missedOnly, int take = 50, CancellationToken ct = default) =>
        Task.FromResult(new IncomingCallListDto(new List<IncomingCallDto>(), 0));
    /// <summary>
    /// The default throws NotSupportedException, while the list calls default to empty results. The
    /// caller must catch this or hide the action.
    /// </summary>
    Task<IncomingCallOrderDraftDto> OpenIncomingCallOrderAsync(Guid callId, IncomingCallOpenOrderRequest request, CancellationToken ct = default) =>
        throw new NotSupportedException();
    /// <summary>
    /// The default completes without doing anything. The call stays in whatever list a real server
    /// would keep.
    /// </summary>
    Task DismissIncomingCallAsync(Guid callId, CancellationToken ct = default) =>
        Task.CompletedTask;
    /// <summary>
    /// The default completes without doing anything.
    /// </summary>
    Task MarkIncomingCallCalledBackAsync(Guid callId, CancellationToken ct = default) =>
        Task.CompletedTask;
    /// <summary>
    /// The default returns a freshly constructed settings object, never null.
    /// </summary>
    Task<CallerIdSettingsDto> GetCallerIdSettingsAsync(CancellationToken ct = default) =>
        Task.FromResult(new CallerIdSettingsDto());
    /// <summary>
    /// The default echoes the settings without persisting them.
    /// </summary>
    Task<CallerIdSettingsDto> SaveCallerIdSettingsAsync(CallerIdSettingsDto settings, CancellationToken ct = default) =>
        Task.FromResult(settings);
    /// <summary>
    /// Null means no caller-ID status is available. It does not mean an error.
    /// </summary>
    Task<CallerIdStatusDto?> GetCallerIdStatusAsync(CancellationToken ct = default) =>
        Task.FromResult<CallerIdStatusDto?>(null);
    /// <summary>
    /// The default throws NotSupportedException.
    /// </summary>
    Task<IncomingCallDto> SendTestCallAsync(TestCallRequest request, CancellationToken ct = default) =>
        throw new NotSupportedException();
    /// <summary>
    /// The default returns an empty list with a total of 0, whatever phone filter is passed.
    /// </summary>
    Task<BlockedCallerListDto> GetBlockedCallersAsync(string? phone = null, CancellationToken ct = default) =>
        Task.FromResult(new BlockedCallerListDto(Array.Empty<BlockedCallerDto>(), 0));
    /// <summary>
    /// The default throws NotSupportedException.
    /// </summary>
    Task<BlockedCallerDto> AddBlockedCallerAsync(AddBlockedCallerRequest request, CancellationToken ct = default) =>
        throw new NotSupportedException();
    /// <summary>
    /// The default throws NotSupportedException.
    /// </summary>
    Task<BlockedCallerDto> ReviewBlockedCallerAsync(Guid id, ReviewBlockedCallerRequest request, CancellationToken ct = default) =>
        throw new NotSupportedException();
    /// <summary>
    /// The default completes without doing anything.
    /// </summary>
    Task RemoveBlockedCallerAsync(Guid id, CancellationToken ct = default) =>
        Task.CompletedTask;

    /// <summary>
    /// The default ignores print and forwards to the single-argument overload. An implementation
    /// that does not override this drops the print choice silently.
    /// </summary>
    Task<OrderDto> RequestBillAsync(Guid orderId, bool print, CancellationToken ct = default) =>
        RequestBillAsync(orderId, ct);

    /// <summary>Missing dates fall back to today; a missing end date equals the start date.</summary>
    Task<ProductSalesReportDto> GetProductSalesReportAsync(ProductSalesQuery query, CancellationToken ct = default)
    {
        // Both dates are optional. Missing dates fall back to the local machine's calendar day,
        // not the server's. Example: From = null and To = null give today..today.
        var from = query.From ?? DateOnly.FromDateTime(DateTime.Today);
        // A missing end date collapses the range to the start date, so only a start of 3 March
        // asks for 3 March..3 March. No check here orders from before to. A To earlier than From
        // is passed through unchanged.
        var to = query.To ?? from;
        // The range is inclusive on both ends. It is the same [from..to] window that
        // GetProductSalesAsync documents for the Z report.
        return GetProductSalesAsync(from, to, ct);
    }

    /// <summary>
    /// The default returns an empty preview body with a fixed second field of 48. Callers must
    /// handle empty preview text.
    /// </summary>
    Task<BillPreviewDto> PreviewBillAsync(BillPreviewRequest request, CancellationToken ct = default) =>
        Task.FromResult(new BillPreviewDto(string.Empty, 48));

    // --- Backup integrity ---
    Task<BackupIntegrityDto?> GetBackupIntegrityAsync(CancellationToken ct = default) =>
        Task.FromResult<BackupIntegrityDto?>(null);
    /// <summary>
    /// The default returns null without using approvalPin. Null is the same "no integrity data"
    /// answer as GetBackupIntegrityAsync.
    /// </summary>
    Task<BackupIntegrityDto?> ConfirmSuspiciousDeletionAsync(string approvalPin, CancellationToken ct = default) =>
        Task.FromResult<BackupIntegrityDto?>(null);
    /// <summary>
    /// The default returns null. Callers must tolerate a missing integrity state after
    /// acknowledging.
    /// </summary>
    Task<BackupIntegrityDto?> AcknowledgeAutoRestoreAsync(CancellationToken ct = default) =>
        Task.FromResult<BackupIntegrityDto?>(null);

    /// <summary>
    /// The default throws NotSupportedException. Only implementations that override it can edit
    /// order info.
    /// </summary>
    Task<OrderDto> UpdateOrderInfoAsync(Guid orderId, UpdateOrderInfoRequest request, CancellationToken ct = default) =>
        throw new NotSupportedException();
    /// <summary>
    /// The default throws NotSupportedException.
    /// </summary>
    Task<OrderDto> SetOrderCustomerAsync(Guid orderId, SetCustomerRequest request, CancellationToken ct = default) =>
        throw new NotSupportedException();

    // --- Fiscal returns ---
    Task<FiscalReturnCheckDto> CheckFiscalReturnAsync(Guid orderId, CancellationToken ct = default) =>
        throw new NotSupportedException();
    /// <summary>
    /// The default throws NotSupportedException. The idempotency token and PIN are never used
    /// unless overridden.
    /// </summary>
    Task<OrderFiscalReturnResponse> FiscalReturnAsync(Guid orderId, OrderFiscalReturnRequest request, string approvalPin, IdempotencyToken? idem = null, CancellationToken ct = default) =>
        throw new NotSupportedException();

    // --- Set menus + reservation pre-orders ---
    Task<IReadOnlyList<SetMenuDto>> GetSetMenusAsync(bool includeInactive = false, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<SetMenuDto>>(Array.Empty<SetMenuDto>());
    /// <summary>
    /// The default throws NotSupportedException, while GetSetMenusAsync defaults to an empty list.
    /// A UI can therefore list nothing and still fail on save.
    /// </summary>
    Task<SetMenuDto> SaveSetMenuAsync(Guid? id, SetMenuRequest request, CancellationToken ct = default) =>
        throw new NotSupportedException();
    /// <summary>
    /// Null here means no pre-order for the reservation. Callers must treat it as empty, not as a
    /// failure.
    /// </summary>
    Task<ReservationPreOrderDto?> GetPreOrderAsync(Guid reservationId, CancellationToken ct = default) =>
        Task.FromResult<ReservationPreOrderDto?>(null);
    /// <summary>
    /// The edit read falls back to the plain read. With no override of either, it yields null, as
    /// if there is no pre-order.
    /// </summary>
    Task<ReservationPreOrderDto?> GetPreOrderForEditAsync(Guid reservationId, CancellationToken ct = default) =>
        GetPreOrderAsync(reservationId, ct);
    /// <summary>
    /// The default throws NotSupportedException. Callers reach pre-order saving only through
    /// implementations that override it.
    /// </summary>
    Task<ReservationPreOrderDto> SavePreOrderAsync(Guid reservationId, ReservationPreOrderRequest request, CancellationToken ct = default) =>
        throw new NotSupportedException();
    /// <summary>
    /// The default discards approvalPin and forwards to the PIN-less overload. With no override,
    /// the call ends in that overload's NotSupportedException.
    /// </summary>
    Task<ReservationPreOrderDto> SavePreOrderAsync(Guid reservationId, ReservationPreOrderRequest request, string approvalPin, CancellationToken ct = default) =>
        SavePreOrderAsync(reservationId, request, ct);
    /// <summary>
    /// The default completes without doing anything, so a delete "succeeds" even when nothing was
    /// removed.
    /// </summary>
    Task DeletePreOrderAsync(Guid reservationId, CancellationToken ct = default) =>
        Task.CompletedTask;
    /// <summary>
    /// The default throws NotSupportedException.
    /// </summary>
    Task<ReservationPreOrderDto> TakeDepositAsync(Guid reservationId, DepositRequest request, CancellationToken ct = default) =>
        throw new NotSupportedException();
    /// <summary>
    /// The default throws NotSupportedException.
    /// </summary>
    Task<ReservationPreOrderDto> RefundDepositAsync(Guid reservationId, CancellationToken ct = default) =>
        throw new NotSupportedException();
    /// <summary>
    /// Null means no summary for the range. It does not mean zero reservations.
    /// </summary>
    Task<ReservationSummaryDto?> GetReservationSummaryAsync(DateOnly from, DateOnly to, CancellationToken ct = default) =>
        Task.FromResult<ReservationSummaryDto?>(null);
    /// <summary>
    /// The default throws NotSupportedException. When it is overridden, confirmOtherTable is the
    /// caller's explicit opt-in to a different table.
    /// </summary>
    Task<ReservationDto> TransferPreOrderAsync(Guid reservationId, Guid? orderId, bool confirmOtherTable = false, CancellationToken ct = default) =>
        throw new NotSupportedException();
    /// <summary>
    /// Null means no deposit was applied to the order.
    /// </summary>
    Task<OrderDepositDto?> ApplyOrderDepositAsync(Guid orderId, CancellationToken ct = default) =>
        Task.FromResult<OrderDepositDto?>(null);
    /// <summary>
    /// The default throws NotSupportedException.
    /// </summary>
    Task<ReservationDto> SeatPreOrderAsync(Guid reservationId, Guid tableId, bool confirmOtherTable, CancellationToken ct = default) =>
        throw new NotSupportedException();
    /// <summary>
    /// The default returns an empty list, so the order shows no pending pre-orders.
    /// </summary>
    Task<IReadOnlyList<UntransferredPreOrderDto>> GetPendingPreOrdersAsync(Guid orderId, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<UntransferredPreOrderDto>>(Array.Empty<UntransferredPreOrderDto>());
    /// <summary>
    /// The default throws NotSupportedException. The reason and PIN go unused unless overridden.
    /// </summary>
    Task<ReservationPreOrderDto> DismissPreOrderAsync(Guid reservationId, string reason, string approvalPin, CancellationToken ct = default) =>
        throw new NotSupportedException();

    /// <summary>
    /// The default drops approvalPin and opens the order through the PIN-less overload, reusing the
    /// same idempotency token. Implementers that need the PIN on the wire must override this
    /// member.
    /// </summary>
    Task<OrderDto> OpenOrderAsync(OpenOrderRequest request, string approvalPin, IdempotencyToken? idem = null, CancellationToken ct = default) =>
        OpenOrderAsync(request, idem, ct);

    // --- Scale barcodes ---
    Task<ScaleBarcodeSettingsDto> GetScaleBarcodeSettingsAsync(CancellationToken ct = default) =>
        Task.FromResult<ScaleBarcodeSettingsDto>(ScaleBarcodeStandard.Default);
    /// <summary>
    /// The default echoes the given settings without persisting them. A later Get still returns
    /// ScaleBarcodeStandard.Default.
    /// </summary>
    Task<ScaleBarcodeSettingsDto> SaveScaleBarcodeSettingsAsync(ScaleBarcodeSettingsDto settings, CancellationToken ct = default) =>
        Task.FromResult(settings);

    /// <summary>
    /// The default is a plain PIN login with no attempt handling of its own. Whatever attempt
    /// counting exists comes from an override.
    /// </summary>
    Task<LoginResponse> PinLoginWithAttemptsAsync(PinLoginRequest request, CancellationToken ct = default) =>
        PinLoginAsync(request, ct);
    /// <summary>
    /// Null means nothing was reported. Callers must not read it as a verdict on the device.
    /// </summary>
    Task<DeviceIntegrityReportResponse?> ReportDeviceIntegrityAsync(DeviceIntegrityReportRequest request, CancellationToken ct = default) =>
        Task.FromResult<DeviceIntegrityReportResponse?>(null);

    // --- Security settings ---
    Task<SecuritySettingsDto> GetSecuritySettingsAsync(CancellationToken ct = default) =>
        Task.FromResult(new SecuritySettingsDto(false));
    /// <summary>
    /// The default echoes request.QuickPinLogin back as if saved. It sends nothing, and it never
    /// checks approvalPin.
    /// </summary>
    Task<SecuritySettingsDto> UpdateSecuritySettingsAsync(UpdateSecuritySettingsRequest request, string approvalPin, CancellationToken ct = default) =>
        Task.FromResult(new SecuritySettingsDto(request.QuickPinLogin));

    /// <summary>
    /// The default swallows the report. Callers cannot rely on error reports reaching the server
    /// unless this is overridden.
    /// </summary>
    Task ReportClientErrorsAsync(ClientErrorReportDto report, DeviceCredentials device, CancellationToken ct = default) =>
        Task.CompletedTask;
}
