namespace Galvotec.Pos.Contracts.Realtime;

/// <summary>SignalR hub path.</summary>
public static class PosHubRoutes
{
    /// <summary>
    /// Clients connect to this path, so it must match the server's hub mapping.
    /// </summary>
    public const string Hub = "/hubs/pos";
}

/// <summary>
/// Event names the server pushes to clients. The method name on the hub
/// and the @zalvevex/signalr subscription must match these exactly.
/// </summary>
public static class PosHubEvents
{
    /// <summary>An order changed (opened / line added / closed). → OrderChangedEvent.</summary>
    public const string OrderChanged = "OrderChanged";

    /// <summary>A table's occupancy changed (order opened / closed / orders moved). → TableStatusChangedEvent.</summary>
    public const string TableStatusChanged = "TableStatusChanged";

    /// <summary>A kitchen ticket was printed on a station (multi-cashier awareness). → KitchenTicketEvent.</summary>
    public const string KitchenTicket = "KitchenTicket";

    /// <summary>The menu changed (stock toggled / product edited / account-powered
    /// package applied). → MenuChangedEvent.</summary>
    public const string MenuChanged = "MenuChanged";

    /// <summary>A cloud fiscal submission went UNCERTAIN — needs reconciliation. → FiscalRecoveryEvent.</summary>
    public const string FiscalRecoveryRequired = "FiscalRecoveryRequired";

    /// <summary>A printer became unreachable / recovered / failed. → PrinterAlertEvent.</summary>
    public const string PrinterAlert = "PrinterAlert";

    /// <summary>A new delivery-platform order arrived (Getir/Yemeksepeti/Migros/Trendyol). → DeliveryOrderEvent.</summary>
    public const string DeliveryOrderReceived = "DeliveryOrderReceived";

    /// <summary>A delivery order's status changed (accept/reject/courier/taxi). → DeliveryOrderEvent.</summary>
    public const string DeliveryOrderChanged = "DeliveryOrderChanged";

    /// <summary>A loyalty transaction was recorded (sale/birthday/campaign). → LoyaltyTransactionEvent.</summary>
    public const string LoyaltyTransactionChanged = "LoyaltyTransactionChanged";

    /// <summary>The terminal's license status changed (set / cleared / revoked). → LicenseStatusChangedEvent.</summary>
    public const string LicenseStatusChanged = "LicenseStatusChanged";

    /// <summary>Line-level KDS advance — a kitchen station marked lines done. → KitchenLinesReadyEvent.</summary>
    public const string KitchenLinesReady = "KitchenLinesReady";

    /// <summary>Device-admin revocation of THIS terminal. → DeviceDeactivatedEvent.</summary>
    public const string DeviceDeactivated = "DeviceDeactivated";

    /// <summary>A kitchen KDS client aimed a lines-ready at the WRONG station — it
    /// signals back so the guilty client re-pulls (self-heal) instead of going stale.
    /// → KitchenStationRejectedEvent.</summary>
    public const string KitchenStationRejected = "KitchenStationRejected";

    /// <summary>Cloud rejected a client-initiated delivery-status push (off-lifecycle,
    /// non-monotonic or stale) — the terminal shows the authoritative current status
    /// instead of leaving the operator deceived. → DeliveryStatusRejectedEvent.</summary>
    public const string DeliveryStatusRejected = "DeliveryStatusRejected";

    /// <summary>A queued online delivery push is stuck after the retry policy rejected
    /// or exhausted it — operators need an explicit owner. → DeliveryRelayStuckEvent.</summary>
    public const string DeliveryRelayStuck = "DeliveryRelayStuck";

    /// <summary>CRITICAL stock at a chokepoint (ingredient / raf / counted item / recipe /
    /// package) fell to/below its threshold or to zero, or an automatic movement failed and
    /// needs manual reconciliation. → StockAlertRaisedEvent.</summary>
    public const string StockAlertRaised = "StockAlertRaised";

    /// <summary>Cloud update route: a terminal's mTLS client certificate was rejected.
    /// → CloudCertificateRejectedEvent.</summary>
    public const string CloudCertificateRejected = "CloudCertificateRejected";

