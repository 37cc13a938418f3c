namespace Galvotec.Pos.Server.Notifications;

/// <summary>The kinds of the notification summary, as the clients' bell knows them.</summary>
public static class NotificationKindIds
{
    public const string Delivery = "delivery.new";
    public const string DeliveryRejected = "delivery.relay-rejected";
    public const string RelayOutbox = "delivery.relay-stuck";
    public const string NewQrTableRequests = "qr.table-request";
    public const string FreshStockExpired = "stock.critical";
    public const string FreshStockExpiring = "stock.expiring";
    public const string PlanLimit = "plan.order-limit";
    public const string FiscalUnreachable = "fiscal.link-closed";
    public const string MenuBoardOffline = "menuboard.offline";
    public const string ReviewDueIncomingCalls = "callerid.blocked-review";
    public const string BackupStale = "backup.unhealthy";
    public const string PrintQueue = "printer.pending";
    public const string ReservationConflict = "reservation.alert";
    public const string PackageKeyVault = "branch.menu-package";
    public const string ProductAvailability = "menu.sold-out";
    public const string ChannelActionNeeded = "menu.channel-availability";
    public const string OrderInProgress = "orders.stale-open";
    public const string TimeZone = "system.timezone";
}

/// <summary>Severities of the summary's items; Info items are listed but never counted in the badge.</summary>
public static class NotificationSeverityIds
{
    public const string Danger = "critical";
    public const string Warning = "warning";
    public const string Info = "info";
}

/// <summary>Integration setting keys the summary reads.</summary>
public static class AppSettingKeys
{
    /// <summary>Set when the branch package key vault is renewed.</summary>
    public const string PackageKeyVaultUpdatedUtc = "branch.package-key-vault.updated";
}

/// <summary>
/// Throttles the log of a failing summary group: a kind is logged at most once in ten minutes,
/// and the next log line carries how many failures were left out meanwhile.
/// </summary>
public sealed class NotificationGroupFailureLog
{
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(10);
    private readonly Dictionary<string, (DateTimeOffset At, int Dropped)> _last = new(StringComparer.Ordinal);

    public bool TryEnter(string kind, DateTimeOffset now, out int droppedSinceLastReport)
    {
        lock (_last)
        {
            if (_last.TryGetValue(kind, out var last) && now - last.At < Window)
            {
                _last[kind] = (last.At, last.Dropped + 1);
                droppedSinceLastReport = 0;
                return false;
            }
            droppedSinceLastReport = last.Dropped;
            _last[kind] = (now, 0);
            return true;
        }
    }
}
