/*
 * Stands in for the live realtime connection in demo mode: there is no hub or database, and demo
 * code inside the assembly pushes typed events in through the Raise methods or the Publish router.
 * Each raise checks State once, and only if it is Connected posts the handler call onto the UI
 * dispatcher, so subscribers run on the UI thread; otherwise the event is dropped, not queued.
 * StartAsync, StopAsync and the two Simulate methods are the only places State changes. Each
 * change is also passed to the connection monitor, so the app's realtime indicator follows it.
 */
using Galvotec.Pos.Contracts.CallerId;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services.Realtime;

namespace Galvotec.Pos.Desktop.Services.Demo;

// SignalR yerine: hic gercek hub/SQL yok; tipli event'leri UI dispatcher uzerinden atar.
public sealed class DemoRealtimeService : IRealtimeService, ICallerIdFeed
{
    /// <summary>
    /// Every handler call goes through this dispatcher's Post, so handlers are never invoked on the
    /// thread that raised the event.
    /// </summary>
    private readonly IUiDispatcher _ui;
    /// <summary>
    /// Receives every state change from SetState; this is how the rest of the app learns whether
    /// the demo realtime link is up, reconnecting or stopped.
    /// </summary>
    private readonly IConnectionMonitor _monitor;

    public DemoRealtimeService(IUiDispatcher ui, IConnectionMonitor monitor)
    {
        _ui = ui;
        _monitor = monitor;
    }

    /// <summary>
    /// Until StartAsync runs, this holds the enum's default value, and unless that value is
    /// Connected, every raise before then is dropped.
    /// </summary>
    public RealtimeState State { get; private set; }

    #region [R -] POS call-center caller-id (demo)
    public event EventHandler<IncomingCallDto>? IncomingCall;
    public event EventHandler<IncomingCallChangedEvent>? IncomingCallChanged;

    /// <summary>
    /// The Connected check runs here, at raise time, not when the posted action runs, so an event
    /// posted just before SimulateDisconnect still reaches subscribers. The event field is read
    /// when the action runs, so a handler subscribed after the post still receives it.
    /// </summary>
    internal void RaiseIncomingCall(IncomingCallDto c)
    {
        var snap = c;
        if (State == RealtimeState.Connected)
            _ui.Post(() => IncomingCall?.Invoke(this, snap));
    }

    /// <summary>
    /// Shares its name with the overload above; the argument type picks the overload, and this one
    /// fires IncomingCallChanged instead of IncomingCall.
    /// </summary>
    internal void RaiseIncomingCall(IncomingCallChangedEvent e)
    {
        var snap = e;
        if (State == RealtimeState.Connected)
            _ui.Post(() => IncomingCallChanged?.Invoke(this, snap));
    }
    #endregion

