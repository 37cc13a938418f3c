/*
 * Drives the running point-of-sale window through a fixed script of screens, dialogs, tooltips and
 * admin sections, and saves a PNG after each step. RunAsync calls CaptureAsync once per step,
 * passing a lambda that changes the UI. CaptureAsync runs that lambda, waits for the UI to settle,
 * snapshots the main window and any open popups, and combines them into one image. Steps are not
 * independent: later ones rely on state left by earlier ones, such as the demo cart, open dialogs,
 * the selected admin section and the offline flag. The admin view model is disposed when the run
 * ends, whether it succeeded or failed.
 */
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Demo;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.ViewModels.Admin;
using Galvotec.Pos.Desktop.ViewModels.Dialogs;
using Galvotec.Pos.Desktop.ViewModels.Sales;
using Galvotec.Pos.Desktop.ViewModels.SalesComments;
using Galvotec.Pos.Desktop.ViewModels.SalesPrice;
using Galvotec.Pos.Desktop.Services.Hardware;
using System.Windows.Media.Animation;
using Galvotec.Pos.Desktop.ViewModels.Layout;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using System.IO;

namespace Galvotec.Pos.Desktop.Diagnostics;
 
/// <summary>
/// Tur PNG'si üretici.
///
/// Sadece pencereyi değil OS masaüstünü capture eder. Bu sayede
/// tooltip popup'lar (HoverableIcon Border'ları), modal dialog
/// overlay'leri (Popup.DialogHost), context menu'ler pencere
/// dışında render edilirken de tam çıkar.
/// </summary>
public sealed partial class ScreenCaptureTour
{
    /// <summary>
    /// Shell view model used as the visual root for every snapshot, as the dialog host and as the
    /// source of window hosts for per-window crops.
    /// </summary>
    private readonly ShellViewModel _host;
    private readonly INavigator _nav;
    private readonly Galvotec.Pos.Desktop.Services.Demo.DemoPosApi _api;
    private readonly AdminViewModel _admin;
    private readonly Galvotec.Pos.Desktop.ViewModels.FirstSetupViewModel _setup;
    private readonly FreeTableVm _t;
    private readonly DenominationCountViewModel _cashZero;
    private readonly DenominationCountViewModel _cashSufficient;
    /// <summary>
    /// Set only while RunAsync is in progress; it keeps a second run from starting on top of the
    /// first.
    /// </summary>
    private bool _isRunning;

