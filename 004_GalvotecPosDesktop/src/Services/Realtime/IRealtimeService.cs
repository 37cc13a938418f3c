using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Realtime;

namespace Galvotec.Pos.Desktop.Services.Realtime;

/// <summary>The server's realtime events, raised on the UI thread.</summary>
public interface IRealtimeService
{
    RealtimeState State { get; }

    event EventHandler<OrderChangedEvent>? OrderChanged;
    event EventHandler<TableStatusChangedEvent>? TableStatusChanged;
    event EventHandler<MenuChangedEvent>? MenuChanged;
    event EventHandler<FiscalRecoveryEvent>? FiscalRecoveryRequired;
    event EventHandler<PrinterAlertEvent>? PrinterAlert;
    event EventHandler<DeliveryOrderEvent>? DeliveryOrderReceived;
    event EventHandler<DeliveryOrderEvent>? DeliveryOrderChanged;
    event EventHandler<LoyaltyTransactionEvent>? LoyaltyTransactionChanged;
    event EventHandler<LicenseStatusChangedEvent>? LicenseStatusChanged;
    event EventHandler<DeviceDeactivatedEvent>? DeviceDeactivated;
    event EventHandler<StockAlertRaisedEvent>? StockAlertRaised;
    event EventHandler<DeliveryStatusRejectedEvent>? DeliveryStatusRejected;
    event EventHandler<DeliveryRelayStuckEvent>? DeliveryRelayStuck;
    event EventHandler<BackupHealthEvent>? BackupHealthChanged;
    event EventHandler<BranchMenuPackageAvailableEvent>? BranchMenuPackageAvailable;
    event EventHandler<CloudCertificateRejectedEvent>? CloudCertificateRejected;
    event EventHandler<FiscalProgressEvent>? FiscalProgress;
    event EventHandler<StockExpiryAlertEvent>? StockExpiryAlert;
    event EventHandler<ReservationAlertEvent>? ReservationAlert;
    event EventHandler<TableRequestEvent>? TableRequestReceived;
    event EventHandler<TableRequestEvent>? TableRequestChanged;
    event EventHandler<ProductAvailabilityChangedEvent>? ProductAvailabilityChanged;
    event EventHandler? Resynced;

    Task StartAsync(CancellationToken ct = default);

    Task StopAsync();
}