    /// <summary>Cloud update route: a new signed package is available for import.
    /// → BranchMenuPackageAvailableEvent.</summary>
    public const string BranchMenuPackageAvailable = "BranchMenuPackageAvailable";

    /// <summary>Backup/disaster-recovery health changed (SUCCESS/WARNING/ERROR/APPEND-ONLY
    /// RESTORE). → BackupHealthEvent.</summary>
    public const string BackupHealthChanged = "BackupHealthChanged";

    /// <summary>Live fiscal transmission progress (cloud/remote submissions have no
    /// okundu/başarısız bridge callbacks). → FiscalProgressEvent.</summary>
    public const string FiscalProgress = "FiscalProgress";

    /// <summary>Expired / expiring-soon stock lots (default-off). → StockExpiryAlertEvent.</summary>
    public const string StockExpiryAlert = "StockExpiryAlert";

    /// <summary>Rezervasyon kaydı oluştu/güncellendi/durum değişti/silindi. → ReservationChangedEvent.</summary>
    public const string ReservationChanged = "ReservationChanged";

    /// <summary>Rezervasyon zamanı geldigi halde masa acilmamis. → ReservationAlertEvent.</summary>
    public const string ReservationAlert = "ReservationAlert";

    /// <summary>QR masa servis isteği — pending/delivered listesini yenile. → TableRequestEvent.</summary>
    public const string TableRequestReceived = "TableRequestReceived";

    /// <summary>QR masa servis isteği durumu değişti (kabul/red/yapıldı/zaman aşımı).
    /// → TableRequestEvent.</summary>
    public const string TableRequestChanged = "TableRequestChanged";

    /// <summary>Bir ürün AVAILABLE durumu değişti (raf tükendi/geri geldi) — menü listesi
    /// + ürün eşleme akışları canlı yansıtsın. → ProductAvailabilityChangedEvent.</summary>
    public const string ProductAvailabilityChanged = "ProductAvailabilityChanged";

    /// <summary>Tekil ürün×kanal availability değişti (o platformda yayından kalk / geri yayına al).
    /// → ProductChannelAvailabilityChangedEvent.</summary>
    public const string ProductChannelAvailabilityChanged = "ProductChannelAvailabilityChanged";

    /// <summary>A phone call arrived at the desk device (PBX fan-out). → IncomingCallDto.</summary>
    public const string IncomingCall = "IncomingCall";

    /// <summary>An in-flight call changed state — answered / ended. → IncomingCallChangedEvent.</summary>
    public const string IncomingCallChanged = "IncomingCallChanged";

    /// <summary>A place/floor parameter or layout save — every terminal re-pulls. → FloorChangedEvent.</summary>
    public const string FloorChanged = "FloorChanged";

    /// <summary>Customer record changed. → CustomerChangedEvent.</summary>
    public const string CustomerChanged = "CustomerChanged";

    /// <summary>Authoritative active-shift state / shift activity changed. → CashSessionChangedEvent.</summary>
    public const string CashSessionChanged = "CashSessionChanged";
}

/// <summary>Generic change kinds carried by entity change events (customers, cash sessions, ...).</summary>
public static class ChangeKinds
{
    /// <summary>
    /// These are lowercase wire strings that clients compare literally. Opened, Movement and Closed
    /// describe cash-session changes.
    /// </summary>
    public const string Created = "created";
    public const string Updated = "updated";
    public const string Removed = "removed";
    public const string Deactivated = "deactivated";
    public const string Activated = "activated";
    public const string Settings = "settings";
    public const string Address = "address";
    public const string AccountPayment = "account-payment";
    public const string Opened = "opened";
    public const string Movement = "movement";
    public const string Closed = "closed";
}

