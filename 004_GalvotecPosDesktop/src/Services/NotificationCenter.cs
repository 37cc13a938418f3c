/*
 * Collects operator alerts into observable text properties that the top bar binds to. The alerts
 * cover stock levels and expiry, rejected delivery status updates and a stuck relay, backup health
 * and data integrity, pending branch menu packages, rejected cloud certificates and reservations.
 * Two feeds write the same properties: realtime handlers wired in the constructor, and poll loops
 * that ResetForSession starts for each authenticated session. A realtime resync reruns the stock,
 * delivery, menu package and integrity polls at once. Polls fetch off the UI thread and post their
 * Apply/Show step through the UI dispatcher, while dedup sets and dismissal state keep a shown or
 * closed alert from coming back.
 */
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Backup;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.MultiBranch;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Realtime;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Desktop.Services;

/// <summary>Üst çubuk bildirim merkezi. Kaynakları:
/// <list type="bullet">
///   <item>stok kritik/az ve son kullanma uyarıları,</item>
///   <item>reddedilen uzaktan sipariş durum güncellemeleri ve tıkanan röle uyarısı,</item>
///   <item>yedekleme sağlığı ve veri bütünlüğü uyarıları,</item>
///   <item>bekleyen şube menü paketi, reddedilen bulut sertifikası ve rezervasyon uyarıları.</item>
/// </list>
/// Realtime olaylar ve periyodik yoklamalarla beslenir. Hiçbir kaynak hata
/// fırlatmaz: bildirim çubuğu yardımcı bir bilgilendiricidir, POS akışını
/// etkilememelidir.</summary>
public sealed partial class NotificationCenter : ObservableObject, INotificationCenter, IDisposable
{
    private readonly IPosApi _api;
    private readonly ISessionContext _session;
    private readonly ILicenseState _license;
    private readonly IUiDispatcher _ui;
    private readonly Microsoft.Extensions.Logging.ILogger _log;

    /// <summary>
    /// Distinct items that have expiring lots but are not critical; kept apart so realtime critical
    /// events can recompute StockAlertCount without the last poll's data.
    /// </summary>
    private int _expiringItemCount;
    /// <summary>
    /// Menu package version currently on screen, or 0 when none; DismissMenuPackage copies it into
    /// the dismissed version.
    /// </summary>
    private long _shownMenuPackageVersion;
    /// <summary>
    /// Highest version the user closed; ResetForSession does not clear it, so a closed version
    /// stays hidden across sessions of this instance.
    /// </summary>
    private long _dismissedMenuPackageVersion;
    /// <summary>
    /// Owns every poll loop of the current session; each session change cancels and replaces it,
    /// and Dispose cancels it.
    /// </summary>
    private CancellationTokenSource? _pollCts;

    [ObservableProperty]
    private int stockAlertCount;

    [ObservableProperty]
    private string? stockAlertText;

    [ObservableProperty]
    private string? deliveryRejectText;

    [ObservableProperty]
    private Guid? deliveryRejectId;

    [ObservableProperty]
    private string? relayStuckText;

    [ObservableProperty]
    private string? backupAlertText;

    [ObservableProperty]
    private string? menuPackageText;

    [ObservableProperty]
    private string? cloudCertText;

    [ObservableProperty]
    private string? reservationAlertText;

    [ObservableProperty]
    private string? stockExpiryText;

    [ObservableProperty]
    private string? dataAlertText;

    [ObservableProperty]
    private string? restoreNoticeText;

    /// <summary>
    /// Once an expiry alert has been shown this session, polls no longer overwrite it, but realtime
    /// expiry events still do.
    /// </summary>
    private bool _expiryAlertShown;
    /// <summary>
    /// Set by DismissDataAlert and cleared only when an integrity result carries no message, so a
    /// newly reported problem shows again.
    /// </summary>
    private bool _dataAlertDismissed;