    /// <summary>
    /// Each event below has a matching raiser further down with the same Connected gate, except
    /// Resynced and the two table-request events, which share one raiser selected by a flag.
    /// </summary>
    public event EventHandler<OrderChangedEvent>? OrderChanged;
    public event EventHandler<TableStatusChangedEvent>? TableStatusChanged;
    public event EventHandler<KitchenTicketEvent>? KitchenTicket;
    public event EventHandler<MenuChangedEvent>? MenuChanged;
    public event EventHandler<FiscalRecoveryEvent>? FiscalRecoveryRequired;
    public event EventHandler<PrinterAlertEvent>? PrinterAlert;
    public event EventHandler<DeliveryOrderEvent>? DeliveryOrderReceived;
    public event EventHandler<DeliveryOrderEvent>? DeliveryOrderChanged;
    public event EventHandler<LoyaltyTransactionEvent>? LoyaltyTransactionChanged;
    public event EventHandler<LicenseStatusChangedEvent>? LicenseStatusChanged;
    public event EventHandler<DeviceDeactivatedEvent>? DeviceDeactivated;
    // R I: stok uyarisi.
    public event EventHandler<StockAlertRaisedEvent>? StockAlertRaised;
    public event EventHandler<DeliveryStatusRejectedEvent>? DeliveryStatusRejected;
    public event EventHandler<DeliveryRelayStuckEvent>? DeliveryRelayStuck;
    public event EventHandler<BackupHealthEvent>? BackupHealthChanged;
    public event EventHandler<BranchMenuPackageAvailableEvent>? BranchMenuPackageAvailable;
    public event EventHandler<CloudCertificateRejectedEvent>? CloudCertificateRejected;
    public event EventHandler<FiscalProgressEvent>? FiscalProgress;
    public event EventHandler<StockExpiryAlertEvent>? StockExpiryAlert;
    // Reservation.
    public event EventHandler<ReservationChangedEvent>? ReservationChanged;
    public event EventHandler<ReservationAlertEvent>? ReservationAlert;
    // Masa Yonetimi (table request lifecycle ayri event'ler).
    public event EventHandler<TableRequestEvent>? TableRequestReceived;
    public event EventHandler<TableRequestEvent>? TableRequestChanged;       // appeared/claimed/cancelled
    public event EventHandler<ProductAvailabilityChangedEvent>? ProductAvailabilityChanged;
    /// <summary>
    /// Raised only by SimulateReconnect; events raised while not Connected were discarded rather
    /// than buffered, so this is the only signal that a gap occurred.
    /// </summary>
    public event EventHandler? Resynced;

    /// <summary>
    /// The token is not read; the state flips to Connected synchronously and the returned task is
    /// already complete.
    /// </summary>
    public Task StartAsync(CancellationToken ct = default) { SetState(RealtimeState.Connected); return Task.CompletedTask; }
    public Task StopAsync() { SetState(RealtimeState.Stopped); return Task.CompletedTask; }

    /// <summary>Bagli/kopuk toggle'i; Baglanti "Bagli" kalir, Realtime "Kopuk" gorunur.</summary>
    public void SimulateDisconnect() => SetState(RealtimeState.Reconnecting);
    /// <summary>
    /// State becomes Connected before Resynced is posted, so raises issued from a Resynced handler
    /// pass the gate.
    /// </summary>
    public void SimulateReconnect() { SetState(RealtimeState.Connected); _ui.Post(() => Resynced?.Invoke(this, EventArgs.Empty)); }

    /// <summary>
    /// No old-versus-new comparison is made, so setting the same state again still notifies the
    /// monitor.
    /// </summary>
    private void SetState(RealtimeState s)
    {
        State = s;
        _monitor.SetRealtimeState(s);
    }

