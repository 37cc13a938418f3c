/*
 * Sends realtime events to connected clients through the typed SignalR hub context, choosing each
 * event's audience: every client, or a group whose name is built by the PosHub helpers, so it
 * matches the groups that connections join in OnConnectedAsync or JoinKitchenStation. Every public
 * method hands its send to Safe, so callers can await it without a try/catch. A failed send is
 * logged and never reaches the caller.
 */
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Security;

using Microsoft.AspNetCore.SignalR;

namespace Galvotec.Pos.Server.Realtime;

/// <summary>
/// Merkezi olay yayını — controller'lar ve backend servisleri BUNU kullanır,
/// doğrudan hub'a dokunmazlar.
/// Yayın hatası hiçbir zaman işlemi geri almaz: olay log'a düşer, POS devam
/// eder.
/// </summary>
public sealed class PosEventPublisher
{
    /// <summary>
    /// Typed context: the client proxies expose IPosHubClient methods, so each event name and
    /// payload type is checked at compile time instead of being passed as a string.
    /// </summary>
    private readonly IHubContext<PosHub, IPosHubClient> _hub;
    private readonly ILogger<PosEventPublisher> _logger;
    public PosEventPublisher(IHubContext<PosHub, IPosHubClient> hub, ILogger<PosEventPublisher> logger)
    {
        _hub = hub;
        _logger = logger;
    }

    /// <summary>
    /// Clients.All reaches every open connection, kitchen displays included, whatever groups it has
    /// joined.
    /// </summary>
    public Task OrderChanged(OrderChangedEvent e) => Safe(() => _hub.Clients.All.OrderChanged(e));
    public Task TableStatusChanged(TableStatusChangedEvent e) => Safe(() => _hub.Clients.All.TableStatusChanged(e));
    public Task MenuChanged(MenuChangedEvent e) => Safe(() => _hub.Clients.All.MenuChanged(e));
    public Task ProductAvailabilityChanged(ProductAvailabilityChangedEvent e) => Safe(() => _hub.Clients.All.ProductAvailabilityChanged(e));
    public Task ProductChannelAvailabilityChanged(ProductChannelAvailabilityChangedEvent e) => Safe(() => _hub.Clients.All.ProductChannelAvailabilityChanged(e));

    /// <summary>Fiş, kendi istasyonunun odasına ve joker (tüm istasyonlar) odasına gider.</summary>
    public Task KitchenTicket(KitchenTicketEvent e) => Safe(() =>
        _hub.Clients.Groups(PosHub.KitchenGroup(e.Station), PosHub.KitchenGroup(null))
            .KitchenTicket(e));

    public Task FiscalRecoveryRequired(FiscalRecoveryEvent e) => Safe(() => _hub.Clients.All.FiscalRecoveryRequired(e));
    public Task PrinterAlert(PrinterAlertEvent e) => Safe(() => _hub.Clients.All.PrinterAlert(e));
    public Task DeliveryOrderReceived(DeliveryOrderEvent e) => Safe(() => _hub.Clients.All.DeliveryOrderReceived(e));
    public Task DeliveryOrderChanged(DeliveryOrderEvent e) => Safe(() => _hub.Clients.All.DeliveryOrderChanged(e));

    /// <summary>
    /// İsteği yapan cihaz biliniyorsa olay yalnız o cihazın odasına,
    /// bilinmiyorsa isteyen kullanıcının odasına ('user:{id}') gider.
    /// </summary>
    public Task LoyaltyTransactionChanged(LoyaltyTransactionEvent e, Guid requestedByUserId, Guid? requestedByDeviceId) => Safe(() =>
        requestedByDeviceId is { } deviceId && deviceId != Guid.Empty
            ? _hub.Clients.Group(PosHub.DeviceGroup(deviceId)).LoyaltyTransactionChanged(e)
            : _hub.Clients.Group(PosHub.UserGroup(requestedByUserId)).LoyaltyTransactionChanged(e));