/// <summary>The kind of change carried by an OrderChangedEvent.</summary>
public static class OrderChangeKinds
{
    /// <summary>
    /// Each value is written into OrderChangedEvent and compared by clients, so changing one
    /// silently breaks their listeners. SentToKitchen travels as "sent".
    /// </summary>
    public const string Opened = "opened";
    public const string LinesAdded = "lines-added";
    public const string LineUpdated = "line-updated";
    public const string LineVoided = "line-voided";
    public const string SentToKitchen = "sent";
    public const string KitchenStatus = "kitchen-status";
    public const string Discount = "discount";
    public const string Payment = "payment";
    public const string PaymentVoided = "payment-voided";
    public const string Closed = "closed";
    public const string Cancelled = "cancelled";
    /// <summary>A closed order was amended/refunded — moved back to Open (desktop-only local write).</summary>
    public const string Reopened = "reopened";
    /// <summary>One order moved to a different table (amend-mode cleanup). → OrderMovedEvent.</summary>
    public const string Moved = "moved";
    /// <summary>One order absorbed lines from another order (table-scoped account merge).</summary>
    public const string Merged = "merged";
    /// <summary>A source order's lines were split into a destination order.</summary>
    public const string Split = "split";
    /// <summary>A quiet change to the order header (e.g. customer attached/detached) — cache
    /// holders should update; it's not a stock/totals/closure event.</summary>
    public const string Info = "info";
    /// <summary>The customer asked for the bill from the QR table menu — the desk raises the
    /// bill and collects payment; nothing is closed automatically. → OrderChangedEvent.</summary>
    public const string BillRequested = "bill-requested";
    /// <summary>A cloud fiscal submission on this order went UNCERTAIN — the desk must resolve it.</summary>
    public const string FiscalRecovery = "fiscal-recovery";
    /// <summary>A cloud fiscal submission resolved (late success / cleared) — clear the alarm badge.</summary>
    public const string FiscalRecoveryResolved = "fiscal-recovery-resolved";
    /// <summary>A payment was taken on an account (member/cariye) — the member/account read
    /// cache holders refresh; a liquid payment also moves the shift-cash total.</summary>
    public const string LoyaltyPayment = "loyalty-payment";
    /// <summary>
    /// Delivery orders use this kind when their platform status changes.
    /// </summary>
    public const string DeliveryStatus = "delivery-status";
}

/// <summary>The client → server methods of the hub.</summary>
public static class PosHubMethods
{
    /// <summary>
    /// These names must equal the hub's server method names, because clients invoke them by string.
    /// </summary>
    public const string JoinKitchenStation = "JoinKitchenStation";
    public const string LeaveKitchenStation = "LeaveKitchenStation";
}

/// <summary>PrinterAlert <c>kind</c> values — an unreachable printer is gracefully
/// degraded (operational continue + deferred summary), not a hard Fail-State.</summary>
public static class PrinterAlertKinds
{
    /// <summary>The printer timed out / is offline — deferred + alert.</summary>
    public const string Unreachable = "unreachable";

    /// <summary>The printer came back (after the kind-appropriate acknowledgement).</summary>
    public const string Recovered = "recovered";

    /// <summary>A non-print failure (no station / no route / driver error) — summarize,
    /// bounded retry for document jobs, log + alert, operations continue.</summary>
    public const string Failed = "failed";
}

/// <summary>Named PrinterProfile roles — the single source for job routing,
/// per-role paper width, receipt operation-detail level and backup behaviour,
/// so route/receipt logic never string-compares duplicated values.</summary>
public static class PrinterRoles
{
    /// <summary>
    /// Routing and receipt logic compare against these constants instead of duplicated literals.
    /// Label never falls back to the Receipt profile.
    /// </summary>
    public const string Kitchen = "kitchen";
    public const string Receipt = "receipt";
    public const string Delivery = "delivery";
    public const string Report = "report";

    /// <summary>Retail shelf/product nameplate — distinct from the kitchen/paper
    /// buckets, never falls back to the Receipt profile.</summary>
    public const string Label = "label";
}

/// <summary>Reasons a product's availability changed.</summary>
public static class ProductAvailabilityReasons
{
    /// <summary>
    /// These are stored and sent as strings, so existing values must not change.
    /// </summary>
    public const string Manual = "manual";          // kasiyer toggle
    public const string QrMenu = "qrmenu";          // QR masa menüsü "tükendi"
    public const string DayStart = "day-start";     // gün başında reset
    public const string Migration = "migration";    // migration default
    public const string Stock = "stock";
}