    internal void RaiseOrderChanged(OrderChangedEvent e)
    { var x = e; if (State == RealtimeState.Connected) _ui.Post(() => OrderChanged?.Invoke(this, x)); }
    internal void RaiseTableStatusChanged(TableStatusChangedEvent e)
    { var x = e; if (State == RealtimeState.Connected) _ui.Post(() => TableStatusChanged?.Invoke(this, x)); }
    internal void RaiseKitchenTicket(KitchenTicketEvent e)
    { var x = e; if (State == RealtimeState.Connected) _ui.Post(() => KitchenTicket?.Invoke(this, x)); }
    internal void RaiseMenuChanged(MenuChangedEvent e)
    { var x = e; if (State == RealtimeState.Connected) _ui.Post(() => MenuChanged?.Invoke(this, x)); }
    internal void RaiseFiscalRecovery(FiscalRecoveryEvent e)
    { var x = e; if (State == RealtimeState.Connected) _ui.Post(() => FiscalRecoveryRequired?.Invoke(this, x)); }
    internal void RaisePrinterAlert(PrinterAlertEvent e)
    { var x = e; if (State == RealtimeState.Connected) _ui.Post(() => PrinterAlert?.Invoke(this, x)); }
    /// <summary>A new delivery order (broadcast) goes to DeliveryOrderReceived; <see cref="RaiseDeliveryChanged"/> sends a change.</summary>
    internal void RaiseDeliveryOrder(DeliveryOrderEvent e)
    { var x = e; if (State == RealtimeState.Connected) _ui.Post(() => DeliveryOrderReceived?.Invoke(this, x)); }
    /// <summary>
    /// Apart from Publish, this is the only path to DeliveryOrderChanged; a new order must go
    /// through RaiseDeliveryOrder to reach DeliveryOrderReceived.
    /// </summary>
    internal void RaiseDeliveryChanged(DeliveryOrderEvent e)
    { var x = e; if (State == RealtimeState.Connected) _ui.Post(() => DeliveryOrderChanged?.Invoke(this, x)); }
    internal void RaiseLoyaltyTransaction(LoyaltyTransactionEvent e)
    { var x = e; if (State == RealtimeState.Connected) _ui.Post(() => LoyaltyTransactionChanged?.Invoke(this, x)); }
    internal void RaiseLicenseStatus(LicenseStatusChangedEvent e)
    { var x = e; if (State == RealtimeState.Connected) _ui.Post(() => LicenseStatusChanged?.Invoke(this, x)); }
    internal void RaiseDeviceDeactivated(DeviceDeactivatedEvent e)
    { var x = e; if (State == RealtimeState.Connected) _ui.Post(() => DeviceDeactivated?.Invoke(this, x)); }
    internal void RaiseStockAlert(StockAlertRaisedEvent e)
    { var x = e; if (State == RealtimeState.Connected) _ui.Post(() => StockAlertRaised?.Invoke(this, x)); }
    internal void RaiseDeliveryRejected(DeliveryStatusRejectedEvent e)
    { var x = e; if (State == RealtimeState.Connected) _ui.Post(() => DeliveryStatusRejected?.Invoke(this, x)); }
    internal void RaiseBackupHealth(BackupHealthEvent e)
    { var x = e; if (State == RealtimeState.Connected) _ui.Post(() => BackupHealthChanged?.Invoke(this, x)); }
    internal void RaiseBranchMenu(BranchMenuPackageAvailableEvent e)
    { var x = e; if (State == RealtimeState.Connected) _ui.Post(() => BranchMenuPackageAvailable?.Invoke(this, x)); }
    internal void RaiseCloudCertRejected(CloudCertificateRejectedEvent e)
    { var x = e; if (State == RealtimeState.Connected) _ui.Post(() => CloudCertificateRejected?.Invoke(this, x)); }
    internal void RaiseDeliveryRelayStuck(DeliveryRelayStuckEvent e)
    { var x = e; if (State == RealtimeState.Connected) _ui.Post(() => DeliveryRelayStuck?.Invoke(this, x)); }
    internal void RaiseFiscalProgress(FiscalProgressEvent e)
    { var x = e; if (State == RealtimeState.Connected) _ui.Post(() => FiscalProgress?.Invoke(this, x)); }
    internal void RaiseReservationChanged(ReservationChangedEvent e)
    { var x = e; if (State == RealtimeState.Connected) _ui.Post(() => ReservationChanged?.Invoke(this, x)); }
    internal void RaiseReservationAlert(ReservationAlertEvent e)
    { var x = e; if (State == RealtimeState.Connected) _ui.Post(() => ReservationAlert?.Invoke(this, x)); }
    internal void RaiseStockExpiryAlert(StockExpiryAlertEvent e)
    { var x = e; if (State == RealtimeState.Connected) _ui.Post(() => StockExpiryAlert?.Invoke(this, x)); }
    internal void RaiseProductAvailability(ProductAvailabilityChangedEvent e)
    { var x = e; if (State == RealtimeState.Connected) _ui.Post(() => ProductAvailabilityChanged?.Invoke(this, x)); }
    /// <summary>
    /// Routes any event to its raiser by type. The demo pieces publish under several names
    /// (Publish, Raise, A, Notify, ...); all of them end here.
    /// </summary>
    internal void Publish(object e)
    {
        // Cases are tried top to bottom and the first matching type wins; an object matching none
        // of them, null included, falls through and is ignored without error.
        switch (e)
        {
            case OrderChangedEvent x: RaiseOrderChanged(x); break;
            case TableStatusChangedEvent x: RaiseTableStatusChanged(x); break;
            case KitchenTicketEvent x: RaiseKitchenTicket(x); break;
            case MenuChangedEvent x: RaiseMenuChanged(x); break;
            case FiscalRecoveryEvent x: RaiseFiscalRecovery(x); break;
            case PrinterAlertEvent x: RaisePrinterAlert(x); break;
            // A DeliveryOrderEvent routed here always surfaces as DeliveryOrderChanged, never
            // DeliveryOrderReceived.
            case DeliveryOrderEvent x: RaiseDeliveryChanged(x); break;
            case LoyaltyTransactionEvent x: RaiseLoyaltyTransaction(x); break;
            case LicenseStatusChangedEvent x: RaiseLicenseStatus(x); break;
            case DeviceDeactivatedEvent x: RaiseDeviceDeactivated(x); break;
            case StockAlertRaisedEvent x: RaiseStockAlert(x); break;
            case DeliveryStatusRejectedEvent x: RaiseDeliveryRejected(x); break;
            case BackupHealthEvent x: RaiseBackupHealth(x); break;
            case BranchMenuPackageAvailableEvent x: RaiseBranchMenu(x); break;
            case CloudCertificateRejectedEvent x: RaiseCloudCertRejected(x); break;
            case DeliveryRelayStuckEvent x: RaiseDeliveryRelayStuck(x); break;
            case FiscalProgressEvent x: RaiseFiscalProgress(x); break;
            case ReservationChangedEvent x: RaiseReservationChanged(x); break;
            case ReservationAlertEvent x: RaiseReservationAlert(x); break;
            case StockExpiryAlertEvent x: RaiseStockExpiryAlert(x); break;
            case ProductAvailabilityChangedEvent x: RaiseProductAvailability(x); break;
            // Table requests routed here always go to TableRequestReceived; TableRequestChanged is
            // reachable only by calling RaiseTableRequest with received set to false.
            case TableRequestEvent x: RaiseTableRequest(x, true); break;
            case IncomingCallDto x: RaiseIncomingCall(x); break;
            case IncomingCallChangedEvent x: RaiseIncomingCall(x); break;
        }
    }

