/*
 * Drives the main window's header and navigation shell. It tracks the current page, the lock
 * screen and the dialog stack, sends keyboard and text input to whichever of them is topmost, and
 * exposes permission-gated navigation commands. The constructor subscribes to session, connection,
 * license, theme and realtime events, turning printer, delivery, fiscal-recovery and
 * device-deactivation pushes into header alerts or actions. CollectNotifications gathers local
 * alert state and optional services into bell items and merges them with a server summary feed
 * when one exists. InitializeAsync must run after construction: it hooks the bell and the
 * integrity check, starts the minute clock and the 20-second offline probe, and navigates to the
 * startup check.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Notifications;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Licensing;
using Galvotec.Pos.Desktop.Services.QrMenu;
using Galvotec.Pos.Desktop.Services.Setup;
using Galvotec.Pos.Desktop.Services.Sound;
using Galvotec.Pos.Desktop.Services.Update;
using Galvotec.Pos.Desktop.ViewModels.CallerId;
using Galvotec.Pos.Desktop.ViewModels.Dialogs;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Collections.Generic;
using Galvotec.Pos.Desktop.Services.Realtime;

namespace Galvotec.Pos.Desktop.ViewModels;

public sealed partial class ShellViewModel : ObservableObject, INavigationHost
{
    /// <summary>
    /// Used as a service locator. Optional services such as order sounds, the update reminder, the
    /// summary feed and QR requests are looked up through it on every access, so a missing
    /// registration yields null instead of failing construction.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly ISessionContext _session;
    private readonly IConnectionMonitor _connection;
    private readonly ISettingsStore _settings;
    private readonly IDeviceCredentialStore _device;
    private readonly IMenuService _menu;
    private readonly IRealtimeService _realtime;
    private readonly IThemeService _theme;
    private readonly IPosApi _api;
    private readonly ILogger<ShellViewModel> _log;
    /// <summary>
    /// Both are resolved lazily by the Navigator and DialogService properties on first use and then
    /// cached.
    /// </summary>
    private INavigator? _navigator;
    private IDialogService? _dialogs;
    /// <summary>
    /// Set while a server-info probe is in flight, so neither the connection handler nor the
    /// 20-second loop starts a second one. It is cleared in ProbeAsync's finally block.
    /// </summary>
    private bool _probing;
    /// <summary>
    /// The single order behind the fiscal recovery alert; a newer recovery event replaces it. It is
    /// kept after DismissRecoveryAlert hides the text, so a later order change or a visit to that
    /// order's payment page still clears it.
    /// </summary>
    private Guid? _recoveryOrderId;
    private readonly IRecoveryCodeStore? _recovery;
    private readonly ICloudReachabilityProbe? _cloud;
    /// <summary>
    /// Once DismissRecoveryBand sets this, it stays set for the shell's lifetime; the sign-out
    /// reset in RefreshSession does not touch it.
    /// </summary>
    private bool _recoveryBandDismissed;
    /// <summary>
    /// Assigned only after HookIntegrity finds a registered check. A non-null value also stops
    /// HookIntegrity from subscribing twice.
    /// </summary>
    private DesktopIntegrity? _integrity;
    private bool _integrityDismissed;
    /// <summary>
    /// Cached by the UpdateBand property once both the update notice and the UI dispatcher resolve.
    /// </summary>
    private UpdateBandModel? _updateBand;
    private IncomingCallCenter? _calls;

    /// <summary>
    /// Changing the page recomputes ShowNavigation, PageTitle and ShowRecoveryBand.
    /// OnCurrentPageChanged also moves the page-title subscription and refreshes the call context.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowNavigation), nameof(PageTitle), nameof(ShowRecoveryBand))]
    private object? _currentPage;

    /// <summary>
    /// A non-null lock screen receives keyboard and text input ahead of the page and turns off the
    /// bell hint.
    /// </summary>
    [ObservableProperty]
    private object? _lockScreen;

    [ObservableProperty]
    private string? _userName;

    [ObservableProperty]
    private string? _roleName;

    /// <summary>Printer problems routed to the bell (see NotificationKindMap.PrinterGoesToBell);
    /// shown as the bell's printer item instead of the header printer alert.</summary>
    [ObservableProperty]
    private string? _bellPrinterText;
    /// <summary>
    /// Both maps are keyed by printer name ignoring case, so each printer holds at most one open
    /// problem. A later alert for the same printer replaces the earlier entry, and a "recovered"
    /// alert removes it. This map holds problems routed to the bell; the next one holds those shown
    /// in the header alert.
    /// </summary>
    private readonly Dictionary<string, PrinterAlertEvent> _bellPrinterProblems = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, PrinterAlertEvent> _printerProblems = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Number of unresolved printer problems routed to the bell — the count on its printer item.</summary>
    public int BellPrinterCount => _bellPrinterProblems.Count;

    [ObservableProperty]
    private string? _printerAlertText;

    /// <summary>
    /// True only while the header shows a printer problem. The recovered message sets it to false,
    /// which also hides the print-queue button through CanOpenPrintQueue.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanOpenPrintQueue))]
    private bool _printerAlertIsError;

    /// <summary>
    /// Set by OnFiscalRecovery; cleared by ClearRecoveryAlert, the open command or the dismiss
    /// command.
    /// </summary>
    [ObservableProperty]
    private string? _recoveryAlertText;

    /// <summary>
    /// Looked up on every access. When no summary feed is registered this is null and the bell
    /// shows local items only.
    /// </summary>
    private INotificationSummaryFeed? Summary
        => _services.GetService(typeof(INotificationSummaryFeed)) as INotificationSummaryFeed;

    /// <summary>Pending delivery orders behind the header alert.
    /// DeliveryOrderReceived → show/update the alert (the sound goes through OrderSounds);
    /// an order leaving the pending state → removed; the alert shows the latest remaining one or clears.</summary>
    private readonly Dictionary<Guid, DeliveryOrderEvent> _deliveryAlertOrders = [];
    /// <summary>
    /// Null hides the delivery alert. When no order sound service is registered, the pending count
    /// in CollectNotifications falls back to whether this is set.
    /// </summary>
    [ObservableProperty]
    private string? _deliveryAlertText;

    /// <summary>Header notification bell. Local sources are collected in CollectNotifications and merged
    /// with the server summary feed; there are items only while a user is signed in.</summary>
    public NotificationBellViewModel Bell { get; private set; } = null!;

    /// <summary>
    /// Every subscription made here lives as long as the shell and is never removed. Dialogs must
    /// be assigned before its CollectionChanged handler is attached. CreateBell must run here
    /// because HookBell, called later from InitializeAsync, uses the bell. UpdateClock fills Clock
    /// and Today so the header has text before the first tick.
    /// </summary>
    public ShellViewModel(
        IServiceProvider services,
        ISessionContext session,
        IConnectionMonitor connection,
        ISettingsStore settings,
        IDeviceCredentialStore device,
        IMenuService menu,
        IRealtimeService realtime,
        IThemeService theme,
        IPosApi api,
        IDialogHost dialogHost,
        StartupOptions options,
        ILogger<ShellViewModel> log,
        ILicenseState license,
        INotificationCenter notifications,
        ILicenseUi? licenseUi = null,
        UpdateProgressViewModel? updateProgress = null)
    {
        UpdateProgress = updateProgress;
        License = license;
        LicenseUi = licenseUi;
        Notifications = notifications;
        _services = services;
        _session = session;
        _connection = connection;
        _settings = settings;
        _device = device;
        _menu = menu;
        _realtime = realtime;
        _theme = theme;
        _theme.Changed += (_, _) => OnPropertyChanged(nameof(IsNightTheme));
        _api = api;
        _log = log;
        Dialogs = dialogHost.Dialogs;
        IsDemo = options.Demo;
        // Any session change refreshes the user name and every permission-dependent flag.
        _session.Changed += (_, _) => RefreshSession();
        _connection.PropertyChanged += OnConnectionChanged;
        // Menu pushes and realtime resyncs both reload the menu in the background; errors are
        // logged, not raised.
        _realtime.MenuChanged += (_, _) => _ = RefreshMenuQuietlyAsync();
        _realtime.Resynced += (_, _) => _ = RefreshMenuQuietlyAsync();
        // The pushed license state is applied at once, and then the full status is fetched from
        // the server so that module lists catch up. The fetch is skipped while signed out.
        _realtime.LicenseStatusChanged += (_, e) =>
        {
            License.Update(e.State, e.Message, e.IsOperational, e.IsRestricted);
            _ = RefreshLicenseModulesAsync();
        };
        License.PropertyChanged += (_, e) =>
        {
            // Stock access depends on licensed modules, so StockLocked is recomputed only for
            // module or restriction changes. Any license change can alter the lock band, so that
            // is raised every time.
            if (e.PropertyName is "Modules" or "IsRestricted")
            {
                OnPropertyChanged(nameof(StockLocked));
            }
            OnPropertyChanged(nameof(ShowLicenseLockBand));
        };
        // Realtime pushes are forwarded to the internal handlers below. Device deactivation runs
        // as a discarded task.
        _realtime.PrinterAlert += (_, e) => OnPrinterAlert(e);
        _realtime.DeliveryOrderReceived += (_, e) => OnDeliveryReceived(e);
        _realtime.DeliveryOrderChanged += (_, e) => OnDeliveryChangedForAlert(e);
        _realtime.FiscalRecoveryRequired += (_, e) => OnFiscalRecovery(e);
        _realtime.OrderChanged += (_, e) => OnOrderChangedForAlerts(e);
        _realtime.DeviceDeactivated += (_, e) => _ = OnDeviceDeactivatedAsync(e);
        Dialogs.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasDialog));
        // Recovery-code storage and cloud reachability are optional. When present, their changes
        // re-evaluate the recovery band and the internet indicator respectively.
        _recovery = services.GetService(typeof(IRecoveryCodeStore)) as IRecoveryCodeStore;
        if (_recovery is not null)
        {
            _recovery.PropertyChanged += (_, _) => OnPropertyChanged(nameof(ShowRecoveryBand));
        }
        _cloud = services.GetService(typeof(ICloudReachabilityProbe)) as ICloudReachabilityProbe;
        if (_cloud is not null)
        {
            _cloud.PropertyChanged += (_, _) => OnInternetChanged();
        }
        UpdateClock();
        CreateBell();
        CreateCallCenter();
    }

    /// <summary>
    /// The header lock band appears only for the Restricted and Locked bands and only until it is
    /// hidden; the Warning band goes to the bell instead. Both read LicenseBandHidden, which
    /// HideBand("license") sets and sign-out resets.
    /// </summary>
    public bool ShowLicenseLockBand
        => !LicenseBandHidden && License.ShowBand && License.Band is LicenseBand.Restricted or LicenseBand.Locked;

    /// <summary>
    /// The bell pulls its items from CollectNotifications on each refresh. The last argument tells
    /// it whether a server summary is currently available.
    /// </summary>
    private void CreateBell()
        => Bell = new NotificationBellViewModel(CollectNotifications, FileBellPreferences.ForApp(IsDemo, _log),
            () => Summary?.Current is not null);

    /// <summary>Wires the shell's source events to a bell refresh. Runs once.
    /// The bell also follows the shell's own PropertyChanged — the shell does not relay property by property.</summary>
    internal void HookBell()
    {
        // The flag keeps repeated calls from stacking duplicate handlers on every source.
        if (_bellHooked)
        {
            return;
        }
        _bellHooked = true;
        var ui = _services.GetService(typeof(IUiDispatcher)) as IUiDispatcher;
        // Refreshes are posted to the UI dispatcher when one is registered and run inline
        // otherwise.
        void Refresh()
        {
            if (ui is null) Bell.Refresh(); else ui.Post(Bell.Refresh);
        }
        PropertyChanged += (_, e) =>
        {
            // Clock ticks do not change the notifications.
            if (e.PropertyName == nameof(Clock))
            {
                return;
            }
            // The hint is allowed only while navigation is visible and no lock screen is up, so it
            // is recomputed just when one of those inputs may have changed.
            if (e.PropertyName is nameof(ShowNavigation) or nameof(LockScreen) or nameof(CurrentPage))
            {
                Bell.HintAllowed = ShowNavigation && LockScreen is null;
            }
            Refresh();
        };
        // Every other source that feeds CollectNotifications triggers a refresh. Optional sources
        // are subscribed only if they resolve at this moment; a service that appears later is
        // never hooked.
        Notifications.PropertyChanged += (_, _) => Refresh();
        License.PropertyChanged += (_, _) => Refresh();
        if (LicenseUi is not null)
        {
            LicenseUi.PropertyChanged += (_, _) => Refresh();
        }
        if (UpdateBand is not null)
        {
            UpdateBand.PropertyChanged += (_, _) => Refresh();
        }
        if (UpdateReminder is not null)
        {
            UpdateReminder.PropertyChanged += (_, _) => Refresh();
        }
        if (OrderSounds is not null)
        {
            OrderSounds.PropertyChanged += (_, _) => Refresh();
        }
        // The summary feed is subscribed once and asked right away for a fresh summary, so server
        // counts can arrive without waiting for a feed change.
        if (Summary is { } feed)
        {
            feed.PropertyChanged += (_, _) => Refresh();
            feed.RequestRefresh();
        }
        if (QrRequests is not null)
        {
            // QR requests raise a plain Action rather than PropertyChanged, so the same dispatch
            // rule is repeated inline here.
            QrRequests.Changed += () =>
            {
                if (ui is null) Bell.Refresh(); else ui.Post(Bell.Refresh);
            };
        }
        _session.Changed += (_, _) => Refresh();
        // Sets the initial hint and fills the bell once, because the handlers above fire only on
        // later changes.
        Bell.HintAllowed = ShowNavigation && LockScreen is null;
        Refresh();
    }

    /// <summary>QR menu table requests. The service registration is optional — without it there is no bell item.</summary>
    private QrRequestCenter? QrRequests => _services.GetService(typeof(QrRequestCenter)) as QrRequestCenter;

    /// <summary>
    /// A "recovered" alert removes the printer's entry; any other kind adds or replaces it. The
    /// text shows the last entry the dictionary enumerates and becomes null when no entries remain.
    /// BellPrinterCount is a computed property, so its change is raised by hand.
    /// </summary>
    private void OnBellPrinterAlert(PrinterAlertEvent e)
    {
        if (e.Kind == "recovered")
        {
            _bellPrinterProblems.Remove(e.PrinterName);
        }
        else
        {
            _bellPrinterProblems[e.PrinterName] = e;
        }
        BellPrinterText = _bellPrinterProblems.Count == 0 ? null : PrinterProblemText(_bellPrinterProblems.Values.Last());
        OnPropertyChanged(nameof(BellPrinterCount));
    }

    /// <summary>
    /// Example: Kind "failed" with no job description uses Error, and with both null it uses "-".
    /// Any other kind is treated as unreachable and shows the pending job count.
    /// </summary>
    private static string PrinterProblemText(PrinterAlertEvent e)
        => e.Kind == "failed"
            ? string.Format(Strings.Prn_AlertFailed, e.PrinterName, e.JobDescription ?? e.Error ?? "-")
            : string.Format(Strings.Prn_AlertUnreachable, e.PrinterName, e.PendingJobs);

    /// <summary>Local notification sources (license, delivery, printer, stock, backup, update, recovery code),
    /// merged with the server summary when there is one.</summary>
    internal IReadOnlyList<NotificationItem> CollectNotifications()
    {
        // While signed out the bell is empty, whatever alerts are pending.
        var items = new List<NotificationItem>();
        if (!_session.IsAuthenticated)
        {
            return items;
        }
        var summary = Summary?.Current;
        // Returns null when there is no summary or it has no item of that kind. A server item with
        // count 0 yields 0, which stops the local fallback below.
        int? ServerCount(string kind) => summary?.Items.FirstOrDefault(i => i.Kind == kind)?.Count;

        // Pending delivery count, first match wins. First the server's delivery.new count.
        // Otherwise, if an order sound service exists, its pending count, but only for users with
        // OrderCreate and a licensed Delivery module, else 0. Otherwise 1 when a header delivery
        // alert is showing. Example: no server item, sound service reports 3, permission and
        // module present gives 3.
        var pending = ServerCount("delivery.new") ?? (OrderSounds is { } sounds
            ? (_session.Has(Permission.OrderCreate) && License.HasModule(LicensedModule.Delivery) ? sounds.PendingCount : 0)
            : (DeliveryAlertText is not null ? 1 : 0));
        if (pending > 0)
        {
            // A single pending order reuses the header alert's text when there is one. Otherwise,
            // for example with 3 pending, the body is the count formatted with the Turkish
            // culture.
            var body = pending == 1 && DeliveryAlertText is { } single
                ? single
                : string.Format(Money.Turkish, "{0} sipariş kabul bekliyor", pending);
            items.Add(new NotificationItem("delivery.new", "Yeni paket siparişi", body, "\uE719",
                null, null, null, null, pending, false, false));
        }

        if (LicenseUi is { } licenseUi)
        {
            // HideBandCommand is passed with a key. HideBand maps "grace", "renewal", "license"
            // and "trial" to the matching hidden flag, so dismissing the item hides its band until
            // sign-out.
            if (licenseUi.License.ShowGraceBand && !GraceBandHidden)
            {
                items.Add(new NotificationItem("local.license-grace", "Üyelik ek süresi", licenseUi.License.GraceBandText, "\uE783",
                    null, [new NotificationAction("Yenile", licenseUi.RenewCommand, null)], HideBandCommand, "grace", 1, false, false));
            }
            // Renewal also requires ManageSettings, so other roles never see this item.
            if (licenseUi.License.ShowRenewalBand && _session.Has(Permission.ManageSettings) && !RenewalBandHidden)
            {
                items.Add(new NotificationItem("local.license-renewal", "Üyelik yenileme", licenseUi.License.RenewalBandText, "\uE787",
                    null, [new NotificationAction("Yenile", licenseUi.RenewCommand, null)], HideBandCommand, "renewal", 1, false, false));
            }
        }

        // Only the Warning band appears in the bell; Restricted and Locked are shown by the header
        // lock band through ShowLicenseLockBand.
        if (License.ShowBand && License.Band == LicenseBand.Warning && !LicenseBandHidden)
        {
            items.Add(new NotificationItem("local.license-notice", "Lisans", License.BandText, "\uE8D7",
                null, null, HideBandCommand, "license", 1, false, false));
        }

        // Urgent trials are raised to Warning severity; others stay at Info.
        if (LicenseUi is { } trialUi && trialUi.License.ShowTrialBand && !TrialBandHidden)
        {
            items.Add(new NotificationItem("local.license-trial", "Deneme sürümü", trialUi.License.TrialBandText, "\uE823",
                trialUi.License.TrialBandUrgent ? NotificationSeverity.Warning : NotificationSeverity.Info,
                [new NotificationAction("Satın al", trialUi.BuyCommand, null)], HideBandCommand, "trial", 1, false, false));
        }

        // A delivery reject offers two actions: acknowledge it with the server, or open the
        // delivery page.
        if (Notifications.DeliveryRejectText is { } rejectText)
        {
            items.Add(new NotificationItem("delivery.relay-rejected", Strings.Ntf_DeliveryRejectedTitle, rejectText, "\uE7BA",
                null,
                [
                    new NotificationAction(Strings.Ntf_Ack, AckDeliveryRejectCommand, null),
                    new NotificationAction(Strings.Nav_Delivery, OpenDeliveryRejectCommand, null)
                ],
                DismissDeliveryRejectCommand, null, 1, false, false));
        }

        if (Notifications.RelayStuckText is { } stuckText)
        {
            items.Add(new NotificationItem("delivery.relay-stuck", "Kanal iletimi", stuckText, "\uE8EA",
                null, null, DismissRelayStuckCommand, null, 1, false, false));
        }

        // Shown only when the QR service is registered, is available and has open requests.
        if (QrRequests is { } qr && qr.Available && qr.HasOpen)
        {
            items.Add(new NotificationItem("qr.table-request", "Masa istekleri", qr.OpenText, "\uE77B",
                null, [new NotificationAction("Masalara git", GoFloorCommand, null)], null, null, 1, false, false));
        }

        if (Notifications.ReservationAlertText is { } reservationText)
        {
            items.Add(new NotificationItem("reservation.alert", "Rezervasyon", reservationText, "\uE787",
                null, null, DismissReservationAlertCommand, null, 1, false, false));
        }

        // The count is the number of open bell printer problems, rather than the fixed 1 used by
        // most local items.
        if (BellPrinterText is { } printerText)
        {
            items.Add(new NotificationItem("printer.pending", "Yazıcı", printerText, "\uE749",
                null, null, DismissBellPrinterCommand, null, BellPrinterCount, false, false));
        }

        if (Notifications.StockAlertText is { } stockText)
        {
            items.Add(new NotificationItem("stock.critical", Strings.Ntf_StockTitle, stockText, "\uE7B8",
                null,
                [
                    new NotificationAction(Strings.Ntf_OpenStock, OpenStockAlertCommand, null),
                    new NotificationAction("Alım önerisi", OpenPurchaseAssistantCommand, null)
                ],
                DismissStockAlertCommand, null, 1, false, false));
        }

        if (Notifications.BackupAlertText is { } backupText)
        {
            items.Add(new NotificationItem("backup.unhealthy", "Yedekleme", backupText, "\uE8F7",
                null, null, DismissBackupAlertCommand, null, 1, false, false));
        }

        // ShowRecoveryBand already combines dismissal, the reminder need, ManageSettings and
        // visible navigation.
        if (ShowRecoveryBand)
        {
            items.Add(new NotificationItem("local.recovery-code", "Kurtarma kodu", RecoveryBandText, "\uE8D7",
                null, [new NotificationAction(RecoveryBandAction, OpenRecoveryCodeCommand, null)],
                DismissRecoveryBandCommand, null, 1, false, false));
        }

        // Mandatory updates are left out here. The install action is added only for admins, so
        // other users get this item with an empty action list.
        if (UpdateBand is { } band && band.IsVisible && !band.IsMandatory)
        {
            var actions = new List<NotificationAction>();
            if (CanAdmin)
            {
                actions.Add(new NotificationAction("Kapat ve güncelle", band.InstallNowCommand, null));
            }
            items.Add(new NotificationItem("local.update-ready", "Yeni sürüm hazır", band.Message, "\uE895",
                null, actions, band.DismissCommand, null, 1, false, false));
        }

        // The update-ready and reminder items can appear together; the reminder has no action,
        // only dismissal.
        if (UpdateReminder?.BandText is { } reminderText)
        {
            items.Add(new NotificationItem("local.update-reminder", "Güncelleme", reminderText, "\uE895",
                null, null, DismissUpdateReminderCommand, null, 1, false, false));
        }

        if (Notifications.MenuPackageText is { } packageText)
        {
            items.Add(new NotificationItem("branch.menu-package", "Merkez menü paketi", packageText, "\uE8B7",
                null, [new NotificationAction(Strings.Ntf_OpenBranch, OpenMenuPackageCommand, null)],
                DismissMenuPackageCommand, null, 1, false, false));
        }

        if (Notifications.StockExpiryText is { } expiryText)
        {
            items.Add(new NotificationItem("stock.expiring", "Son kullanma tarihi", expiryText, "\uE787",
                null, [new NotificationAction(Strings.Ntf_OpenStock, OpenStockExpiryCommand, null)],
                DismissStockExpiryCommand, null, 1, false, false));
        }

        // Without a summary the local list is returned unchanged.
        return summary is not null ? MergeSummary(items, summary) : items;
    }

    /// <summary>Local items take the server count when it is higher; server-only kinds get their own item.
    /// Delivery and printer counts are local only.</summary>
    private List<NotificationItem> MergeSummary(List<NotificationItem> local, NotificationSummaryDto summary)
    {
        // Sized for the case where every server kind adds an item.
        var merged = new List<NotificationItem>(local.Count + summary.Items.Count);
        foreach (var item in local)
        {
            // Delivery and printer items keep their local counts. Other local items take the
            // server count whenever it exceeds 1. Example: a local stock.critical with count 1 and
            // a server count of 4 becomes one item with count 4; a server count of 1 or 0 leaves
            // the local item unchanged.
            var server = item.Kind is "delivery.new" or "printer.pending"
                ? null
                : summary.Items.FirstOrDefault(i => i.Kind == item.Kind);
            merged.Add(server is not null && server.Count > 1 ? item.WithCount(server.Count) : item);
        }
        foreach (var s in summary.Items)
        {
            // A server kind is added only with a positive count, outside the local-only kinds, and
            // when no item of that kind is already listed, so a server kind never duplicates one
            // already shown.
            if (s.Count <= 0 || s.Kind is "delivery.new" or "printer.pending" || merged.Any(i => i.Kind == s.Kind))
            {
                continue;
            }
            // Kinds that SummaryItem does not recognise are dropped.
            if (SummaryItem(s) is { } extra)
            {
                merged.Add(extra);
            }
        }
        return merged;
    }

    private NotificationItem? SummaryItem(NotificationCountDto s)
    {
        // Unknown or missing severity strings fall back to Info.
        var severity = s.Severity switch
        {
            "critical" => NotificationSeverity.Critical,
            "warning" => NotificationSeverity.Warning,
            _ => NotificationSeverity.Info
        };
        // The default body is the count, so a count of 5 gives "5 kalem". A non-empty Detail from
        // the server replaces it.
        var body = string.Format(Money.Turkish, "{0} kalem", s.Count);
        (string Title, string Glyph, NotificationAction? Action)? look = s.Kind switch
        {
            "delivery.relay-rejected" => (Strings.Ntf_DeliveryRejectedTitle, "\uE7BA", new NotificationAction(Strings.Nav_Delivery, GoDeliveryCommand, null)),
            "delivery.relay-stuck" => ("Kanal iletimi", "\uE8EA", new NotificationAction(Strings.Nav_Delivery, GoDeliveryCommand, null)),
            "qr.table-request" => ("Masa istekleri", "\uE77B", new NotificationAction("Masalara git", GoFloorCommand, null)),
            "stock.critical" => (Strings.Ntf_StockTitle, "\uE7B8", new NotificationAction(Strings.Ntf_OpenStock, GoInventoryCommand, null)),
            "stock.expiring" => ("Son kullanma tarihi", "\uE787", new NotificationAction(Strings.Ntf_OpenStock, GoInventoryCommand, null)),
            "backup.unhealthy" => ("Yedekleme", "\uE8F7", null),
            "reservation.alert" => ("Rezervasyon", "\uE787", new NotificationAction("Masalara git", GoFloorCommand, null)),
            "branch.menu-package" => ("Merkez menü paketi", "\uE8B7", new NotificationAction(Strings.Ntf_OpenBranch, OpenMenuPackageCommand, null)),
            "menu.sold-out" => ("Tükenen ürünler", "\uE7BA", null),
            "menu.channel-availability" => ("Kanalda kapatılamayan ürünler", "\uE7BA", new NotificationAction(Strings.Nav_Delivery, GoDeliveryCommand, null)),
            "plan.order-limit" => ("Aylık adisyon sınırı aşıldı (satış sürüyor)", "\uE7BA", null),
            "fiscal.link-closed" => ("Yazarkasa bağlantısı kapalı · mali fişi yazarkasadan kesin", "\uE7BA", null),
            "menuboard.offline" => ("Menü ekranı 6 saattir bağlantısız · fiyatlar eski olabilir", "\uE7BA", new NotificationAction("Cihazlara git", GoAdminCommand, null)),
            "callerid.blocked-review" => ("Kara liste gözden geçirilmeli", "\uE8F8", new NotificationAction("Kara listeye git", GoBlockedCallersCommand, null)),
            "orders.stale-open" => ("Önceki günden açık adisyon", "\uE7BA", new NotificationAction("Masalara git", GoFloorCommand, null)),
            "system.timezone" => ("Saat dilimi yanlış", "\uE7BA", null),
            _ => null
        };
        // An unrecognised kind yields no item rather than a generic one.
        if (look is not { } entry)
        {
            return null;
        }
        if (!string.IsNullOrEmpty(s.Detail))
        {
            body = s.Detail;
        }
        IReadOnlyList<NotificationAction>? actions = entry.Action is { } action ? [action] : null;
        // Server-built items have no dismiss command and set both trailing flags to true, while
        // every local item passes false for both.
        return new NotificationItem(s.Kind, entry.Title, body, entry.Glyph, severity, actions, null, null, s.Count, true, true);
    }

    /// <summary>
    /// Guards HookBell so its handlers are attached only once.
    /// </summary>
    private bool _bellHooked;
    /// <summary>
    /// Both are rewritten by UpdateClock. HookBell ignores Clock changes but still refreshes on
    /// Today changes.
    /// </summary>
    [ObservableProperty] private string _clock = string.Empty;
    [ObservableProperty] private string _today = string.Empty;
    /// <summary>
    /// Set by HideBand and cleared by ResetHiddenBands on sign-out. This flag also drives
    /// ShowLicenseLockBand.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowLicenseLockBand))] private bool _licenseBandHidden;
    [ObservableProperty] private bool _trialBandHidden;
    [ObservableProperty] private bool _graceBandHidden;
    [ObservableProperty] private bool _renewalBandHidden;

    /// <summary>
    /// Resolved on first use and cached; INavigator must be registered.
    /// </summary>
    private INavigator Navigator
        => _navigator ??= (INavigator)_services.GetService(typeof(INavigator))!;

    private IDialogService DialogService
        => _dialogs ??= (IDialogService)_services.GetService(typeof(IDialogService))!;

    public ObservableCollection<DialogViewModel> Dialogs { get; }

    public bool HasDialog => Dialogs.Count > 0;

    public ILicenseState License { get; }

    public ILicenseUi? LicenseUi { get; }

    public INotificationCenter Notifications { get; }

    public IOrderSoundService? OrderSounds
        => _services.GetService(typeof(IOrderSoundService)) as IOrderSoundService;

    public string? IntegrityWarning => _integrityDismissed ? null : _integrity?.Warning;

    /// <summary>
    /// Runs once, and does nothing when no integrity check is registered. The Completed handler
    /// re-raises IntegrityWarning through the UI dispatcher when one exists. The final raise makes
    /// any warning that is already present show up.
    /// </summary>
    private void HookIntegrity()
    {
        if (_integrity is not null || _services.GetService(typeof(DesktopIntegrity)) is not DesktopIntegrity integrity)
        {
            return;
        }
        _integrity = integrity;
        var ui = _services.GetService(typeof(IUiDispatcher)) as IUiDispatcher;
        integrity.Completed += (_, _) =>
        {
            if (ui is null)
            {
                OnPropertyChanged(nameof(IntegrityWarning));
                return;
            }
            ui.Post(() => OnPropertyChanged(nameof(IntegrityWarning)));
        };
        OnPropertyChanged(nameof(IntegrityWarning));
    }

    public IClientCompatibility? Compatibility
        => _services.GetService(typeof(IClientCompatibility)) as IClientCompatibility;

    /// <summary>
    /// Built once both the update notice and a UI dispatcher are registered, then cached. While
    /// either is missing the property returns null and tries again on the next read, so HookBell
    /// subscribes only if the band exists at that moment.
    /// </summary>
    public UpdateBandModel? UpdateBand
        => _updateBand ??= _services.GetService(typeof(IUpdateNotice)) is IUpdateNotice notice
            && _services.GetService(typeof(IUiDispatcher)) is IUiDispatcher ui
                ? new UpdateBandModel(notice, DialogService, ui)
                : null;

    public IUpdateReminder? UpdateReminder
        => _services.GetService(typeof(IUpdateReminder)) as IUpdateReminder;

    /// <summary>
    /// The print-queue button needs a current printer error and the TakePayment permission.
    /// </summary>
    public bool CanOpenPrintQueue => PrinterAlertIsError && _session.Has(Permission.TakePayment);

    public bool IsDemo { get; }

    /// <summary>
    /// Empty for pages that are not a PageViewModel. OnPagePropertyChanged re-raises this when the
    /// page's Title changes.
    /// </summary>
    public string PageTitle => (CurrentPage as PageViewModel)?.Title ?? string.Empty;

    /// <summary>
    /// Navigation is hidden while signed out and on the login, setup, device registration, startup
    /// check and licensing-flow pages.
    /// </summary>
    public bool ShowNavigation
        => _session.IsAuthenticated
            && CurrentPage is not (LoginViewModel or SetupViewModel or DeviceRegisterViewModel or FirstSetupViewModel
                or StartupCheckViewModel
                or Galvotec.Pos.Desktop.ViewModels.Licensing.SetupChoiceViewModel
                or Galvotec.Pos.Desktop.ViewModels.Licensing.TrialSignupViewModel
                or Galvotec.Pos.Desktop.ViewModels.Licensing.LicenseKeyEntryViewModel);

    /// <summary>
    /// All four conditions must hold. The dismiss flag lasts for the shell's lifetime.
    /// </summary>
    public bool ShowRecoveryBand
        => !_recoveryBandDismissed
            && (_recovery?.NeedsReminder ?? false)
            && _session.Has(Permission.ManageSettings)
            && ShowNavigation;

    public string RecoveryBandText
        => "Kurtarma kodunuzu kaydetmediniz. Yedeklerinizi başka bilgisayarda açmak için gerekir.";

    public string RecoveryBandAction => "Şimdi kaydet";

    /// <summary>
    /// Cash opens with OpenShift attempt rights or with report access.
    /// </summary>
    public bool CanCash
        => _session.CanAttempt(Permission.OpenShift)
            || _session.CanAttempt(Permission.OpenShift)
            || _session.Has(Permission.ViewReports);

    public bool CanReports => _session.Has(Permission.ViewReports);

    /// <summary>
    /// Admin opens with any of the menu, user, settings or floor management permissions.
    /// </summary>
    public bool CanAdmin
        => _session.Has(Permission.ManageMenu)
            || _session.Has(Permission.ManageUsers)
            || _session.Has(Permission.ManageSettings)
            || _session.Has(Permission.ManageSettings)
            || _session.Has(Permission.ManageSettings)
            || _session.Has(Permission.ManageFloor);

    /// <summary>
    /// Delegates to StockAccess, which combines the session and the license.
    /// </summary>
    public bool CanStock => StockAccess.From(_session, License).ShowNav;

    /// <summary>
    /// True when the Inventory module is not licensed. It is re-raised on session changes and on
    /// license module or restriction changes.
    /// </summary>
    public bool StockLocked => !License.HasModule(LicensedModule.Inventory);

    public UpdateProgressViewModel? UpdateProgress { get; }

    public ConnectionState ConnectionState => _connection.State;

    /// <summary>
    /// The offline text includes the configured server address through ConnectionIndicators, and
    /// demo mode replaces the online label.
    /// </summary>
    public string ConnectionText => _connection.State switch
    {
        ConnectionState.Online => IsDemo ? Strings.Conn_Demo : Strings.Conn_Online,
        ConnectionState.Reconnecting => Strings.Conn_Reconnecting,
        ConnectionState.Offline => ConnectionIndicators.ServerOffline(_settings.Current.ServerUrl),
        _ => Strings.Conn_Unknown
    };

    public string ServerText => _settings.Current.ServerUrl ?? "-";

    public string ServerShortText => ConnectionIndicators.ServerShort(_connection.State);

    public string ServerToolTip => ConnectionIndicators.ServerToolTip(ConnectionText, ServerText);

    /// <summary>
    /// The internet indicator is visible only when a cloud reachability probe is registered and
    /// enabled. Without a probe the state reads Unknown.
    /// </summary>
    public bool InternetVisible => _cloud?.IsEnabled ?? false;

    public InternetReachability InternetState => _cloud?.State ?? InternetReachability.Unknown;

    public bool InternetIsOffline => InternetState == InternetReachability.Offline;

    public string InternetShortText => ConnectionIndicators.InternetShort(InternetState);

    public string InternetStatusText => ConnectionIndicators.InternetStatus(InternetState);

    public string InternetToolTip => ConnectionIndicators.InternetToolTip(InternetState);

    /// <summary>
    /// Raised as a group because all of these computed properties read the probe's state.
    /// </summary>
    private void OnInternetChanged()
    {
        OnPropertyChanged(nameof(InternetState));
        OnPropertyChanged(nameof(InternetIsOffline));
        OnPropertyChanged(nameof(InternetShortText));
        OnPropertyChanged(nameof(InternetStatusText));
        OnPropertyChanged(nameof(InternetToolTip));
        OnPropertyChanged(nameof(InternetVisible));
    }

    /// <summary>
    /// Steps in order: theme from settings, the integrity and bell hooks, a background menu load
    /// from cache, the clock and probe loops, the cloud probe, then a background recovery-code
    /// load. Only the startup-check navigation is awaited. In demo mode it also awaits the startup
    /// check's completion task when that page is current.
    /// </summary>
    public async Task InitializeAsync()
    {
        _theme.Apply(ThemeChoice.Effective(_settings.Current));
        HookIntegrity();
        HookBell();
        _ = _menu.LoadFromCacheAsync(CancellationToken.None);
        StartClock();
        _cloud?.Start();
        if (_recovery is not null)
        {
            _ = LoadRecoveryQuietlyAsync();
        }
        await Navigator.ToStartupCheckAsync();
        if (IsDemo && CurrentPage is StartupCheckViewModel check && check.Completion is { } completion)
        {
            await completion;
        }
    }

    /// <summary>
    /// Any exception other than out-of-memory is logged and swallowed, so the discarded task does
    /// not end faulted.
    /// </summary>
    private async Task LoadRecoveryQuietlyAsync()
    {
        try
        {
            await _recovery!.LoadAsync(CancellationToken.None);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log.LogInformation("Kurtarma kodu okunamadı: {Error}", ex.Message);
        }
    }

    /// <summary>
    /// Both loops are fire-and-forget and run until the process ends; no cancellation is wired.
    /// </summary>
    private void StartClock()
    {
        _ = RunMinuteClockAsync();
        _ = RunOfflineProbeLoopAsync();
    }

    private async Task RunMinuteClockAsync()
    {
        while (true)
        {
            // Example: at 12:30:45.200 the delay is 14.8 s plus 50 ms, so UpdateClock runs just
            // after 12:31:00 and shows the new minute.
            await Task.Delay(UntilNextMinute(DateTime.Now));
            UpdateClock();
        }
    }

    /// <summary>
    /// The 50 ms margin keeps the wake-up from landing just before the boundary. At an exact minute
    /// the remainder is 0, which gives a full minute plus 50 ms.
    /// </summary>
    internal static TimeSpan UntilNextMinute(DateTime now)
        => TimeSpan.FromTicks(TimeSpan.TicksPerMinute - now.Ticks % TimeSpan.TicksPerMinute) + TimeSpan.FromMilliseconds(50);

    private async Task RunOfflineProbeLoopAsync()
    {
        // Every 20 seconds the clock is refreshed again, and while offline with no probe running a
        // server probe starts.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(20));
        while (await timer.WaitForNextTickAsync(CancellationToken.None))
        {
            UpdateClock();
            if (_connection.State == ConnectionState.Offline && !_probing)
            {
                _ = ProbeAsync();
            }
        }
    }

    private void UpdateClock()
    {
        var now = DateTime.Now;
        Clock = now.ToString("HH:mm", Money.Turkish);
        Today = now.ToString("d MMMM yyyy dddd", Money.Turkish);
    }

    /// <summary>
    /// Only whether the server-info call throws matters here. Its result is discarded, and a
    /// failure is logged at debug level.
    /// </summary>
    private async Task ProbeAsync()
    {
        _probing = true;
        try
        {
            await _api.GetServerInfoAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            _log.LogDebug("Yoklama başarısız: {Error}", ex.Message);
        }
        finally
        {
            _probing = false;
        }
    }

    private async Task RefreshMenuQuietlyAsync()
    {
        // Skipped while signed out.
        if (!_session.IsAuthenticated)
        {
            return;
        }
        try
        {
            await _menu.RefreshAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            _log.LogInformation("Menü tazelenemedi: {Error}", ex.Message);
        }
    }

    /// <summary>
    /// Re-raises the connection-derived properties, then probes at once while offline instead of
    /// waiting for the next 20-second tick.
    /// </summary>
    private void OnConnectionChanged(object? sender, PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(ConnectionState));
        OnPropertyChanged(nameof(ConnectionText));
        OnPropertyChanged(nameof(ServerShortText));
        OnPropertyChanged(nameof(ServerToolTip));
        if (_connection.State == ConnectionState.Offline && !_probing)
        {
            _ = ProbeAsync();
        }
    }

    private void RefreshSession()
    {
        var user = _session.User;
        // UserName combines the name and role through LoginNames. Both values become null on
        // sign-out.
        UserName = user is not null ? LoginNames.DisplayName(user.Name, user.RoleName) : null;
        RoleName = _session.User?.RoleName;
        // Sign-out clears the hidden-band flags, so the next user sees the license bands again.
        if (!_session.IsAuthenticated)
        {
            ResetHiddenBands();
        }
        // These computed properties depend on authentication and permissions, so each is raised
        // after any session change.
        OnPropertyChanged(nameof(ShowNavigation));
        OnPropertyChanged(nameof(ShowRecoveryBand));
        OnPropertyChanged(nameof(CanCash));
        OnPropertyChanged(nameof(CanReports));
        OnPropertyChanged(nameof(CanAdmin));
        OnPropertyChanged(nameof(CanStock));
        OnPropertyChanged(nameof(StockLocked));
    }

    /// <summary>
    /// Skipped while signed out. Failures are logged at debug level, and the state pushed by the
    /// realtime event stays in place.
    /// </summary>
    private async Task RefreshLicenseModulesAsync()
    {
        if (!_session.IsAuthenticated)
        {
            return;
        }
        try
        {
            License.Update(await _api.GetLicenseStatusAsync(CancellationToken.None));
        }
        catch (Exception ex)
        {
            _log.LogDebug("Lisans durumu tazelenemedi: {Error}", ex.Message);
        }
    }

    public Galvotec.Pos.Desktop.ViewModels.CallerId.IncomingCallCenter? Calls => _calls;

    private void CreateCallCenter()
    {
        // Navigator and DialogService are passed as factories, so they resolve on first use inside
        // the call center.
        _calls = new IncomingCallCenter(_api, _session, () => Navigator, () => DialogService, null);
        // Caller ID events are wired only when the realtime service also implements ICallerIdFeed.
        // The context is refreshed before each incoming call is forwarded, so the call center sees
        // the current page or dialog.
        if (_realtime is ICallerIdFeed feed)
        {
            feed.IncomingCall += (_, e) =>
            {
                UpdateCallContext();
                _calls.OnIncomingCall(e);
            };
            feed.IncomingCallChanged += (_, e) => _calls.OnIncomingCallChanged(e);
        }
        // Session changes and dialog-stack changes keep the call center in step.
        _session.Changed += (_, _) => _calls.OnSessionChanged();
        Dialogs.CollectionChanged += (_, _) => UpdateCallContext();
    }

    private void UpdateCallContext()
    {
        if (_calls is null)
        {
            return;
        }
        // Priority order: payment page, order page, then an open dialog, else main. Example: a
        // dialog over the payment page still reports Payment.
        var context = CurrentPage switch
        {
            PaymentViewModel => CallContext.Payment,
            OrderViewModel => CallContext.Order,
            _ => HasDialog ? CallContext.Dialog : CallContext.Main
        };
        // Only actual changes are forwarded.
        if (context != _calls.Context)
        {
            _ = _calls.OnContextChangedAsync(context);
        }
    }

    private void OnPagePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change to the page's Title changes the header title.
        if (e.PropertyName == "Title")
        {
            OnPropertyChanged(nameof(PageTitle));
        }
        // Any property change from the payment page of the recovery order clears the recovery
        // alert, because that order is already open.
        if (sender is PaymentViewModel { Order: { } order } && order.Id == _recoveryOrderId)
        {
            ClearRecoveryAlert();
        }
    }

    internal void OnOrderChangedForAlerts(OrderChangedEvent e)
    {
        // Events for other orders are ignored. A resolved, closed or cancelled change ends
        // tracking of the recovery order.
        if (e.OrderId != _recoveryOrderId)
        {
            return;
        }
        if (e.ChangeKind is "fiscal-recovery-resolved" or "closed" or "cancelled")
        {
            ClearRecoveryAlert();
        }
    }

    private void ClearRecoveryAlert()
    {
        _recoveryOrderId = null;
        RecoveryAlertText = null;
    }

    internal void OnPrinterAlert(PrinterAlertEvent e)
    {
        // Alerts that arrive while signed out are dropped, so problems raised then are not
        // recorded.
        if (!_session.IsAuthenticated)
        {
            return;
        }
        // The event's roles decide whether it goes to the bell map or the header map; each event
        // goes to exactly one of them.
        if (NotificationKindMap.PrinterGoesToBell(e.Roles))
        {
            OnBellPrinterAlert(e);
            return;
        }
        // When no problems remain, a recovery shows a non-error recovered message that clears
        // itself after 8 seconds. With problems left, the header falls back to one of the
        // remaining ones. A recovery for an untracked printer while the map is empty still shows
        // the recovered message.
        if (e.Kind == "recovered")
        {
            _printerProblems.Remove(e.PrinterName);
            if (_printerProblems.Count == 0)
            {
                var text = string.Format(Strings.Prn_AlertRecovered, e.PrinterName);
                PrinterAlertText = text;
                PrinterAlertIsError = false;
                _ = ClearLaterAsync(text);
                return;
            }
            ShowPrinterProblem(_printerProblems.Values.Last());
            return;
        }
        // Any non-recovered kind is stored and shown at once, replacing the text of an earlier
        // problem.
        _printerProblems[e.PrinterName] = e;
        ShowPrinterProblem(e);
    }

    private void ShowPrinterProblem(PrinterAlertEvent e)
    {
        PrinterAlertIsError = true;
        PrinterAlertText = e.Kind == "failed"
            ? string.Format(Strings.Prn_AlertFailed, e.PrinterName, e.JobDescription ?? e.Error ?? "-")
            : string.Format(Strings.Prn_AlertUnreachable, e.PrinterName, e.PendingJobs);
    }

    /// <summary>
    /// The comparison keeps newer text that replaced the recovered message during the delay.
    /// Example: a failure arriving 3 seconds after recovery sets new text, the check fails, and
    /// that text stays.
    /// </summary>
    private async Task ClearLaterAsync(string text)
    {
        await Task.Delay(TimeSpan.FromSeconds(8));
        if (PrinterAlertText == text)
        {
            PrinterAlertText = null;
        }
    }

    internal void OnDeliveryReceived(DeliveryOrderEvent e)
    {
        // The sound service is told about every event, even when the header alert is skipped.
        OrderSounds?.OnDeliveryOrderReceived(e);
        // No alert is raised for users without OrderCreate or while the delivery page is open.
        if (!_session.Has(Permission.OrderCreate) || CurrentPage is DeliveryViewModel)
        {
            return;
        }
        // Received orders are tracked by id. Any other status empties the tracked set, while the
        // text still shows this event's order.
        if (e.Status == DeliveryOrderStatus.Received)
        {
            _deliveryAlertOrders[e.Id] = e;
        }
        else
        {
            _deliveryAlertOrders.Clear();
        }
        DeliveryAlertText = DeliveryAlertBody(e);
    }

    /// <summary>
    /// Shows the channel name, the display code or else the order number, and the channel total
    /// formatted as TRY.
    /// </summary>
    private static string DeliveryAlertBody(DeliveryOrderEvent e)
        => string.Format(Strings.Dlv_NewOrderBody,
            DeliveryTexts.Channel(e.Channel),
            e.DisplayCode ?? e.OrderNo.ToString(Money.Turkish),
            Money.Format(e.ChannelTotal, "TRY"));

    internal void OnDeliveryChangedForAlert(DeliveryOrderEvent e)
    {
        // Only a tracked order leaving the Received state changes the alert. The text then shows
        // the remaining order with the latest At value, or clears when none remain.
        if (e.Status == DeliveryOrderStatus.Received || !_deliveryAlertOrders.Remove(e.Id))
        {
            return;
        }
        var latest = _deliveryAlertOrders.Values.OrderBy(o => o.At).LastOrDefault();
        DeliveryAlertText = latest is not null ? DeliveryAlertBody(latest) : null;
    }

    internal void OnFiscalRecovery(FiscalRecoveryEvent e)
    {
        // Users who cannot attempt TakePayment get no alert, and none is raised while the payment
        // page of that same order is open. A new event replaces any earlier tracked order.
        if (!_session.CanAttempt(Permission.TakePayment))
        {
            return;
        }
        if (CurrentPage is PaymentViewModel { Order: { } order } && order.Id == e.OrderId)
        {
            return;
        }
        _recoveryOrderId = e.OrderId;
        RecoveryAlertText = string.Format(Strings.Recovery_AlertBody, e.TableName ?? "-", e.OrderNo, e.Message);
    }

    private async Task OnDeviceDeactivatedAsync(DeviceDeactivatedEvent e)
    {
        // Deactivations for other devices are ignored.
        if (_device.Current?.DeviceId != e.DeviceId)
        {
            return;
        }
        // The order matters: realtime stops first so no further pushes arrive, then the session
        // ends, then the credentials are cleared before the register page opens.
        _log.LogWarning("Cihaz pasifleştirildi; cihaz anahtarı siliniyor.");
        await _realtime.StopAsync();
        _session.SignOut();
        await _device.ClearAsync();
        await Navigator.ToDeviceRegisterAsync();
    }

    [RelayCommand]
    private void DismissBellPrinter()
    {
        // Clears all bell printer problems at once, not just the one shown.
        _bellPrinterProblems.Clear();
        BellPrinterText = null;
        OnPropertyChanged(nameof(BellPrinterCount));
    }

    [RelayCommand]
    private void DismissIntegrity() { _integrityDismissed = true; OnPropertyChanged(nameof(IntegrityWarning)); }

    /// <summary>Hides the update reminder band.</summary>
    [RelayCommand]
    private void DismissUpdateReminder() => UpdateReminder?.DismissBand();

    /// <summary>Lists pending and failed print jobs (newest first); the picked job is retried and the list reopens.</summary>
    [RelayCommand]
    private async Task OpenPrintQueueAsync()
    {
        try
        {
            // Loops so the list reloads after each retry. It ends when no jobs remain or the user
            // cancels the picker.
            while (true)
            {
                // Only pending and failed jobs are listed, highest sequence first.
                var jobs = (await _api.GetPrintJobsAsync(null, CancellationToken.None))
                    .Where(j => j.Status is PrintJobStatus.Pending or PrintJobStatus.Failed)
                    .OrderByDescending(j => j.Sequence)
                    .ToList();
                if (jobs.Count == 0)
                {
                    await DialogService.ShowMessageAsync("Yazdırma kuyruğu", "Bekleyen ya da hatalı yazdırma işi yok.", false);
                    return;
                }
                var picked = await DialogService.PickTileAsync<PrintJobDto>(
                    "Yazdırma kuyruğu: yeniden denemek için seçin",
                    jobs,
                    j => j.Description ?? j.PrinterName,
                    j => j.LastError ?? j.PrinterName);
                if (picked is null)
                {
                    return;
                }
                await _api.RetryPrintJobAsync(picked.Id, CancellationToken.None);
            }
        }
        catch (ApiException ex)
        {
            // An ApiException from loading or retrying ends the loop with its message; other
            // exception types are not caught here.
            await DialogService.ShowMessageAsync("Yazdırma kuyruğu", ex.Message, false);
        }
    }

    [RelayCommand]
    private void DismissPrinterAlert()
    {
        // Clears every tracked header problem, so a later recovery for any of them shows the
        // recovered message.
        _printerProblems.Clear();
        PrinterAlertText = null;
    }

    /// <summary>Clears the delivery alert and goes to the delivery page.</summary>
    [RelayCommand]
    private async Task OpenDeliveryAlertAsync()
    {
        // While the delivery page is current, OnDeliveryReceived raises no new alert, so nothing
        // refills it there.
        DeliveryAlertText = null;
        _deliveryAlertOrders.Clear();
        await Navigator.ToDeliveryAsync();
    }

    [RelayCommand]
    private void DismissDeliveryAlert()
    {
        DeliveryAlertText = null;
        _deliveryAlertOrders.Clear();
    }

    /// <summary>Clears the recovery alert and opens the payment page of its order.</summary>
    [RelayCommand]
    private async Task OpenRecoveryAlertAsync()
    {
        // The id is read before it is cleared. Without a tracked order the alert simply closes.
        var orderId = _recoveryOrderId;
        RecoveryAlertText = null;
        _recoveryOrderId = null;
        if (orderId is Guid id)
        {
            await Navigator.ToPaymentAsync(id);
        }
    }

    /// <summary>Hides the alert only; the order stays tracked until it is resolved, closed or cancelled.</summary>
    [RelayCommand]
    private void DismissRecoveryAlert() => RecoveryAlertText = null;

    [RelayCommand]
    private Task GoFloorAsync() => Navigator.ToFloorAsync();

    [RelayCommand]
    private Task GoDeliveryAsync() => Navigator.ToDeliveryAsync();

    /// <summary>
    /// Navigation commands check the same permission flags as the menu, so shortcuts and bell
    /// actions do nothing for users without access.
    /// </summary>
    [RelayCommand]
    private Task GoCashAsync() => CanCash ? Navigator.ToCashAsync() : Task.CompletedTask;

    [RelayCommand]
    private Task GoReportsAsync() => CanReports ? Navigator.ToReportsAsync() : Task.CompletedTask;

    [RelayCommand]
    private Task GoAdminAsync() => CanAdmin ? Navigator.ToAdminAsync() : Task.CompletedTask;

    /// <summary>
    /// Opens the blocked-callers section of Admin, gated on CanAdmin like GoAdmin.
    /// </summary>
    [RelayCommand]
    private Task GoBlockedCallersAsync()
        => CanAdmin
            ? Navigator.ToAdminSectionAsync<Galvotec.Pos.Desktop.ViewModels.Admin.BlockedCallersAdminSection>()
            : Task.CompletedTask;

    [RelayCommand]
    private Task GoInventoryAsync() => CanStock ? Navigator.ToInventoryAsync() : Task.CompletedTask;

    [RelayCommand]
    private async Task OpenStockAlertAsync()
    {
        // Both stock commands dismiss the alert before opening the stock levels page or the
        // purchase assistant.
        Notifications.DismissStockAlert();
        await Navigator.ToInventoryAsync(StockSectionKind.Levels);
    }

    [RelayCommand]
    private void DismissStockAlert() => Notifications.DismissStockAlert();

    [RelayCommand]
    private async Task OpenPurchaseAssistantAsync()
    {
        Notifications.DismissStockAlert();
        await Navigator.ToPurchaseAssistantAsync();
    }

    [RelayCommand]
    private async Task OpenStockExpiryAsync()
    {
        Notifications.DismissStockExpiry();
        await Navigator.ToInventoryAsync(StockSectionKind.Levels);
    }

    [RelayCommand]
    private void DismissStockExpiry() => Notifications.DismissStockExpiry();

    [RelayCommand]
    private async Task AckDeliveryRejectAsync()
    {
        // A failed acknowledgement shows an error dialog and leaves the notice to the notification
        // center.
        if (!await Notifications.AcknowledgeDeliveryRejectAsync())
        {
            await DialogService.ShowMessageAsync(Strings.Error_Title, Strings.Ntf_AckFailed, isError: true);
        }
    }

    [RelayCommand]
    private async Task OpenDeliveryRejectAsync() => await Navigator.ToDeliveryAsync();

    [RelayCommand]
    private void DismissRelayStuck() => Notifications.DismissRelayStuck();

    [RelayCommand]
    private void DismissDeliveryReject() => Notifications.DismissDeliveryReject();

    [RelayCommand]
    private void DismissBackupAlert() => Notifications.DismissBackupAlert();

    [RelayCommand]
    private void DismissDataAlert() => Notifications.DismissDataAlert();

    [RelayCommand]
    private async Task OpenDataAlertAsync()
    {
        // A section is selected only if navigation actually landed on the Admin page and that
        // section exists. The same pattern is repeated below.
        await Navigator.ToAdminAsync();
        if (CurrentPage is Galvotec.Pos.Desktop.ViewModels.Admin.AdminViewModel admin)
        {
            var section = admin.Sections.OfType<Galvotec.Pos.Desktop.ViewModels.Admin.BackupAdminSection>().FirstOrDefault();
            if (section is not null)
            {
                admin.SelectedSection = section;
            }
        }
    }

    [RelayCommand]
    private async Task AckRestoreNoticeAsync()
    {
        if (!await Notifications.AcknowledgeRestoreNoticeAsync())
        {
            await DialogService.ShowMessageAsync(Strings.Error_Title, Strings.Ntf_AckFailed, isError: true);
        }
    }

    [RelayCommand]
    private void DismissMenuPackage() => Notifications.DismissMenuPackage();

    [RelayCommand]
    private void DismissCloudCert() => Notifications.DismissCloudCert();

    [RelayCommand]
    private void DismissReservationAlert() => Notifications.DismissReservationAlert();

    [RelayCommand]
    private void HideBand(string? key)
    {
        // Keys come from the dismiss parameters in CollectNotifications; an unknown or null key
        // does nothing.
        switch (key)
        {
            case "license":
                LicenseBandHidden = true;
                break;
            case "trial":
                TrialBandHidden = true;
                break;
            case "grace":
                GraceBandHidden = true;
                break;
            case "renewal":
                RenewalBandHidden = true;
                break;
        }
    }

    internal void ResetHiddenBands()
    {
        // Setting LicenseBandHidden also re-raises ShowLicenseLockBand.
        TrialBandHidden = GraceBandHidden = RenewalBandHidden = LicenseBandHidden = false;
    }

    /// <summary>Clears the menu package notice and opens the branch page in Admin.</summary>
    [RelayCommand]
    private async Task OpenMenuPackageAsync()
    {
        Notifications.DismissMenuPackage();
        await Navigator.ToAdminAsync();
        if (CurrentPage is Galvotec.Pos.Desktop.ViewModels.Admin.AdminViewModel admin)
        {
            var section = admin.Sections.OfType<Galvotec.Pos.Desktop.ViewModels.Admin.BranchAdminSection>().FirstOrDefault();
            if (section is not null)
            {
                admin.SelectedSection = section;
            }
        }
    }

    /// <summary>The "save recovery code" action — opens the backup page in Admin.</summary>
    [RelayCommand]
    private async Task OpenRecoveryCodeAsync()
    {
        await Navigator.ToAdminAsync();
        if (CurrentPage is Galvotec.Pos.Desktop.ViewModels.Admin.AdminViewModel admin)
        {
            var section = admin.Sections.OfType<Galvotec.Pos.Desktop.ViewModels.Admin.BackupAdminSection>().FirstOrDefault();
            if (section is not null)
            {
                admin.SelectedSection = section;
            }
        }
    }

    [RelayCommand]
    private void DismissRecoveryBand()
    {
        _recoveryBandDismissed = true;
        OnPropertyChanged(nameof(ShowRecoveryBand));
    }

    [RelayCommand]
    private Task LockAsync() => Navigator.LockAsync();

    [RelayCommand]
    private Task ShowHelpAsync() => Navigator.ToHelpAsync();

    [RelayCommand]
    private async Task SwitchUserAsync()
    {
        // The current page may refuse to be left. Sign-out goes through ISessionFlow, which must
        // be registered.
        if (CurrentPage is INavigationAware aware && !await aware.CanLeaveAsync())
        {
            return;
        }
        await ((ISessionFlow)_services.GetService(typeof(ISessionFlow))!).SignOutAsync();
    }

    [RelayCommand]
    private async Task ToggleThemeAsync()
    {
        // The next theme is flipped from the live theme, not from the stored setting, and saved
        // after it is applied.
        var next = _theme.Current == ThemeKind.Light ? ThemeKind.Dark : ThemeKind.Light;
        _theme.Apply(next);
        await _settings.SaveAsync(ThemeChoice.With(_settings.Current, next));
        OnPropertyChanged(nameof(IsNightTheme));
    }

    [RelayCommand]
    private async Task SetThemeAsync(string? name)
    {
        // Only "gunduz", ignoring case, selects Light; any other value, including null, selects
        // Dark. The theme is applied and saved only when it differs, but IsNightTheme is raised
        // either way.
        var next = string.Equals(name, "gunduz", StringComparison.OrdinalIgnoreCase)
            ? ThemeKind.Light : ThemeKind.Dark;
        if (next != _theme.Current)
        {
            _theme.Apply(next);
        }
        if (ThemeChoice.Effective(_settings.Current) != next)
        {
            await _settings.SaveAsync(ThemeChoice.With(_settings.Current, next));
        }
        OnPropertyChanged(nameof(IsNightTheme));
    }

    /// <summary>True while the dark theme is active.</summary>
    public bool IsNightTheme => _theme.Current == ThemeKind.Dark;

    /// <summary>Shell-level keys: F1 help, F2 floor, F10 delivery, F11 cash, F12 lock.
    /// Returns false when the key was not handled.</summary>
    public bool HandleKey(Key key, ModifierKeys modifiers)
    {
        // The topmost dialog gets every key; nothing below it sees the key.
        if (Dialogs.Count > 0)
        {
            // The topmost dialog's answer is final, even when it returns false.
            return Dialogs[^1].HandleKey(key);
        }
        // The lock screen comes next and likewise takes the key exclusively.
        if (LockScreen is IShortcutHandler lockScreen)
        {
            return lockScreen.HandleShortcut(key, modifiers);
        }
        // A blocking license card disables the shortcuts.
        if (LicenseUi?.HasBlocker == true)
        {
            return false;
        }
        // The page handles its own keys first.
        if (CurrentPage is IShortcutHandler page && page.HandleShortcut(key, modifiers))
        {
            return true;
        }
        // F1 works even while navigation is hidden, but only without modifiers.
        if (key == Key.F1 && modifiers == ModifierKeys.None
            && CurrentPage is not (Galvotec.Pos.Desktop.ViewModels.SetupViewModel or Galvotec.Pos.Desktop.ViewModels.FirstSetupViewModel or Galvotec.Pos.Desktop.ViewModels.StartupCheckViewModel))
        {
            // F1: help, except on the setup and startup pages.
            ShowHelpAsync();
            return true;
        }
        // Function-key navigation requires visible navigation and no modifiers. The command tasks
        // are started without being awaited.
        if (!ShowNavigation || modifiers != ModifierKeys.None)
        {
            return false;
        }
        // The commands still check permissions themselves, so F11 does nothing without cash
        // access.
        switch (key)
        {
            case Key.F2:
                GoFloorAsync();
                return true;
            case Key.F10:
                GoDeliveryAsync();
                return true;
            case Key.F11:
                GoCashAsync();
                return true;
            case Key.F12:
                LockAsync();
                return true;
            default:
                return false;
        }
    }

    /// <summary>Text input goes to the topmost dialog first, then the lock screen, then the current page.</summary>
    public bool HandleText(string text)
    {
        if (Dialogs.Count > 0)
        {
            // Dialogs and the lock screen take the text exclusively, as in HandleKey.
            return Dialogs[^1].HandleText(text);
        }
        if (LockScreen is ITextInputTarget lockScreen)
        {
            return lockScreen.HandleText(text);
        }
        // Returns false when the page does not accept text.
        return CurrentPage is ITextInputTarget target && target.HandleText(text);
    }

    partial void OnCurrentPageChanged(object? oldValue, object? newValue)
    {
        // The call context is refreshed first because the Payment and Order contexts follow the
        // page.
        UpdateCallContext();
        // Page title changes update the header title.
        if (oldValue is INotifyPropertyChanged oldPage)
        {
            // Unsubscribing the old page keeps only the current page's title and recovery checks
            // active.
            oldPage.PropertyChanged -= OnPagePropertyChanged;
        }
        if (newValue is INotifyPropertyChanged newPage)
        {
            newPage.PropertyChanged += OnPagePropertyChanged;
        }
    }
}