    /// <summary>Stok uyarısı yoklamaları arasındaki süre.</summary>
    internal static TimeSpan StockPollInterval { get; set; } = TimeSpan.FromMinutes(15);

    /// <summary>Red yoklamaları arasındaki süre (hub kaçırırsa en geç burada yakalar).</summary>
    internal static TimeSpan DeliveryPollInterval { get; set; } = TimeSpan.FromMinutes(3);

    /// <summary>Menü paketi uyarısı yoklama sıklığı (realtime'ın kaçırdığı bildirimler için ağ).</summary>
    internal static TimeSpan MenuPackagePollInterval { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>Veri bütünlüğü yoklama sıklığı.</summary>
    internal static TimeSpan IntegrityPollInterval { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Ids that are critical per the last poll, plus any raised by realtime since then; the poll
    /// rebuilds it from scratch.
    /// </summary>
    private readonly HashSet<Guid> _criticalItems = [];
    /// <summary>
    /// Ids already named in StockAlertText this session; the poll announces only ids not yet in it.
    /// </summary>
    private readonly HashSet<Guid> _announcedItems = [];

    /// <summary>Sunucuda onaylanmış red kimlikleri; aynı red için tekrar uyarılmaz.</summary>
    private readonly HashSet<Guid> _acknowledgedRejections = [];

    /// <summary>Bu oturumda gösterilmiş red kimlikleri; realtime ve yoklama aynı red
    /// için iki kez uyarmaz.</summary>
    private readonly HashSet<Guid> _shownRejections = [];

    /// <summary>
    /// Only wires handlers; no polling starts until session.Changed fires ResetForSession with an
    /// authenticated session.
    /// </summary>
    public NotificationCenter(IPosApi api, ISessionContext session, ILicenseState license,
        IRealtimeService realtime, IUiDispatcher ui,
        Microsoft.Extensions.Logging.ILogger<NotificationCenter>? log = null)
    {
        _api = api;
        _session = session;
        _license = license;
        _ui = ui;
        _log = log ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<NotificationCenter>.Instance;

        realtime.StockAlertRaised += (_, e) => OnStockAlertRaised(e);
        realtime.DeliveryStatusRejected += (_, e) => OnDeliveryStatusRejected(e);
        realtime.DeliveryRelayStuck += (_, e) => OnDeliveryRelayStuck(e);
        // Besides updating the backup text, starts an integrity poll without awaiting it;
        // PollIntegrityAsync catches its own failures, so the discarded task does not surface
        // errors.
        realtime.BackupHealthChanged += (_, e) =>
        {
            OnBackupHealthChanged(e);
            // Sağlık durumu değişti → veri bütünlüğü hemen yoklanır.
            _ = PollIntegrityAsync();
        };
        realtime.BranchMenuPackageAvailable += (_, e) => OnMenuPackageAvailable(e);
        realtime.CloudCertificateRejected += (_, e) => OnCloudCertificateRejected(e);
        realtime.StockExpiryAlert += (_, e) => OnStockExpiryAlert(e);
        realtime.ReservationAlert += (_, e) => OnReservationAlert(e);
        realtime.Resynced += (_, _) =>
        {
            // Resync runs only when signed in; each poll still checks its own permission and
            // license.
            if (_session.IsAuthenticated)
                _ = ResyncAsync();
        };
        session.Changed += (_, _) => ResetForSession();
    }

    /// <summary>
    /// The realtime stock handlers check only the permission, so the license condition here gates
    /// only the stock poll.
    /// </summary>
    private bool CanSeeStock => _session.Has(Permission.StockView) && _license.HasModule(LicensedModule.Inventory);

    private bool CanSeeDelivery => _session.Has(Permission.OrderCreate) && _license.HasModule(LicensedModule.Delivery);

    private bool CanSeeBranch => _session.Has(Permission.BranchManage) && _license.HasModule(LicensedModule.MultiLocation);

    /// <summary>
    /// Cancels the previous session's loops before clearing, so they stop feeding state that
    /// belongs to the new session. _acknowledgedRejections and _dismissedMenuPackageVersion are
    /// left as they are.
    /// </summary>
    private void ResetForSession()
    {
        _pollCts?.Cancel();
        _pollCts = null;
        _criticalItems.Clear();
        _announcedItems.Clear();
        _shownRejections.Clear();
        _expiringItemCount = 0;
        StockAlertCount = 0;
        StockAlertText = null;
        DeliveryRejectText = null;
        DeliveryRejectId = null;
        RelayStuckText = null;
        BackupAlertText = null;
        MenuPackageText = null;
        CloudCertText = null;
        ReservationAlertText = null;
        StockExpiryText = null;
        DataAlertText = null;
        RestoreNoticeText = null;
        _dataAlertDismissed = false;
        _expiryAlertShown = false;
        _shownMenuPackageVersion = 0;

        // On sign-out every alert stays cleared and no loops run.
        if (!_session.IsAuthenticated)
            return;

        _pollCts = new CancellationTokenSource();
        // Not awaited: each loop runs in the background until _pollCts is cancelled.
        RunPollingAsync(StockPollInterval, RefreshStockAlertsAsync, _pollCts.Token);
        RunPollingAsync(DeliveryPollInterval, PollDeliveryRejectionsAsync, _pollCts.Token);
        RunPollingAsync(MenuPackagePollInterval, PollPendingMenuPackageAsync, _pollCts.Token);
        RunPollingAsync(IntegrityPollInterval, PollIntegrityAsync, _pollCts.Token);
    }

    /// <summary>Realtime yeniden eşitlendiğinde kaçırılan uyarılar tek doğruluk
    /// kaynağından (sunucu) baştan çekilir.</summary>
    private Task ResyncAsync()
    {
        return Task.WhenAll(RefreshStockAlertsAsync(), PollDeliveryRejectionsAsync(), PollPendingMenuPackageAsync(), PollIntegrityAsync());
    }

    private async Task RunPollingAsync(TimeSpan interval, Func<CancellationToken, Task> poll, CancellationToken ct)
    {
        try
        {
            // First poll comes quickly after sign-in: for the 15-minute stock interval the wait is
            // 1.5 s; an interval shorter than that is used as is. Then one poll per interval, each
            // awaited before the next wait, so one loop never overlaps itself.
            await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(1500, interval.TotalMilliseconds)), ct);
            await poll(ct);
            using var timer = new PeriodicTimer(interval);
            while (await timer.WaitForNextTickAsync(ct))
                await poll(ct);
        }
        catch (OperationCanceledException)
        {
        }
    }

