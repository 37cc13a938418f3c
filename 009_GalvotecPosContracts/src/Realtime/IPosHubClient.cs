using System.Threading.Tasks;

namespace Galvotec.Pos.Contracts.Realtime;

/// <summary>
/// The typed client pusher (server → desktop). The desktop's SignalR connection
/// implements this and subscribes to the @zalvevex/signalr handlers — one per event.
/// Add an event: a method here, a method on PosHub, a handler on the client.
/// </summary>
public interface IPosHubClient
{
    /// <summary>
    /// Each method name must match its string in PosHubEvents, because SignalR dispatches typed
    /// client calls by method name. Adding an event needs a method here, a hub method and a desktop
    /// handler.
    /// </summary>
    Task OrderChanged(OrderChangedEvent e);
    Task TableStatusChanged(TableStatusChangedEvent e);
    Task KitchenTicket(KitchenTicketEvent e);
    Task MenuChanged(MenuChangedEvent e);
    Task FiscalRecoveryRequired(FiscalRecoveryEvent e);
    Task PrinterAlert(PrinterAlertEvent e);
    Task DeliveryOrderReceived(DeliveryOrderEvent e);
    Task DeliveryOrderChanged(DeliveryOrderEvent e);
    Task LoyaltyTransactionChanged(LoyaltyTransactionEvent e);
    Task LicenseStatusChanged(LicenseStatusChangedEvent e);
    Task KitchenLinesReady(KitchenLinesReadyEvent e);
    Task DeviceDeactivated(DeviceDeactivatedEvent e);
    Task KitchenStationRejected(KitchenStationRejectedEvent e);
    Task DeliveryStatusRejected(DeliveryStatusRejectedEvent e);
    Task DeliveryRelayStuck(DeliveryRelayStuckEvent e);
    Task StockAlertRaised(StockAlertRaisedEvent e);
    Task CloudCertificateRejected(CloudCertificateRejectedEvent e);
    Task BranchMenuPackageAvailable(BranchMenuPackageAvailableEvent e);
    Task BackupHealthChanged(BackupHealthEvent e);
    Task FiscalProgress(FiscalProgressEvent e);
    Task StockExpiryAlert(StockExpiryAlertEvent e);
    Task ReservationChanged(ReservationChangedEvent e);
    Task ReservationAlert(ReservationAlertEvent e);
    Task TableRequestReceived(TableRequestEvent e);
    Task TableRequestChanged(TableRequestEvent e);
    Task ProductAvailabilityChanged(ProductAvailabilityChangedEvent e);
    Task ProductChannelAvailabilityChanged(ProductChannelAvailabilityChangedEvent e);
    /// <summary>
    /// Call events reuse the CallerId types, so the payload of IncomingCall is the DTO itself
    /// rather than a wrapper event.
    /// </summary>
    Task IncomingCall(Galvotec.Pos.Contracts.CallerId.IncomingCallDto e);
    Task IncomingCallChanged(Galvotec.Pos.Contracts.CallerId.IncomingCallChangedEvent e);
    Task FloorChanged(FloorChangedEvent e);
    Task CustomerChanged(CustomerChangedEvent e);
    /// <summary>Authoritative active-shift state / shift activity changed (cross-station fan-out).</summary>
    Task CashSessionChanged(CashSessionChangedEvent e);
}