    public Task DeliveryStatusRejected(DeliveryStatusRejectedEvent e) => Safe(() => _hub.Clients.All.DeliveryStatusRejected(e));
    public Task DeliveryRelayStuck(DeliveryRelayStuckEvent e) => Safe(() => _hub.Clients.All.DeliveryRelayStuck(e));
    /// <summary>
    /// Permission rooms are joined only once, in OnConnectedAsync, so a user who gains or loses
    /// StockManage keeps their old membership until they reconnect.
    /// </summary>
    public Task StockAlertRaised(StockAlertRaisedEvent e) =>
        Safe(() => _hub.Clients.Group(PosHub.PermissionGroup(Permission.StockManage)).StockAlertRaised(e));
    public Task StockExpiryAlert(StockExpiryAlertEvent e) =>
        Safe(() => _hub.Clients.Group(PosHub.PermissionGroup(Permission.StockManage)).StockExpiryAlert(e));
    public Task CloudCertificateRejected(CloudCertificateRejectedEvent e) =>
        Safe(() => _hub.Clients.Group(PosHub.PermissionGroup(Permission.ManageSettings)).CloudCertificateRejected(e));
    /// <summary>
    /// Menu package notices go to the ManageMenu room, which the hub's targeted permission list
    /// holds.
    /// </summary>
    public Task BranchMenuPackageAvailable(BranchMenuPackageAvailableEvent e) =>
        Safe(() => _hub.Clients.Group(PosHub.PermissionGroup(Permission.ManageMenu)).BranchMenuPackageAvailable(e));
    public Task BackupHealthChanged(BackupHealthEvent e) =>
        Safe(() => _hub.Clients.Group(PosHub.PermissionGroup(Permission.ManageSettings)).BackupHealthChanged(e));
    public Task LicenseStatusChanged(LicenseStatusChangedEvent e) => Safe(() => _hub.Clients.All.LicenseStatusChanged(e));
    /// <summary>
    /// CallerIdGroup is joined only when IsDeskAsync finds a Desktop device, and never when the hub
    /// has no scope factory; if no desk connection exists, these calls send to nobody.
    /// </summary>
    public Task IncomingCall(Contracts.CallerId.IncomingCallDto e) => Safe(() => _hub.Clients.Group(PosHub.CallerIdGroup).IncomingCall(e));
    public Task IncomingCallChanged(Contracts.CallerId.IncomingCallChangedEvent e) => Safe(() => _hub.Clients.Group(PosHub.CallerIdGroup).IncomingCallChanged(e));
    public Task FloorChanged(FloorChangedEvent e) => Safe(() => _hub.Clients.All.FloorChanged(e));

    public Task CustomerChanged(CustomerChangedEvent e) => Safe(() => _hub.Clients.All.CustomerChanged(e));

    public Task CashSessionChanged(CashSessionChangedEvent e) => Safe(() => _hub.Clients.All.CashSessionChanged(e));
    public Task ReservationChanged(ReservationChangedEvent e) => Safe(() => _hub.Clients.All.ReservationChanged(e));
    public Task ReservationAlert(ReservationAlertEvent e) => Safe(() => _hub.Clients.All.ReservationAlert(e));

    /// <summary>
    /// Mali kuyruktaki bir adımın ilerlemesini tüm bağlılara bildirir.
    /// </summary>
    public Task FiscalProgress(FiscalProgressEvent e) => Safe(() => _hub.Clients.All.FiscalProgress(e));

    /// <summary>
    /// The waiter's user room includes every connection that user opened, so the notice reaches all
    /// of that waiter's devices.
    /// </summary>
    public Task KitchenLinesReady(KitchenLinesReadyEvent e) => Safe(() =>
        _hub.Clients.Group(PosHub.UserGroup(e.WaiterUserId))
            .KitchenLinesReady(e));

    /// <summary>
    /// Reaches only the connections of that one device. Closing them is a separate step, done
    /// through HubConnectionRegistry.AbortDevice.
    /// </summary>
    public Task DeviceDeactivated(DeviceDeactivatedEvent e) => Safe(() => _hub.Clients.Group(PosHub.DeviceGroup(e.DeviceId)).DeviceDeactivated(e));
    /// <summary>
    /// Takes a delegate rather than a ready Task. Because the send starts inside the try, an
    /// exception thrown while building the call is caught as well.
    /// </summary>
    private async Task Safe(Func<Task> send)
    {
        try
        {
            await send();
        }
        catch (Exception ex)
        {
            // The exception is swallowed, so the caller's task completes normally. The event is
            // lost and nothing retries it.
            _logger.LogWarning(ex, "Gerçek zamanlı olay yayınlanamadı.");
        }
    }
}