    public async Task PollIntegrityAsync(CancellationToken ct = default)
    {
        // Needs only ManageSettings; no licensed module is checked.
        if (!_session.IsAuthenticated || !_session.Has(Permission.ManageSettings))
            return;
        try
        {
            var integrity = await _api.GetBackupIntegrityAsync(ct);
            // Applied through the dispatcher because the result sets bound properties.
            _ui.Post(() => ApplyIntegrity(integrity));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _log.LogDebug("Veri bütünlüğü yoklama başarısız: {Msg}", ex.Message);
        }
    }

    /// <summary>
    /// Checks the permission again because the session may have changed between the fetch and the
    /// posted callback.
    /// </summary>
    internal void ApplyIntegrity(BackupIntegrityDto? integrity)
    {
        if (!_session.IsAuthenticated || !_session.Has(Permission.ManageSettings))
            return;

        // Kapatılan uyarı, durum temizlenene kadar sonraki yoklamalarda gizli kalır.
        var message = (integrity is { Suspicious: true } ? integrity.Message : integrity?.Notice)
                  ?? null;
        // Suspicious results show Message, otherwise Notice; a suspicious result with a null
        // Message yields null and does not fall back to Notice. A null message ends any dismissal.
        if (message is null)
            _dataAlertDismissed = false;

        DataAlertText = _dataAlertDismissed ? null : message;
        // The restore notice follows the server on every result, whether or not the data alert was
        // dismissed.
        RestoreNoticeText = integrity?.RecoveryMessage;
    }