    /// <summary>
    /// The cast to object selects the non-generic overload, so this does not recurse; the notnull
    /// constraint only produces compile-time warnings, and a null that gets through still falls
    /// through the switch.
    /// </summary>
    internal void Publish<T>(T e) where T : notnull => Publish((object)e);
    /// <summary>
    /// These aliases add no logic; each ends in Publish or in one specific raiser, so the same gate
    /// and dispatch apply whichever name a caller uses.
    /// </summary>
    internal void Raise(object e) => Publish(e);
    internal void Notify(object e) => Publish(e);
    internal void TrySend(object e) => Publish(e);
    internal void RaiseEvent(object e) => Publish(e);
    internal void Yayinla(object e) => Publish(e);
    /// <summary>
    /// The typed Emit shortcuts skip the type switch and call their raiser directly.
    /// </summary>
    internal void EmitPrinterAlert(PrinterAlertEvent e) => RaisePrinterAlert(e);
    internal void EmitLicenseStatus(LicenseStatusChangedEvent e) => RaiseLicenseStatus(e);
    internal void EmitIncomingCall(IncomingCallDto c) => RaiseIncomingCall(c);
    internal void EmitCallChanged(IncomingCallChangedEvent e) => RaiseIncomingCall(e);
    internal void A(object e) => Publish(e);

    // Lifecycle (appeared/claimed/cancelled) ayri event'lere yonlendirilir.
    internal void RaiseTableRequest(TableRequestEvent e, bool received)
    {
        var x = e;
        // Returning early here has the same effect as the if-guard in the other raisers: nothing
        // is posted unless Connected.
        if (State != RealtimeState.Connected) return;
        // The flag is captured and chooses which event field is read when the action runs;
        // received true invokes TableRequestReceived, false invokes TableRequestChanged.
        _ui.Post(() => (received ? TableRequestReceived : TableRequestChanged)?.Invoke(this, x));
    }
}
