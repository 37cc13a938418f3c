using System.ComponentModel;

namespace Galvotec.Pos.Desktop.Services;

/// <summary>The shell's alert bands (stock, delivery, relay, backup, menu package, reservations).</summary>
public interface INotificationCenter : INotifyPropertyChanged
{
    string? StockAlertText { get; }

    string? StockExpiryText { get; }

    string? DeliveryRejectText { get; }

    string? RelayStuckText { get; }

    string? BackupAlertText { get; }

    string? MenuPackageText { get; }

    string? ReservationAlertText { get; }

    void DismissDataAlert();

    Task<bool> AcknowledgeRestoreNoticeAsync();

    void DismissStockAlert();

    void DismissStockExpiry();

    Task<bool> AcknowledgeDeliveryRejectAsync();

    void DismissDeliveryReject();

    void DismissRelayStuck();

    void DismissBackupAlert();

    void DismissMenuPackage();

    void DismissCloudCert();

    void DismissReservationAlert();

    void OnDeliveryOrderUpdated(Galvotec.Pos.Contracts.Delivery.DeliveryOrderDto order);
}