    public void DismissDataAlert()
    {
        _dataAlertDismissed = true;
        DataAlertText = null;
    }

    /// <summary>
    /// Returns true when no notice is shown. On success the text takes the server's reply, so it
    /// stays visible if the server still reports one. Any failure, cancellation included, returns
    /// false and keeps the notice.
    /// </summary>
    public async Task<bool> AcknowledgeRestoreNoticeAsync()
    {
        if (RestoreNoticeText is null)
            return true;

        try
        {
            var integrity = await _api.AcknowledgeAutoRestoreAsync();
            RestoreNoticeText = integrity?.RecoveryMessage;
            return true;
        }
        catch (Exception ex)
        {
            _log.LogInformation("Geri yükleme eski sürecinin son kanıtı güvenle alındı olarak işaretlenemedi: {Msg}", ex.Message);
            return false;
        }
    }

    public async Task RefreshStockAlertsAsync(CancellationToken ct = default)
    {
        if (!_session.IsAuthenticated || !CanSeeStock)
            return;

        try
        {
            var alerts = await _api.GetStockAlertsAsync(7, ct);
            _ui.Post(() => ApplyStockAlerts(alerts));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _log.LogDebug("Stok uyarı yoklama başarısız: {Msg}", ex.Message);
        }
    }

    /// <summary>
    /// Example: Critical {A,B}, expiring lots for A, C, C gives distinct {A,C}, minus critical {C},
    /// so 1 expiring and StockAlertCount 2 + 1 = 3; each item is counted once.
    /// </summary>
    internal void ApplyStockAlerts(StockAlertsDto alerts)
    {
        _criticalItems.Clear();
        foreach (var level in alerts.Critical)
            _criticalItems.Add(level.StockItemId);

        _expiringItemCount = alerts.Expiring.Select(lot => lot.StockItemId).Distinct().Count(id => !_criticalItems.Contains(id));
        StockAlertCount = _criticalItems.Count + _expiringItemCount;

        // SKT uyarısı bu oturumda zaten gösterildiyse yoklama üstüne yazmaz.
        if (!_expiryAlertShown && alerts.Expiring.Count > 0)
            ShowExpiry(alerts.Expiring);

        // ToList runs the Add side effect once per critical level. Ids that stop being critical
        // stay in _announcedItems, so the poll does not re-announce them later in the session.
        var fresh = alerts.Critical.Where(level => _announcedItems.Add(level.StockItemId)).ToList();
        // With nothing new, the previous text, or its dismissal, is left alone.
        if (fresh.Count == 0)
            return;

        // Names at most three items; with 5 fresh ones, the first three are listed and
        // Ntf_StockMany gets the remaining 2.
        var summary = string.Join(", ", fresh.Take(3).Select(level => $"{level.Name} ({StockTexts.Of(level.Status)})"));
        StockAlertText = fresh.Count > 3 ? string.Format(Strings.Ntf_StockMany, summary, fresh.Count - 3) : summary;
    }

    /// <summary>
    /// Adds the id to both sets so the next poll neither drops its count nor re-announces it, and
    /// replaces the text even if the user dismissed it. A missing minimum shows as "—".
    /// </summary>
    internal void OnStockAlertRaised(StockAlertRaisedEvent alert)
    {
        if (!_session.IsAuthenticated || !_session.Has(Permission.StockView))
            return;

        _criticalItems.Add(alert.StockItemId);
        _announcedItems.Add(alert.StockItemId);
        StockAlertCount = _criticalItems.Count + _expiringItemCount;
        StockAlertText = string.Format(Strings.Ntf_StockOne, alert.Name, StockTexts.Of(alert.Status),
            StockUnits.FormatQuantity(alert.Quantity, alert.Unit),
            alert.MinQuantity is { } minQuantity ? StockUnits.FormatQuantity(minQuantity, alert.Unit) : "—");
    }

