/*
 * Builds the staff notification summary for one user. Each group runs only when the user's
 * permissions, and often a license module, allow it. Groups run one after another through a
 * wrapper that adds an item only for a positive count and drops a group that throws, so the other
 * groups are unaffected. The stock-alert groups share one loaded result, and so do the
 * product-availability groups, so each lookup runs at most once per call. The returned total adds
 * up only the items whose severity is not Info.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Linq;
using System.Security.Claims;
using Galvotec.Pos.Core.Delivery;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.QrMenu;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Health;
using Galvotec.Pos.Contracts.Health;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Server.CallerId;
using Galvotec.Pos.Contracts.Notifications;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Inventory;
using Galvotec.Pos.Server.MenuBoard;
using Galvotec.Pos.Server.Menu;
using Galvotec.Pos.Server.Plans;
using Galvotec.Pos.Server.Reservations;
using Galvotec.Pos.Server.Integration.Delivery;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Integration.Printing;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;

namespace Galvotec.Pos.Server.Notifications;

// Personele açılan 'ne var?' özeti. Her grup kendi sorgusunu taşıyor; bir grup çökerse o grubu
// atlayıp diğerleri değişmeden gönderilir.
public sealed class NotificationSummaryService
{
    /// <summary>
    /// Static, so every instance and request shares it. TryEnter decides whether a group failure
    /// gets logged, and reports how many repeats went unlogged since the last logged one.
    /// </summary>
    internal static readonly NotificationGroupFailureLog FailureLog = new();

    private readonly PosDbContext _db;
    private readonly IServiceProvider _services;
    private readonly ServerLicense _license;
    private readonly TimeProvider _time;
    private readonly ILogger<NotificationSummaryService> _log;

    /// <summary>
    /// Optional collaborators are resolved from the service provider inside each group. A
    /// GetService null either skips the group or yields zero; a GetRequiredService miss throws, and
    /// the wrapper catches it.
    /// </summary>
    public NotificationSummaryService(PosDbContext db, IServiceProvider services, ServerLicense license,
        TimeProvider time, ILogger<NotificationSummaryService> logger)
    {
        _db = db;
        _services = services;
        _license = license;
        _time = time;
        _log = logger;
    }

    public async Task<NotificationSummaryDto> GetAsync(ClaimsPrincipal user, CancellationToken ct)
    {
        // Captured once, so the per-group "now" comparisons all use the same instant. The failure
        // log and the business date read the clock again.
        var utcNow = _time.GetUtcNow();
        var items = new List<NotificationCountDto>();
        // The OrderCreate permission gates the delivery, QR, table, availability and open-order
        // groups.
        var onlineOrdering = user.HasPermission(Permission.OrderCreate);

        // Teslimat / Paket grubu: Sipariş Oluşturma + Teslimat Relay lisansı gerektirir.
        var delivery = onlineOrdering && _license.Has(LicenseModule.Delivery);
        // Kept in a variable because the channel-action group further down needs the same
        // permission and license test.
        if (delivery)
        {
            await SafeAsync(NotificationKindIds.Delivery, NotificationSeverityIds.Danger, async () =>
            {
                // The second query runs only for a nonzero count, which saves a round trip. The
                // timestamp reported is the latest ReceivedAt among orders with status 0.
                var pending = await _db.ChannelOrders.AsNoTracking().Where(o => o.Status == 0).CountAsync(ct);
                return (pending, pending == 0 ? (DateTimeOffset?)null
                    : await _db.ChannelOrders.AsNoTracking().Where(o => o.Status == 0).MaxAsync(o => (DateTimeOffset?)o.ReceivedAt, ct));
            });
            await SafeAsync(NotificationKindIds.DeliveryRejected, NotificationSeverityIds.Warning, async () =>
            {
                var rejected = await _db.ChannelOrders.AsNoTracking().CountAsync(o => o.RelayRejectionPending, ct);
                return (rejected, rejected == 0 ? (DateTimeOffset?)null
                    : await _db.ChannelOrders.AsNoTracking().Where(o => o.RelayRejectionPending).MaxAsync(o => (DateTimeOffset?)o.RelayRejectedAt, ct));
            });
            // Resolves synchronously. If the relay host is not registered, or its queue has no
            // start time, the count is 0 and no item appears.
            await SafeAsync(NotificationKindIds.RelayOutbox, NotificationSeverityIds.Warning, () =>
            {
                var host = _services.GetService<DeliveryRelayHost>();
                if (host is null) return Task.FromResult<(int, DateTimeOffset?)>((0, null));
                var oldest = host.QueueInfo(utcNow).QueueSince;
                // The count is forced to at least 1 whenever the queue has a start time. For
                // example, PendingOutbox 0 with a QueueSince still shows 1.
                return Task.FromResult<(int, DateTimeOffset?)>(oldest is null
                    ? (0, null)
                    : (Math.Max(1, host.PendingOutbox), oldest.Value));
            });
        }

        if (onlineOrdering && _license.Has(LicenseModule.QrMenu))
        {
            await SafeAsync(NotificationKindIds.NewQrTableRequests, NotificationSeverityIds.Warning, async () =>
            {
                // Both New and Delivered requests count as pending, and the same filter is
                // repeated for the timestamp query.
                var pending = await _db.QrTableRequests.AsNoTracking()
                    .Where(r => r.Status == QrRequestStatus.New || r.Status == QrRequestStatus.Delivered)
                    .CountAsync(ct);
                return (pending, pending == 0 ? (DateTimeOffset?)null
                    : await _db.QrTableRequests.AsNoTracking()
                        .Where(r => r.Status == QrRequestStatus.New || r.Status == QrRequestStatus.Delivered)
                        .MaxAsync(r => (DateTimeOffset?)r.ReceivedAt, ct));
            });
        }

        // Stok son kullanma uyarıları: iki grup aynı önbellek sonucunu paylaşır.
        if (user.HasPermission(Permission.StockView) && _license.Has(LicenseModule.Inventory))
        {
            // Falls back to 7 when the options lookup gives null, then clamps to 0..90. For
            // example, 120 becomes 90 and -3 becomes 0.
            int days = Math.Clamp(_services.GetService<IOptionsMonitor<StockExpiryAlertOptions>>()?.CurrentValue.ExpiryAlertDays
                                  ?? 7, 0, 90);
            // Shared by both stock groups. With ??= the cache is called once, but if the first
            // group throws before assigning, the second group tries again.
            StockAlertsDto? alerts = null;
            await SafeAsync(NotificationKindIds.FreshStockExpired, NotificationSeverityIds.Warning, async () =>
            {
                alerts ??= await _services.GetRequiredService<StockAlertsCache>().GetAsync(days, ct);
                // The Critical list feeds the expired group. No timestamp is reported for stock
                // alerts.
                return (alerts.Critical.Count, (DateTimeOffset?)null);
            });
            await SafeAsync(NotificationKindIds.FreshStockExpiring, NotificationSeverityIds.Info, async () =>
            {
                alerts ??= await _services.GetRequiredService<StockAlertsCache>().GetAsync(days, ct);
                return (alerts.Expiring.Count, (DateTimeOffset?)null);
            });
        }

        // Plan kotası: sipariş yolundaki aynı limit kararını tek sorguyla sorarız.
        if (user.HasPermission(Permission.ManageSettings))
        {
            var plan = _services.GetService<PlanLimitService>();
            // Skipped entirely when the plan service is not registered or not active.
            if (plan is not null && plan.Active)
            {
                await SafeAsync(NotificationKindIds.PlanLimit, NotificationSeverityIds.Warning, async () =>
                {
                    // A yes/no limit check, turned into a count of 1 or 0.
                    var exceeded = await plan.OrderLimitExceededAsync(_db, ct);
                    return (exceeded ? 1 : 0, (DateTimeOffset?)null);
                });
            }
        }

        // Elektronik belge hattı kapalı ya da askıda.
        if (user.HasPermission(Permission.ManageSettings))
        {
            await SafeAsync(NotificationKindIds.FiscalUnreachable, NotificationSeverityIds.Warning, () =>
            {
                // The comparison with true treats a missing FiscalLink as not suspended, so only
                // an explicit suspension or a closed link gives 1.
                var closed = _license.FiscalLinkClosed || _license.FiscalLink?.EDocumentSuspended == true;
                return Task.FromResult((closed ? 1 : 0, (DateTimeOffset?)null));
            });
        }

        // LAN menü ekranı bakımı: uzun süredir çevrimdışı ekranlar.
        if (user.HasPermission(Permission.ManageMenu))
        {
            var boards = _services.GetService<MenuBoardHealth>();
            if (boards is not null)
            {
                var board = _services.GetService<MenuBoardLicense>();
                if (board is not null && board.Enabled)
                {
                    // Needs both the health service and an enabled board license. Count and
                    // timestamp come from the health service's last snapshot.
                    await SafeAsync(NotificationKindIds.MenuBoardOffline, NotificationSeverityIds.Warning, () => Task.FromResult<(int, DateTimeOffset?)>((boards.Last.LongOffline, boards.Last.OldestSeen)));
                }
            }
        }

        if (user.HasPermission(Permission.ManageSettings))
        {
            await SafeAsync(NotificationKindIds.ReviewDueIncomingCalls, NotificationSeverityIds.Warning, async () =>
                (await IncomingCallService.ReviewDueCountAsync(_db, utcNow, ct), (DateTimeOffset?)null));
        }

        // Yedeğin bayatladığı — BackupManager.Health ile aynı karar.
        if (user.HasPermission(Permission.ManageSettings))
        {
            await SafeAsync(NotificationKindIds.BackupStale, NotificationSeverityIds.Warning, async () =>
            {
                var manager = _services.GetRequiredService<BackupManager>();
                var state = await manager.LoadStateAsync(ct);
                var settings = await manager.LoadSettingsAsync(ct);
                // Item1 true means the backup is healthy, which gives no item. Otherwise the count
                // is 1, with the last successful backup time.
                return manager.Health(settings, state).Item1
                    ? (0, (DateTimeOffset?)null)
                    : (1, state.LastSuccessAt);
            });
        }

        // Yazdırma kuyruğunda bekleyen işler.
        if (CanSeePrintQueue(user))
        {
            await SafeAsync(NotificationKindIds.PrintQueue, NotificationSeverityIds.Warning, async () =>
            {
                var printing = _services.GetService<PrintingHost>();
                // A missing or unstarted printing host reports nothing. Otherwise the host
                // supplies both the count and the timestamp.
                if (printing is null || !printing.IsStarted) return (0, (DateTimeOffset?)null);
                return await printing.OpenJobsAsync(ct);
            });
        }

        // Rezervasyonla kilitli ama dolu ya da açık siparişli masalar.
        if (onlineOrdering && _license.Has(LicenseModule.Tables))
        {
            await SafeAsync(NotificationKindIds.ReservationConflict, NotificationSeverityIds.Warning, () => ReservedTablesInUseAsync(ct));
        }

        if (user.HasPermission(Permission.ManageSettings) && _license.Has(LicenseModule.MultiLocation))
        {
            await SafeAsync(NotificationKindIds.PackageKeyVault, NotificationSeverityIds.Info, async () =>
            {
                // Only the presence of the settings row matters. It gives count 1 with its
                // UpdatedAt, and at Info severity it does not add to the total.
                var vault = await _db.IntegrationSettings.AsNoTracking()
                    .Where(x => x.Key == AppSettingKeys.PackageKeyVaultUpdatedUtc)
                    .Select(x => new { x.UpdatedAt })
                    .FirstOrDefaultAsync(ct);
                return vault is null ? (0, (DateTimeOffset?)null) : (1, (DateTimeOffset?)vault.UpdatedAt);
            });
        }

        // Tükenen ürünler ve kanal eylemi bekleyenler aynı genel bakış sonucunu paylaşır.
        if (onlineOrdering)
        {
            // Shared between the two availability groups, with the same load-once and
            // retry-after-failure behaviour as the stock alerts.
            ProductAvailabilityOverviewDto? overview = null;
            await SafeAsync(NotificationKindIds.ProductAvailability, NotificationSeverityIds.Info, async () =>
            {
                overview ??= await _services.GetRequiredService<ProductAvailabilityService>().OverviewAsync(ct);
                return SoldOuts(overview.Items);
            });
            // Channel actions are shown only when the delivery group itself is enabled.
            if (delivery)
            {
                await SafeAsync(NotificationKindIds.ChannelActionNeeded, NotificationSeverityIds.Warning, async () =>
                {
                    overview ??= await _services.GetRequiredService<ProductAvailabilityService>().OverviewAsync(ct);
                    return ActionableChannels(overview.Items);
                });
            }
        }

        // İş gününün açık kalan siparişleri.
        if (onlineOrdering)
        {
            await SafeTextAsync(NotificationKindIds.OrderInProgress, NotificationSeverityIds.Warning, async () =>
            {
                var settings = await _services.GetRequiredService<SettingsCache>().GetAsync(_db, ct);
                // The business date is derived from the cached settings and the local clock, and
                // only orders still open for that date are considered.
                var (count, oldest) = await OperationsProbe.OldestOpenAsync(_db, settings.BusinessDateFor(_time.GetLocalNow()), ct);
                // The text is produced only when an open order exists. For example, count 3 and an
                // oldest order opened 5.7 hours ago give MessageText(3, its text) followed by " (5
                // saattir)".
                return (count, oldest?.OpenedAt, oldest is null ? null : MessageText(count, oldest.Text) + OpenHoursText(oldest.OpenedAt, utcNow));
            });
        }

        // Sunucu saat dilimi uyuşmazlığı — yalnız gösterim.
        if (user.HasPermission(Permission.ManageSettings))
        {
            await SafeTextAsync(NotificationKindIds.TimeZone, NotificationSeverityIds.Warning, () =>
            {
                var (text, minutes, matches) = OperationsProbe.TimeZone(_time.LocalTimeZone, utcNow);
                // A matching time zone gives no item. A mismatch gives count 1 with "UTC" plus the
                // formatted offset.
                return Task.FromResult(matches ? (0, (DateTimeOffset?)null, (string?)null)
                    : (1, (DateTimeOffset?)null, TimeZoneUtcText(minutes)));
            });
        }

        // Counts are summed across all non-Info items. For example, Delivery 4 (Danger),
        // ProductAvailability 2 (Info) and BackupStale 1 (Warning) give a total of 5.
        return new NotificationSummaryDto(items, items.Where(i => i.Severity != NotificationSeverityIds.Info).Sum(i => i.Count), _time.GetLocalNow());

        // Her grup hatasında diğerlerine dokunmadan devam et — bir bildirim grubu çöktü diye
        // bütün çan aşağı inmesin.
        async Task SafeAsync(string kind, string severity, Func<Task<(int Count, DateTimeOffset? OldestAt)>> source)
        {
            try
            {
                // A count of zero or below adds nothing, so quiet groups leave no entry.
                var (count, oldestAt) = await source();
                if (count > 0) items.Add(new NotificationCountDto(kind, count, severity, oldestAt, null));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // OperationCanceledException is not caught, so cancellation aborts the whole
                // summary. Any other failure just omits this group and is logged only when the
                // failure log allows it.
                if (FailureLog.TryEnter(kind, _time.GetUtcNow(), out var droppedSinceLastReport))
                {
                    _log.LogWarning(ex, "Bildirim grubu hesaplanamadı ({Kind}, son raporlamadan beri tekrar eden hata sayısı: {Dropped}).",
                        kind, droppedSinceLastReport);
                }
            }
        }

        // Same contract as SafeAsync, but it carries the group's display text into the item.
        async Task SafeTextAsync(string kind, string severity, Func<Task<(int Count, DateTimeOffset? OldestAt, string? Text)>> source)
        {
            try
            {
                var (count, oldestAt, text) = await source();
                if (count > 0) items.Add(new NotificationCountDto(kind, count, severity, oldestAt, text));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                if (FailureLog.TryEnter(kind, _time.GetUtcNow(), out var droppedSinceLastReport))
                {
                    _log.LogWarning(ex, "Bildirim grubu hesaplanamadı ({Kind}, son raporlamadan beri tekrar eden hata sayısı: {Dropped}).",
                        kind, droppedSinceLastReport);
                }
            }
        }
    }

    /// <summary>
    /// Counts reservation-locked tables that are occupied, have a bill requested or hold a current
    /// order. The timestamp is the latest lock start among those busy tables.
    /// </summary>
    private async Task<(int Count, DateTimeOffset? OldestAt)> ReservedTablesInUseAsync(CancellationToken ct)
    {
        var reservations = _services.GetRequiredService<ReservationService>();
        var locked = await reservations.LockedByTableAsync(null, reservations.Now, ct);
        // With no locks there is nothing to look up, so the table query is skipped.
        if (locked.Count == 0) return (0, null);
        var tableIds = locked.Keys.ToList();
        var busy = await _db.Tables.AsNoTracking()
            .Where(t => tableIds.Contains(t.Id) && (t.Status == TableStatus.Occupied || t.Status == TableStatus.BillRequested || t.CurrentOrderId != null))
            .Select(t => t.Id)
            .ToListAsync(ct);
        // The indexer cannot miss, because every busy id came from locked.Keys.
        return (busy.Count, busy.Count == 0 ? (DateTimeOffset?)null : busy.Max(id => locked[id].LockStartsAt));
    }

    /// <summary>
    /// Puts the count before the text. For example, (3, t) gives "3 " followed by t.
    /// </summary>
    internal static string MessageText(int count, string text) =>
        (count == 1 ? "1 " + text : $"{count} {text}");

    /// <summary>
    /// Hours are truncated by the int cast and floored at 0, so a start time slightly in the future
    /// shows 0. For example, 2.9 hours gives " (2 saattir)". A null start gives an empty string.
    /// </summary>
    private static string OpenHoursText(DateTimeOffset? openedAt, DateTimeOffset now) =>
        openedAt is { } at ? $" ({Math.Max(0, (int)(now - at).TotalHours)} saattir)" : "";

    /// <summary>
    /// Offset formatting is delegated to HealthOperationsDto.UtcOffsetText, so the text matches the
    /// formatting of the health DTO.
    /// </summary>
    internal static string TimeZoneUtcText(int minutes) => "UTC" + new HealthOperationsDto { UtcOffsetMinutes = minutes }.UtcOffsetText;

    // Cihaz oturumu olmayan, Ayar Yönet veya Masa Ver izinli personel.
    internal static bool CanSeePrintQueue(ClaimsPrincipal user) =>
        !user.IsDeviceSession()
        && (user.HasPermission(Permission.ManageFloor) || user.HasPermission(Permission.ManageSettings));

    /// <summary>
    /// Counts the sold-out products, and takes the latest SoldOutAt among them as the timestamp.
    /// Returns null for it when there are none.
    /// </summary>
    internal static (int Count, DateTimeOffset? OldestAt) SoldOuts(IReadOnlyList<ProductAvailabilityItemDto> items)
    {
        var soldOut = items.Where(i => i.SoldOut).ToList();
        return (soldOut.Count, soldOut.Count == 0 ? null : soldOut.Max(i => i.SoldOutAt));
    }

    // Eylem bekleyen en az bir satış kanalı olan ürünleri sayar.
    internal static (int Count, DateTimeOffset? OldestAt) ActionableChannels(IReadOnlyList<ProductAvailabilityItemDto> items)
    {
        // A product counts when any of its channels is Rejected, or is Pending while the product
        // is sold out. For example, sold-out A with one Pending channel and in-stock B with
        // Pending and Rejected channels give 2. B's Pending channel is excluded from the
        // timestamp.
        var products = items
            .Select(i => i.Channels.Where(c =>
                c.State == DeliveryTimingSlots.Rejected ||
                (i.SoldOut && c.State == DeliveryTimingSlots.Pending)).ToList())
            .Where(c => c.Count > 0)
            .ToList();
        // The timestamp is the latest At across only the qualifying channels of all counted
        // products.
        return (products.Count, products.Count == 0 ? null : products.SelectMany(c => c).Max(c => c.At));
    }
}