    public async Task RunAsync()
    {
        // A call made while a tour is running returns at once without waiting for the current run
        // to finish.
        if (_isRunning) return;
        _isRunning = true;
        var failures = new List<string>();
        try
        {
            try
            {
            // Each call awaits the previous capture, so screens are visited strictly in this order
            // and each PNG is written before the next step starts.
            await CaptureAsync("01-welcome", () => _nav.GoToWelcome());
            await CaptureAsync("07a-usage-hub", () => _nav.GoToUsageHub());
            // Both view models come from the application service provider; GetRequiredService
            // throws if either is not registered, and that ends the tour.
            var layoutVm = App.Services!.GetRequiredService<LayoutDesignerViewModel>();
            var desktopVm = App.Services!.GetRequiredService<DesktopViewModel>();
            await CaptureAsync("07b-layout-designer", () => GoToLayoutAndCapture(layoutVm));
            await CaptureAsync("07c-desktop-mode", () => GoToDesktopMode(desktopVm));
            await CaptureAsync("02-pin-keypad", () => _nav.GoToLogin());
            // Runs between the keypad capture and the cash-drawer capture, so the screens after it
            // are reached past the PIN step.
            await DoBypassAndNavToFirst();
            await CaptureAsync("04-cash-open", () => _nav.GoToCashDrawerOpen(_cashZero, _cashSufficient));
            await CaptureAsync("05-first-setup", () => _nav.GoToFirstSetup(_setup));

            // Leaves out any sidebar entry whose label contains "Kullanıcılar"; each remaining
            // entry becomes one capture named "06-admin-" plus its slug.
            var firstAdminItems = _admin.SidebarItems
                .Where(s => !s.Label.Contains("Kullanıcılar"))
                .ToList();
            foreach (var item in firstAdminItems)
            {
                await CaptureAsync($"06-admin-{SlugFor(item.Label)}", () => _admin.SelectSectionCommand.Execute(item));
            }

            await CaptureAsync("03-room-plans", () => _nav.GoToRoomPlans());

            // One capture per room, named from the room title, so the number of files follows the
            // number of rooms in the demo data.
            foreach (var room in _t.Rooms)
            {
                await CaptureAsync($"04-room-{SlugForRoom(room.Title)}", () => _nav.GoToRoomPlan(room));
            }

            // Picks the first occupied table; if there is none, the cart, cart-toggle and payment
            // captures below are all skipped.
            var firstTable = _t.AllTables.FirstOrDefault(x => x.Table.Status == TableStatus.Occupied);
            if (firstTable is not null)
            {
                // Returning to the room plan afterwards means the next GoToTableCart opens the
                // cart again with the summary values set below.
                await CaptureAsync("05-table-cart", () => _nav.GoToTableCart(firstTable));
                _nav.GoToRoomPlan(firstTable.ParentRoom);

                // The same product is added twice, with quantities 4 and 1. CartItemCount is set
                // to 5 to match 4 + 1, and the print counters are set so that 3 printed plus 2
                // pending also comes to 5.
                var espresso = new ProductDto(Guid.NewGuid(), Guid.NewGuid(), "demo-90000", "Espresso", 45m, "Kahve", CategoryId: Guid.NewGuid());
                _api.Context.Cart.Add(new CartEntryDto(espresso, 4));
                _api.Context.Cart.Add(new CartEntryDto(espresso, 1));
                firstTable.Summary.CartTotal = _api.Context.Cart.GrandTotal();
                firstTable.Summary.CartItemCount = 5;
                firstTable.Sync.PrintedCount = 3;
                firstTable.Sync.PendingPrintCount = 2;
                _nav.GoToTableCart(firstTable);
                // Short waits give the cart view time to update before the next step changes it.
                await Task.Delay(300);
                // The cart is cleared inside the action, so this snapshot shows the cart in its
                // empty state.
                await CaptureAsync("05b-cart-toggle-empty", () => _api.Context.Cart.Clear());
                await Task.Delay(200);
                // Opens the payment dialog with the cart total and with the number of occupied
                // tables plus one, waits for it to render, then cancels the newest dialog. If no
                // dialog is open, LastOrDefault gives null and null is passed to the cancel
                // command.
                await CaptureAsync("05c-payment-modal", async () =>
                {
                    var unsettled = _api.Context.FreeTables.Where(t => t.Status == TableStatus.Occupied).ToList();
                    await _host.ShowPaymentDialogAsync(_api.Context.Cart.GrandTotal(), unsettled.Count + 1, unsettled);
                    await Task.Delay(500);
                    var last = _host.Dialogs.LastOrDefault();
                    _host.CancelDialogCommand.Execute(last);
                });
            }

            // Prefers a free table and falls back to the first table of any status. The dialog
            // call is not awaited, so the dialog is still open when the 800 ms wait ends and the
            // snapshot is taken.
            await CaptureAsync("05e-reservation-dialog", async () =>
            {
                var freeTable = _api.Context.FreeTables.FirstOrDefault(x => x.Status == TableStatus.Free)
                                ?? _api.Context.FreeTables.FirstOrDefault();
                if (freeTable is not null)
                {
                    await Task.Yield();
                    _host.ShowReservationDialogAsync(freeTable.Id);
                    await Task.Delay(800);
                    _host.Dialogs.LastOrDefault();
                }
            });
            // The reservation dialog is closed outside the capture so that it appears in the PNG
            // taken just before.
            var reservationDialog = _host.Dialogs.LastOrDefault();
            if (reservationDialog is not null) _host.CancelDialogCommand.Execute(reservationDialog);
            var freeTables = _api.Context.FreeTables.Where(x => x.Status == TableStatus.Free).ToList();
            // Runs only when there are at least two free tables. It opens the dialog for the
            // second one through the dialog service and confirms it with OkCommand rather than
            // cancelling.
            if (freeTables.Count > 1)
            await CaptureAsync("05f-reservation-confirm", async () =>
            {
                _dialogs.ShowReservationDialogAsync(freeTables[1].Id, null);
                await DelayAsync(500);
                var d = _host.Dialogs.LastOrDefault();
                d?.OkCommand.Execute(null);
            });

            // ToList takes a copy of the free tables before any dialog opens. Each file name is
            // built from FullName with spaces turned into hyphens and lowercased, so "Bahçe 3"
            // gives "05d-merge-bahçe-3".
            foreach (var free in _api.Context.FreeTables.Where(x => x.Status == TableStatus.Free).ToList())
            {
                await CaptureAsync($"05d-merge-{(free.FullName).Replace(" ", "-").ToLowerInvariant()}", async () =>
                {
                    await _host.ShowMergeDialogAsync(free);
                    await Task.Delay(600);
                    var last = _host.Dialogs.LastOrDefault();
                    _host.CancelDialogCommand.Execute(last);
                });
            }

            // Runs after the dialog captures and before the onboarding screen is captured.
            await _host.ShowPinBypassAfterSuccessAsync();
            await CaptureAsync("manual-01-onboarding-license", () => _nav.GoToStartOnboarding());
            _nav.GoToWelcome();

            // Records each window host's content rectangle, keyed by its serialized state, before
            // any preset is applied. The preset captures below crop per-window images only for
            // hosts whose serialized state matches one of these keys.
            var contentRects = new Dictionary<WindowStateBag, Rect>();
            foreach (var host in _host.WindowsHosts)
                contentRects[_host.WindowsController.SerializeWindow(host)] = host.WindowContentRect;

            // Keeps the current items so that ResetLayoutAndPersist can put them back once every
            // preset has been captured.
            var allItems = desktopVm.GetHouseItemsSnapshot().ToList();
            foreach (var preset in LayoutPresets.All)
            {
                desktopVm.ApplyLayoutPresetAndPersist(preset);
                // Every preset is applied and persisted before its capture, so each PNG shows that
                // preset's arrangement along with the per-window crops.
                await CaptureAsync($"10-desktop-preset-{preset.Id}", () => _nav.GoToDesktopMode(), contentRects: contentRects);
            }

            desktopVm.ResetLayoutAndPersist(allItems);

            await CaptureAsync("06-room-plans", () => _nav.GoToRoomPlans());
            // The delete-category dialog is opened and given time to render outside the capture;
            // the empty action then just takes a snapshot of what is on screen.
            await _host.ShowDeleteCategoryDialogAsync(new CategoryItem(Guid.NewGuid(), "Demo Kategori"));
            await Task.Delay(500);
            await CaptureAsync("06-delete-category", () =>
            {});
            var deleteDialog = _host.Dialogs.LastOrDefault();
            if (deleteDialog is not null) _host.CancelDialogCommand.Execute(deleteDialog);

            await CaptureAsync("06-room-resolve-modal", async () =>
            {
                // Builds a throwaway room plan that has no tables, only so the resolve dialog has
                // something to show.
                var plan = new RoomPlanWithTablesDto(Guid.NewGuid(), Guid.NewGuid(), "Demo", "1. Bina", null, 0, 120, 120, Array.Empty<TableStatusDto>());
                await _host.ShowRoomResolveDialogAsync(plan);
                await Task.Delay(500);
            });

            await CaptureAsync("07-message-dialog-success", () =>
                _host.ShowInfoAsync("Geliştirici", "Bu, MessageDialog'un başarı mesajı için önizleme pörsiyonu."));

            await CaptureAsync("08-confirm-dialog-yes-no", () =>
                _host.ShowConfirmAsync("İşlem onayı", "Bu demo içinden yapıldı. İşlem tamamlandıktan sonra geri alınabilir."));

            // Appends a digit and raises the notification, then clears the pad and raises it
            // again. This moves the PIN input through a non-empty state and back to empty, and the
            // snapshot is taken after that. The null-conditional skips the calls when the command
            // is not set.
            await CaptureAsync("25-invalidpin-thin", () =>
            {
                _host.PinPad.Append("1");
                _host.NotifyPinInputCommand?.Execute(null);
                _host.PinPad.Clear();
                _host.NotifyPinInputCommand?.Execute(null);
            });

            await CaptureAsync("05a-pin-reset", () => _nav.GoToLogin());

            // The loading flag is turned on before navigating and turned off again before the
            // action returns, with waits on both sides.
            await CaptureAsync("31-admin-loading-overlay", async () =>
            {
                await Task.Delay(200);
                _admin.IsLoading = true;
                _nav.GoToAdmin();
                await Task.Delay(800);
                _admin.IsLoading = false;
            });

            await CaptureAsync("32-admin-error-card", async () =>
            {
                await Task.Delay(200);
                // Chooses the reports section and sets an error text so the error card shows, then
                // clears the text so later admin steps start without it.
                _admin.Section = AdminViewModel.AdminSection.Reports;
                _admin.IsLoading = false;
                _admin.ErrorMessage = "Tarih aralığı 31 günden fazla. Rapor 31 gün ile sınırlı.";
                _nav.GoToAdmin();
                await Task.Delay(600);
                _admin.ErrorMessage = null;
            });

            await CaptureAsync("35-admin-theme-cards", async () =>
            {
                // The themes are reloaded before switching to the Theme section, so the cards are
                // filled when the view appears. The Format step below does the same with the
                // preferences.
                await _admin.RefreshThemesAsync();
                _admin.Section = AdminViewModel.AdminSection.Theme;
                _nav.GoToAdmin();
                await Task.Delay(500);
            });

            await CaptureAsync("36-admin-format-cards", async () =>
            {
                await _admin.RefreshPreferencesAsync();
                _admin.Section = AdminViewModel.AdminSection.Format;
                _nav.GoToAdmin();
                await Task.Delay(500);
            });

            // Builds a menu panel view bound to its view model and puts it into the right-hand
            // host inside a padded Border. FindResource throws if the brush key is not defined.
            var menuLeftVm = App.Services!.GetRequiredService<MenuLeftPanelViewModel>();
            var menuLeft = new MenuLeftPanelView { DataContext = menuLeftVm };
            await CaptureAsync("33-menu-left-panel-mock", () => _host.RightHostControl.Content =
                new System.Windows.Controls.Border
                {
                    Background = (System.Windows.Media.Brush)_host.FindResource("Galvotec.Brush.Bg"),
                    Padding = new Thickness(8),
                    Child = menuLeft,
                });

            await CaptureAsync("33-admin-password-card", async () =>
            {
                await Task.Delay(200);
                _admin.Section = AdminViewModel.AdminSection.Settings;
                _nav.GoToAdmin();
                await Task.Delay(500);
            });

            await CaptureAsync("34-admin-spinners-busy", async () =>
            {
                _admin.Section = AdminViewModel.AdminSection.Reports;
                _nav.GoToAdmin();
                await Task.Delay(300);
                // The load is started and not awaited, so the snapshot taken 700 ms later shows
                // the busy state. Any exception from that task is not observed here.
                _ = _admin.LoadReportsCommand.ExecuteAsync(null);
                await Task.Delay(700);
            });

            var shell = _host;

            await CaptureAsync("37-tooltip-showreport", async () =>
            {
                _admin.Section = AdminViewModel.AdminSection.Reports;
                _nav.GoToAdmin();
                await Task.Delay(700);
                // If the button is not found, no tooltip is shown and the capture shows the plain
                // reports view.
                var btn = FindShowReportButton(shell);
                if (btn is not null)
                {
                    btn.Focus();
                    ShowToolTip(btn, "Tarih aralığı raporunu çalıştırır");
                    await Task.Delay(600);
                    HideToolTip(btn);
                }
            });

            var profile = new Galvotec.Pos.Contracts.MultiBranch.BranchProfileDto(Guid.NewGuid(), "Maçka Şube", "Architect", "Ayla Örnek", "111", "0212 000 0000", null, null, null, Galvotec.Pos.Contracts.MultiBranch.BranchMode.StandAlone, null);
            await CaptureAsync("38-tooltip-login-title", async () =>
            {
                _nav.GoToLogin();
                await Task.Delay(700);
                // Looks the title up by its displayed text; if the text is not found, the tooltip
                // part is skipped.
                var title = FindStarBadgedTextBlock(shell, "Garson PIN Girişi");
                if (title is not null)
                {
                    title.Focus();
                    ShowToolTip(title, "Garson'un 4-6 haneli numerik PIN'i");
                    await Task.Delay(600);
                    HideToolTip(title);
                }
            });

            await CaptureAsync("39-tooltip-welcome-title", async () =>
            {
                _nav.GoToWelcome();
                await Task.Delay(700);
                var title = FindStarBadgedTextBlock(shell, "HOŞ GELDİNİZ");
                // Tries the spelling without a space when the spaced form is not found.
                if (title is null)
                {
                    title = FindStarBadgedTextBlock(shell, "HOŞGELDİNİZ");
                }
                if (title is not null)
                {
                    title.Focus();
                    ShowToolTip(title, "Üst barın hosgeldiniz etiketi — açılışta Galvotec sarı renkle gösterilir");
                    await Task.Delay(600);
                    HideToolTip(title);
                }
            });

            // Opens an information dialog between captures without closing it, so it is still on
            // screen during the captures that follow.
            await DemoReleaseHosgeldiniz();

            await CaptureAsync("40-branch-profile-card", async () =>
            {
                await _host.ShowBranchProfileAsync(profile);
                await Task.Delay(600);
                // Closes only the dialog with this exact title, which leaves any other open dialog
                // alone.
                var last = _host.Dialogs.LastOrDefault(x => x.Title == "Oto-yakalanan sunucu profili");
                if (last is not null) _host.CancelDialogCommand.Execute(last);
            });

            await DemoLoadingOverlay();

            // Sets the offline flag while the login screen is shown. After waiting, it cancels the
            // newest dialog whose title contains "Bağlantı", if one appeared.
            await CaptureAsync("45-auth-network-lost", async () =>
            {
                _nav.GoToLogin();
                _host.IsNetworkOffline = true;
                await Task.Delay(500);
                var last = _host.Dialogs.LastOrDefault(x => x.Title.Contains("Bağlantı"));
                if (last is not null) _host.CancelDialogCommand.Execute(last);
            });
            // The flag is reset after the capture so that later steps run in the online state.
            _host.IsNetworkOffline = false;

            // Uses the same file name as the capture in DemoLoadingOverlay, so this write replaces
            // that file.
            await CaptureAsync("50-loading-overlay-fade", async () =>
            {
                _admin.Section = AdminViewModel.AdminSection.Reports;
                _nav.GoToAdmin();
                await Task.Delay(150);
                _ = _admin.LoadReportsCommand.ExecuteAsync(null);
                await Task.Delay(300);
            });

            await CaptureAsync("60-admin-help-hints", async () =>
            {
                _admin.Section = AdminViewModel.AdminSection.Reports;
                _nav.GoToAdmin();
                await Task.Delay(700);
                // Uses the first hint icon found in the shell; if none is found, the tooltip part
                // is skipped.
                var firstHint = FindHintIcon(shell);
                if (firstHint is not null)
                {
                    firstHint.Focus();
                    ShowToolTip(firstHint, "Bugün günü için z-raporu üret. Kapanışı yapmak istediğinde bu adımı kullan.");
                    await Task.Delay(500);
                    HideToolTip(firstHint);
                }
            });

            // Outer capture with two captures nested inside it. Each inner capture writes its PNG
            // and its dialog is cancelled before the outer capture takes its own snapshot. A new
            // category row is always created, because CategoryId is a fresh Guid that no existing
            // category can have. Its DisplayOrder is the current count plus one, which puts it
            // last.
            await CaptureAsync("55-table-plan-selected", async () =>
            {
                var rich = new ProductDto(Guid.NewGuid(), Guid.NewGuid(), "demo-90001", "Latte Demet", 65.50m, "Sıcak İçecek", Description: "Espresso + sütlü", CategoryId: Guid.NewGuid());
                _menuRef.Add(rich);
                var category = _menuRef.Categories.FirstOrDefault(c => c.Id == rich.CategoryId);
                if (category is null)
                {
                    category = new MenuCategoryRow(rich.CategoryId!.Value, "Demo Kategori", Emoji: "Drink", DisplayOrder: _menuRef.Categories.Count + 1);
                    _menuRef.Categories.Add(category);
                }
                category.Products.Add(rich);
                await CaptureAsync("61-product-options-dialog", () =>
                {
                    _dialogs.PickProductOptionsAsync(rich, _menuRef);
                    return Task.CompletedTask;
                });
                if (_host.Dialogs.Any()) _host.CancelDialogCommand.Execute(_host.Dialogs.Last());

                await CaptureAsync("62-product-options-open-price", () =>
                {
                    // The `with` expression makes a copy with IsOpenPrice set, so the first
                    // product keeps its original value. As above, the call is not awaited, so the
                    // dialog is still open during the snapshot.
                    _dialogs.PickProductOptionsAsync(rich with { IsOpenPrice = true }, _menuRef);
                    return Task.CompletedTask;
                });
                if (_host.Dialogs.Any()) _host.CancelDialogCommand.Execute(_host.Dialogs.Last());
            });

            }
            catch (Exception ex)
            {
                // Any exception ends the rest of the tour. It is recorded and rethrown, so the
                // caller sees the failure; the captures already written stay in place.
                failures.Add($"[FATAL] {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
                throw;
            }
        }
        finally
        {
            // Exceptions from Dispose are swallowed so that the running flag is always reset.
            try { _admin.Dispose(); } catch { }
            _isRunning = false;
        }
    }

    /// <summary>
    /// Dialog service used for the desktop-mode message, the reservation confirmation and the
    /// product option dialogs.
    /// </summary>
    private readonly IDialogService _dialogs;

    /// <summary>
    /// Initializes the designer's view model, goes to the usage hub and then raises HomeRequested
    /// with the tour as sender. If nothing is subscribed to that event, nothing happens.
    /// </summary>
    private async Task GoToLayoutAndCapture(Galvotec.Pos.Desktop.ViewModels.Layout.LayoutDesignerViewModel layoutVm)
    {
        await layoutVm.InitializeAsync();
        _nav.GoToUsageHub();
        _host.HomeRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Shows a success message box so that it appears in the desktop-mode capture. The awaited
    /// completed task only makes the method fit the async signature.
    /// </summary>
    private async Task GoToDesktopMode(DesktopViewModel desktopVm)
    {
        _dialogs.ShowMessage("Geliştirici modu", "Desktop mode layout switch capture destekli.", success: true);
        await Task.CompletedTask;
    }

    /// <summary>
    /// Resets the layout first when its mode is not "stacked", then adds the usage-hub and
    /// layout-designer items if they are missing. Resetting first keeps the reset from removing
    /// items that were just added.
    /// </summary>
    private void EnsureStackedLayoutReady()
    {
        var mgr = App.Services!.GetRequiredService<Galvotec.Pos.Desktop.Services.Windows.WindowsManagerViewModel>();
        if (mgr.CurrentLayout.Mode != "stacked")
        {
            mgr.ResetLayoutAndPersist();
        }
        if (!mgr.Items.Any(i => i.Id == "usage-hub"))
        {
            mgr.AddItemAndPersist("usage-hub");
        }
        if (!mgr.Items.Any(i => i.Id == "layout-designer"))
        {
            mgr.AddItemAndPersist("layout-designer");
        }
    }

    /// <summary>
    /// Awaits the dialog call and then waits 500 ms; nothing in this method closes the dialog or
    /// captures it.
    /// </summary>
    private async Task DemoReleaseHosgeldiniz()
    {
        await _host.ShowDialogAsync(new MessageDialogViewModel(
            success: true,
            title: "Geliştirici",
            message: "Hoşgeldiniz etiketi hover protoypu — HoverableIcon Border mouse-enter tetiklediğinden popup pencere yakalanamaz. UI-Tree'den tooltip panelin kendisi görülüyor.",
            isRtl: _host.IsRtl));
        await Task.Delay(500);
    }

    /// <summary>
    /// Takes the same capture with the same delays as step "50" in RunAsync.
    /// </summary>
    private async Task DemoLoadingOverlay()
    {
        await CaptureAsync("50-loading-overlay-fade", async () =>
        {
            _admin.Section = AdminViewModel.AdminSection.Reports;
            _nav.GoToAdmin();
            await Task.Delay(150);
            _ = _admin.LoadReportsCommand.ExecuteAsync(null);
            await Task.Delay(300);
        });
    }

    /// <summary>
    /// Replaces the control's tooltip with a new styled ToolTip and opens it in code, so no mouse
    /// hover is needed. Any earlier ToolTip object is closed first. The 80 ms wait blocks the
    /// calling thread, and on the UI thread it stops rendering for that time. Closing and then
    /// reopening makes the popup open again after the new tooltip is assigned.
    /// </summary>
    private static void ShowToolTip(FrameworkElement control, string content)
    {
        var prev = control.ToolTip;
        control.ToolTip = new System.Windows.Controls.ToolTip
        {
            Content = content,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1B, 0x1B, 0x1B)),
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xFB, 0xE6)),
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF2, 0xC9, 0x4C)),
            Padding = new Thickness(8, 6, 8, 6),
        };
        if (prev is System.Windows.Controls.ToolTip prevTip)
        {
            prevTip.IsOpen = false;
        }
        ((System.Windows.Controls.ToolTip)control.ToolTip).IsOpen = false;
        System.Threading.Tasks.Task.Delay(80).GetAwaiter().GetResult();
        ((System.Windows.Controls.ToolTip)control.ToolTip).IsOpen = true;
    }

    /// <summary>
    /// Closes the tooltip only when it is a ToolTip object; the styled tooltip stays assigned to
    /// the control afterwards.
    /// </summary>
    private static void HideToolTip(FrameworkElement control)
    {
        if (control.ToolTip is System.Windows.Controls.ToolTip tt)
        {
            tt.IsOpen = false;
        }
    }

    /// <summary>
    /// Wraps a synchronous action as a completed task so that both overloads share one capture
    /// path.
    /// </summary>
    private Task CaptureAsync(
        string name,
        Action action,
        IReadOnlyDictionary<WindowStateBag, Rect>? contentRects = null)
        => CaptureAsync(name, () =>
        {
            action();
            return Task.CompletedTask;
        }, contentRects);

    private async Task CaptureAsync(
        string name,
        Func<Task> action,
        IReadOnlyDictionary<WindowStateBag, Rect>? contentRects = null)
    {
        // The 250 ms wait after the action gives layout and rendering time to finish before pixels
        // are read.
        await action();
        await Task.Delay(250);

        // Popup (IsOpen) controls render SEPARATE popup windows outside
        // the host tree. Find all open Popups and capture their Window
        // bounds too, then composite to a single image.
        var popups = _host.FindDescendants<Popup>().Where(p => p.IsOpen && p.Child is not null).ToList();

        var captures = new List<(BitmapSource Snap, double L, double T, double W, double H)>();
        // The main window snapshot comes first in the list, so it is drawn underneath every popup.
        var main = CaptureWindowExtended(_host);
        if (main.Snap is not null)
            captures.Add((main.Snap, main.L, main.T, main.W, main.H));

        foreach (var popup in popups)
        {
            // Any failure on one popup is swallowed, so that popup is left out and the others are
            // still captured.
            try
            {
                // Popup.Child is in its own PopupRoot window. Get its
                // bounds via root window HWND — there's no public API,
                // so we capture the popup's child element directly via
                // PresentationSource.
                var childSource = PresentationSource.FromVisual(popup.Child);
                // A child with no presentation source is not connected to a visible window and is
                // skipped.
                if (childSource is not null)
                {
                    var element = popup.Child as FrameworkElement;
                    if (element is not null)
                    {
                        // Measures and arranges the child at its current size. Arrange uses at
                        // least 1 × 1, so a child with zero size still gets a valid rectangle
                        // before RenderElement draws it at scale 1.0.
                        element.Measure(new Size(element.ActualWidth, element.ActualHeight));
                        element.Arrange(new Rect(new Point(0, 0), new Size(Math.Max(1, element.ActualWidth), Math.Max(1, element.ActualHeight))));
                        var rtb = PngExporter.RenderElement(element, 1.0);
                        if (rtb is not null)
                        {
                            // Popup images are placed at offset 0,0, which puts them at the
                            // top-left corner of the composite.
                            captures.Add((rtb, 0, 0, element.ActualWidth, element.ActualHeight));
                        }
                    }
                }
            }
            catch
            {
            }
        }

        // When neither the window nor any popup produced an image, nothing is written and no PNG
        // appears for this step.
        if (captures.Count == 0)
            return;

        // Composite: overlay each capture on a transparent background
        // matching main window's dimensions. Use combined visual.
        BitmapSource final;
        // With only one image there is nothing to combine, so it is used as it is.
        if (captures.Count == 1)
        {
            final = captures[0].Snap;
        }
        else
        {
            // Images are drawn in list order, so each popup covers the window underneath it.
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                foreach (var (snap, l, t, w, h) in captures)
                    dc.DrawImage(snap, new Rect(l, t, w, h));
            }
            // The canvas is as wide and tall as the furthest right and bottom edges of all images.
            // For example, a 1280 × 800 window at 0,0 and a 300 × 120 popup at 0,0 give a 1280 ×
            // 800 canvas at 96 DPI.
            var combined = new RenderTargetBitmap(
                (int)Math.Max(1, captures.Max(c => c.L + c.W)),
                (int)Math.Max(1, captures.Max(c => c.T + c.H)),
                96, 96, PixelFormats.Pbgra32);
            combined.Render(visual);
            // Freezing makes the bitmap read-only before it is encoded.
            combined.Freeze();
            final = combined;
        }

        if (contentRects is not null)
        {
            foreach (var host in _host.WindowsHosts)
            {
                // Serializes the host's current state and uses it as the key to find the rectangle
                // recorded earlier; hosts with no match, or with an empty or zero-size rectangle,
                // are skipped.
                var bag = _host.WindowsController.SerializeWindow(host);
                if (!contentRects.TryGetValue(bag, out var rect))
                    continue;
                if (rect.IsEmpty || rect.Width <= 0 || rect.Height <= 0)
                    continue;

                // Translate window-relative content rect → capture pixel space.
                var hostScreenX = (double)bag.X - main.L;
                // Converts the host's position to coordinates relative to the main capture. For
                // example, bag.X = 400, main.L = 100 and rect.X = 12 give hostScreenX = 300 and
                // pixelX = 312.
                var hostScreenY = (double)bag.Y - main.T;
                var pixelX = Math.Round(hostScreenX + rect.X);
                var pixelY = Math.Round(hostScreenY + rect.Y);
                var patch = CapturePatch(_host, pixelX, pixelY, rect.Width, rect.Height);
                if (patch is null)
                    continue;
                // Negative origins are raised to 0, and width and height are capped at the patch
                // size with a minimum of 1. For example, pixelX = -5 becomes 0.
                var clipped = new Int32Rect(
                    (int)Math.Max(0, Math.Round(pixelX)),
                    (int)Math.Max(0, Math.Round(pixelY)),
                    Math.Min(patch.PixelWidth, Math.Max(1, (int)Math.Round(rect.Width))),
                    Math.Min(patch.PixelHeight, Math.Max(1, (int)Math.Round(rect.Height))));
                if (clipped.Width <= 0 || clipped.Height <= 0)
                    continue;
                var clippedSnap = new CroppedBitmap(patch, clipped);
                // The dialog object is never shown; only its FileName and DefaultExt are used to
                // form "_window-" plus the host id plus ".png".
                var save = new SaveFileDialog
                {
                    Filter = "PNG (*.png)|*.png",
                    DefaultExt = ".png",
                    FileName = "_window-" + host.Id,
                    AddExtension = true,
                };
                // The path has no directory part, so the file is written in the process's current
                // working directory, replacing any file of the same name.
                await File.WriteAllBytesAsync(save.FileName + save.DefaultExt, PngExporter.RenderAsPng(clippedSnap));
            }
        }

        // As with the per-window crops, the dialog supplies only the name, so step "01-welcome" is
        // written as "01-welcome.png" in the current directory.
        var dlg = new SaveFileDialog
        {
            Filter = "PNG (*.png)|*.png",
            DefaultExt = ".png",
            FileName = name,
            AddExtension = true,
        };
        await File.WriteAllBytesAsync(dlg.FileName + dlg.DefaultExt, PngExporter.RenderAsPng(final));
    }
}