    public void DismissStockAlert()
    {
        StockAlertText = null;
    }

    /// <summary>Sunucunun realtime son kullanma olayı: yoklamayı beklemeden gösterilir.</summary>
    internal void OnStockExpiryAlert(StockExpiryAlertEvent alert)
    {
        if (!_session.IsAuthenticated || !_session.Has(Permission.StockView))
            return;

        ShowExpiry(alert.Lots, alert.ExpiredCount, alert.ExpiringCount);
    }

    /// <summary>
    /// Counts from a realtime event win; otherwise negative DaysLeft means expired. Example:
    /// DaysLeft -2, 0, 5 gives 1 expired and 2 expiring, so the expired format is used. Only when
    /// nothing has expired does the text name the earliest-expiring lot and its date. The
    /// empty-list return keeps First from running on no lots.
    /// </summary>
    private void ShowExpiry(IReadOnlyList<ExpiringLotDto> lots, int? expiredCount = null, int? expiringCount = null)
    {
        if (lots.Count == 0)
            return;

        _expiryAlertShown = true;
        var expired = expiredCount ?? lots.Count(lot => lot.DaysLeft < 0);
        var expiring = expiringCount ?? lots.Count(lot => lot.DaysLeft >= 0);
        var first = lots.OrderBy(lot => lot.ExpiryDate).First();
        StockExpiryText = expired > 0
            ? string.Format(Strings.Notif_StockExpiryExpired, expired, expiring)
            : string.Format(Strings.Notif_StockExpiry, expiring, first.StockItemName,
                first.ExpiryDate.ToString("d MMMM", Money.Turkish));
    }

    public void DismissStockExpiry()
    {
        StockExpiryText = null;
    }

    /// <summary>
    /// Two phases: the relay status, then pending rejections. Cancellation returns before the
    /// second phase; any other failure in the first still lets the second run.
    /// </summary>
    public async Task PollDeliveryRejectionsAsync(CancellationToken ct = default)
    {
        if (!_session.IsAuthenticated || !CanSeeDelivery)
            return;

        DeliveryStatusDto result;
        try
        {
            result = await _api.GetDeliveryStatusAsync(ct);
            var status = result;
            if (status.StuckSince is not null && status.PendingOutbox > 0)
            {
                _ui.Post(() =>
                {
                    // ??= keeps an existing realtime text. A dismissed text comes back on the next
                    // poll while the relay is still stuck, and this poll never clears it; only a
                    // resolved realtime event or a dismissal does.
                    RelayStuckText ??= string.Format(Strings.Notif_RelayStuckSince,
                        status.PendingOutbox, status.StuckMinutes ?? 0);
                });
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            _log.LogDebug("Teslimat durum yoklama başarısız: {Msg}", ex.Message);
        }

        // Only one rejection is shown at a time; while one is on screen, the order list is not
        // fetched.
        if (DeliveryRejectId is not null)
            return;

        try
        {
            var orders = await _api.GetDeliveryOrdersAsync(true, ct);
            // Skips only acknowledged ids, not shown ones. A rejection that was dismissed but not
            // acknowledged is therefore shown again by a later poll.
            var rejected = orders.FirstOrDefault(order => order.RelayRejectionPending && !_acknowledgedRejections.Contains(order.Id));
            if (rejected is not null)
            {
                _ui.Post(() =>
                {
                    // Recording the id stops realtime or local-update handlers from showing the
                    // same rejection again.
                    _shownRejections.Add(rejected.Id);
                    ShowDeliveryReject(rejected.Id, rejected.Channel, rejected.DisplayCode ?? rejected.OrderNo.ToString(Money.Turkish),
                        rejected.RelayRejectedStatus ?? rejected.Status, rejected.LastRelayError);
                });
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex2)
        {
            _log.LogDebug("Red yoklama başarısız: {Msg}", ex2.Message);
        }
    }

    /// <summary>Realtime red olayı; gösterilmiş ya da onaylanmış bir red için
    /// tekrar uyarılmaz.</summary>
    internal void OnDeliveryStatusRejected(DeliveryStatusRejectedEvent rejection)
    {
        if (!_session.IsAuthenticated || !_session.Has(Permission.OrderCreate))
            return;

        // HashSet.Add returns false for an id already shown, which is the duplicate check.
        if (_acknowledgedRejections.Contains(rejection.Id) || !_shownRejections.Add(rejection.Id))
            return; // zaten gösterildi veya onaylandı

        ShowDeliveryReject(rejection.Id, rejection.Channel, rejection.DisplayCode ?? rejection.OrderNo.ToString(Money.Turkish),
            rejection.RejectedStatus, rejection.Error);
    }

    /// <summary>Yerel sipariş güncellemesinde bekleyen red işareti varsa uyarı
    /// gösterilir.</summary>
    public void OnDeliveryOrderUpdated(DeliveryOrderDto order)
    {
        // Same dedup rule as the realtime handler, applied to orders updated locally that carry
        // the pending-rejection flag.
        if (!order.RelayRejectionPending || !_session.IsAuthenticated || !_session.Has(Permission.OrderCreate))
            return;
        if (_acknowledgedRejections.Contains(order.Id) || !_shownRejections.Add(order.Id))
            return;
        ShowDeliveryReject(order.Id, order.Channel, order.DisplayCode ?? order.OrderNo.ToString(Money.Turkish),
            order.RelayRejectedStatus ?? order.Status, order.LastRelayError);
    }

    /// <summary>
    /// A single slot: a new rejection replaces the one on screen. An empty or blank error shows as
    /// "—".
    /// </summary>
    private void ShowDeliveryReject(Guid id, DeliveryChannel channel, string code, DeliveryOrderStatus status, string? error)
    {
        DeliveryRejectId = id;
        DeliveryRejectText = string.Format(Strings.Ntf_DeliveryRejected,
            DeliveryTexts.Channel(channel), code, DeliveryTexts.Status(status),
            string.IsNullOrWhiteSpace(error) ? "—" : error);
    }

    /// <summary>Red kaydını sunucuda onaylar; başarısız olursa (çevrimdışı) false döner.</summary>
    public async Task<bool> AcknowledgeDeliveryRejectAsync()
    {
        // Nothing shown counts as success.
        if (DeliveryRejectId is not { } id)
            return true;

        try
        {
            await _api.AckDeliveryRelayRejectionAsync(id);
            // Recorded only after the server call succeeds. This set survives session resets, so
            // polls never show that rejection again.
            _acknowledgedRejections.Add(id);
            DismissDeliveryReject();
            return true;
        }
        catch (Exception ex)
        {
            _log.LogInformation("Red kaydı silinemedi (çevrimiçi gerekli): {Msg}", ex.Message);
            return false;
        }
    }

    public void DismissDeliveryReject()
    {
        DeliveryRejectId = null;
        DeliveryRejectText = null;
    }

    /// <summary>Realtime tıkanan-röle uyarısı: çözülünce kendiliğinden kalkar.</summary>
    internal void OnDeliveryRelayStuck(DeliveryRelayStuckEvent stuck)
    {
        if (!_session.IsAuthenticated || !_session.Has(Permission.OrderCreate))
            return;

        // A resolved event clears the text; otherwise Connected chooses between the online and
        // offline wording.
        RelayStuckText = !stuck.Resolved
            ? string.Format(stuck.Connected ? Strings.Ntf_RelayStuck : Strings.Ntf_RelayStuckOffline,
                stuck.PendingUpdates, stuck.StuckMinutes)
            : null;
    }

    public void DismissRelayStuck() => RelayStuckText = null;

    internal void OnBackupHealthChanged(BackupHealthEvent health)
    {
        if (!_session.IsAuthenticated || !_session.Has(Permission.ManageSettings))
            return;

        // Healthy clears the alert; the last success time is shown in local time, or "—" when it
        // is missing.
        BackupAlertText = health.Healthy
            ? null
            : string.Format(Strings.Ntf_Backup, health.Message,
                health.LastSuccessAt?.ToLocalTime().ToString("d MMMM HH:mm", Money.Turkish) ?? "—");
    }

    public void DismissBackupAlert() => BackupAlertText = null;

    public async Task PollPendingMenuPackageAsync(CancellationToken ct = default)
    {
        if (!_session.IsAuthenticated || !CanSeeBranch)
            return;
        try
        {
            var pending = await _api.GetPendingMenuPackageAsync(ct);
            // A null package clears the text and the shown version.
            _ui.Post(() => ShowMenuPackage(pending?.Version));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _log.LogDebug("Menü paketi yoklama başarısız: {Msg}", ex.Message);
        }
    }

    internal void OnMenuPackageAvailable(BranchMenuPackageAvailableEvent package)
    {
        if (!_session.IsAuthenticated || !CanSeeBranch)
            return;
        ShowMenuPackage(package.Version);
    }

    /// <summary>Bekleyen menü paketi uyarısı; kullanıcının kapattığı sürümden yeni
    /// değilse gösterilmez.</summary>
    private void ShowMenuPackage(long? version)
    {
        if (version is not { } value)
        {
            MenuPackageText = null;
            _shownMenuPackageVersion = 0;
            return;
        }

        // Example: after the user closes version 5, a report of 5 stays hidden and version 6 is
        // shown.
        if (value <= _dismissedMenuPackageVersion)
            return;

        _shownMenuPackageVersion = value;
        MenuPackageText = string.Format(Strings.Ntf_MenuPackage, value);
    }

    public void DismissMenuPackage()
    {
        // Max keeps the dismissed version from dropping, for instance when dismissing while
        // nothing is shown (0).
        _dismissedMenuPackageVersion = Math.Max(_dismissedMenuPackageVersion, _shownMenuPackageVersion);
        MenuPackageText = null;
    }

    internal void OnCloudCertificateRejected(CloudCertificateRejectedEvent rejection)
    {
        if (!_session.IsAuthenticated || !_session.Has(Permission.ManageSettings))
            return;
        // Looks up a localized reason under a key built from the reason code and falls back to the
        // raw code when no resource exists.
        var reason = Strings.ResourceManager.GetString("CloudCertReason_" + rejection.Reason, Strings.Culture) ?? rejection.Reason;
        CloudCertText = string.Format(Strings.Ntf_CloudCert, rejection.Service, rejection.Host, reason);
    }

    public void DismissCloudCert() => CloudCertText = null;

    internal void OnReservationAlert(ReservationAlertEvent alert)
    {
        if (!_session.IsAuthenticated || !_session.Has(Permission.OrderCreate))
            return;
        // Alerts that are neither for an occupied table nor of kind "Receipt" are ignored, and any
        // earlier text stays.
        if (!alert.TableOccupied && alert.Kind != "Receipt")
            return;
        ReservationAlertText = string.IsNullOrWhiteSpace(alert.Message)
            ? $"{alert.TableName} · {alert.CustomerName}"
            : alert.Message;
    }

    public void DismissReservationAlert() => ReservationAlertText = null;

    /// <summary>
    /// Stops the current session's poll loops by cancelling their shared token.
    /// </summary>
    public void Dispose()
    {
        _pollCts?.Cancel();
        _pollCts = null;
    }
}
