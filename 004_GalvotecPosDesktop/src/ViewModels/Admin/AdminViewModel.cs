using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.ViewModels.Promotions;
using System.Collections.Generic;
using System.Linq;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services.Setup;
using Galvotec.Pos.Desktop.Services.CustomerDisplay;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Update;
using System.Windows.Input;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>
/// Admin sekme kabuğu — sol grup gezinti + sağ bölüm.
///
/// Görünürlük sunucuyla aynı izinlerden gelir: yalnız izin verilen bölümler
/// sekmede çıkar. Erişimin asıl sahibi sunucudur — gösterme kullanıcı
/// kolaylığıdır.
/// </summary>
public sealed partial class AdminViewModel : PageViewModel
{
    private readonly ILicenseState _license;

    // Lisans durumu arayüze taşınır; asıl denetim sunucudadır.
    public ILicenseState License => _license;

    public AdminViewModel(PageContext ctx, ISettingsStore settings, IThemeService theme,
        ILicenseState license, Services.Sound.IOrderSoundService? sound = null,
        Services.Sound.ISoundSettingsStore? soundSettings = null, Services.Sound.ISoundLibrary? soundLibrary = null, Services.Licensing.IStorePurchaseFlow? store = null, Services.QrMenu.IQrMenuUiServices? qrUi = null,
        IUpdateNotice? updates = null, IRecoveryCodeStore? recovery = null,
        Services.Setup.IDocumentPrinter? printer = null,
        Services.CustomerDisplay.IDisplayMonitors? displayMonitors = null, Services.CustomerDisplay.ICustomerDisplayService? customerDisplay = null,
        IMenuBoardApi? menuBoard = null, Infrastructure.IShellLauncher? shell = null,
        Services.IMenuService? menu = null)
        : base(ctx)
    {
        _license = license;
        var session = ctx.Session;
        // Every section gets the same wrapper, so its background work goes through this page's
        // RunAsync.
        Task<bool> Allow(Func<System.Threading.CancellationToken, Task> w) =>
            RunAsync(w);

        var list = new List<AdminSection>();
        // Yayın 1 — menü (ürün + "Fiyat ve stok") ve seçenek grupları. UI,
        // MENU_DATA ile açılır; gizlemek verinin kendisine uygulanmasını
        // engellemez (API yetkiyi ayrıca denetler).
        if (session.Has(Permission.ManageMenu))
            list.Add(new MenuAdminSection(ctx, Allow) { License = license, MenuData = menu });
        if (session.Has(Permission.ManageMenu))
            list.Add(new ModifierGroupsAdminSection(ctx, Allow) { License = license });

        if (session.Has(Permission.ManageFloor)) list.Add(new FloorAdminSection(ctx, Allow) { License = license });
        if (session.Has(Permission.ManageSettings))
            list.Add(new ReservationAdminSection(ctx, Allow) { License = license });

        if (session.Has(Permission.ManageUsers)) list.Add(new UsersAdminSection(ctx, Allow) { License = license });
        if (session.Has(Permission.ManageSettings))
            list.Add(new DevicesAdminSection(ctx, Allow)
            {
                License = license,
                MenuBoard = session.Has(Permission.ManageMenu) ? menuBoard : null
            });
        if (session.Has(Permission.ManageSettings))
            list.Add(new ConnectionsAdminSection(ctx, Allow) { License = license, Recovery = recovery, Printer = printer });
        if (session.Has(Permission.ManageSettings))
            list.Add(new PrintersAdminSection(ctx, Allow) { License = license });
        if (session.Has(Permission.ManageSettings))
            list.Add(new CupLabelAdminSection(ctx, Allow) { License = license });
        // müşteri ekranı (2. monitör görsel yönlendirme) → DEVICE_MANAGE
        if (session.Has(Permission.ManageSettings) && displayMonitors != null)
            list.Add(new CustomerDisplayAdminSection(ctx, Allow, settings, displayMonitors, customerDisplay) { License = license });
        // The fiscal section is shown only to cashier users without device management; users who
        // have both do not get it.
        if (!session.Has(Permission.ManageSettings) && session.Has(Permission.TakePayment)) list.Add(new FiscalAdminSection(ctx, Allow) { License = license });
        // Delivery is shown with either permission; it is also the target of the Connections quick
        // link.
        if (session.Has(Permission.ManageSettings) || session.Has(Permission.ManageMenu)) list.Add(new DeliveryAdminSection(ctx, Allow) { License = license });
        if (session.Has(Permission.ManageMenu) && qrUi != null)
            list.Add(new QrMenuAdminSection(ctx, Allow, qrUi) { License = license });
        // Dijital menü panosu — yayınlanmış menüyü web sayfası olarak ayırır
        // (sunucu URL'i ile IP/DNS). Stand ekranı bu adrese bağlanır.
        if (session.Has(Permission.ManageMenu) && menuBoard != null)
            list.Add(new MenuBoardAdminSection(ctx, Allow, menuBoard, shell, null) { License = license });
        if (session.Has(Permission.ManageSettings)) list.Add(new CouriersAdminSection(ctx, Allow) { License = license });
        // Çok şube → BRANCH_MANAGE (sunucu ile aynı izin; şube yönetimi kapalıysa gizli)
        if (session.Has(Permission.BranchManage)) list.Add(new BranchAdminSection(ctx, Allow) { License = license });
        if (session.Has(Permission.ManageCustomers) || session.Has(Permission.ViewReports))
            list.Add(new CustomerAccountsAdminSection(ctx, Allow) { License = license });
        if (session.Has(Permission.ManageSettings))
            list.Add(new BlockedCallersAdminSection(ctx, Allow) { License = license });
        if (session.Has(Permission.ManageSettings))
            list.Add(new CashRegistersAdminSection(ctx, Allow) { License = license });
        // Yedekleme — tüm restoranın dosyası (otomatik + şimdi al + geri yükle/taşı)
        if (session.Has(Permission.ManageSettings))
            list.Add(new BackupAdminSection(ctx, Allow) { License = license, Recovery = recovery, Printer = printer });
        // İçe/dışa aktar (ürün CSV'si) — toplu kurulum aracı; MENU_DATA veya
        // IMPORT_RESTORE yoksa gizli kalır
        if (session.Has(Permission.ManageMenu) || session.Has(Permission.ManageSettings))
            list.Add(new ImportAdminSection(ctx, Allow) { License = license });
        // Kampanya vitrini
        if (session.Has(Permission.ManageCampaigns) || session.Has(Permission.TakePayment))
            list.Add(new PromotionsAdminSection(ctx, Allow) { License = license });

        // Settings are always added, with no permission check.
        list.Add(new SettingsAdminSection(ctx, Allow, settings, theme) { License = license });
        // Sound settings appear only when all three sound services are supplied, whatever the
        // user's permissions.
        if (sound != null && soundSettings != null && soundLibrary != null)
            list.Add(new SoundSettingsViewModel(ctx, Allow, sound, soundSettings, soundLibrary) { License = license });
        if (session.Has(Permission.ManageSettings))
            list.Add(new UpdateAdminSection(ctx, Allow, updates) { License = license });
        if (session.Has(Permission.ManageSettings))
            list.Add(new OwnerAppAdminSection(ctx, Allow) { License = license });
        if (session.Has(Permission.ManageSettings))
            list.Add(new SupportAdminSection(ctx, Allow) { License = license });
        if (session.Has(Permission.ManageSettings) && store != null)
            list.Add(new ModulesAdminSection(ctx, Allow, store) { License = license });
        // Özellikler & lisans — her zaman, izin gerektirmez.
        list.Add(new LicenseAdminSection(ctx, Allow) { License = license, Store = store });
        // Sekme sırası tek doğruluk kaynağı: AdminNavigation.Arrange.
        list = AdminNavigation.Arrange(list);
        Sections = list;
        // Groups are built from the list after Arrange, so group order follows the first section
        // of each group in the arranged order.
        Groups = list
            .GroupBy(x => x.Group)
            .Select(g => new AdminNavGroup(this, g.Key, g.ToList()))
            .ToList();
        // The Connections console offers its three sub-areas as quick links
        // that just hop to those sections.
        foreach (var conn in list.OfType<ConnectionsAdminSection>())
            conn.OpenSection = key => SelectedSection = key switch
            {
                "printers"          => (AdminSection?)list.OfType<PrintersAdminSection>().FirstOrDefault(),
                "delivery-settings" => list.OfType<DeliveryAdminSection>().FirstOrDefault(),
                "modules"           => list.OfType<ModulesAdminSection>().FirstOrDefault(),
                _                   => null
            } ?? SelectedSection;

        _license.PropertyChanged += OnLicenseChanged;
    }

    /// <summary>
    /// Other licence property changes are ignored, so sections are not refreshed for fields that do
    /// not affect gating.
    /// </summary>
    private void OnLicenseChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Yalnız yetki/gating alanları değiştiğinde her bölüme lisans
        // değişikliği bildirilir.
        if (e.PropertyName is nameof(ILicenseState.CanManage) or nameof(ILicenseState.IsRestricted)
            or nameof(ILicenseState.IsOperational) or nameof(ILicenseState.Modules) or nameof(ILicenseState.IsFreePlan))
            foreach (var section in Sections)
                section.RaiseLicenseChanged();
    }

    public override void OnNavigatedFrom()
    {
        // The licence object outlives this page, so the handler is removed here to stop it keeping
        // this view model alive and notifying sections that are gone.
        _license.PropertyChanged -= OnLicenseChanged;
        base.OnNavigatedFrom();
    }

    public override string Title => Strings.Admin_Title;

    // Tüm erişimli bölümler ve onların grupları.
    public IReadOnlyList<AdminSection> Sections { get; }
    public IReadOnlyList<AdminNavGroup> Groups { get; }

    // Aynı anda en fazla bir grup açık (akordeon) — ana menünün grup kuralıyla aynı.
    internal void ToggleGroup(AdminNavGroup group)
    {
        var open = !group.IsExpanded;
        // Clicking an open group closes every group; clicking a closed one opens it and closes all
        // others, so at most one group is ever expanded.
        foreach (var g in Groups) g.IsExpanded = open && ReferenceEquals(g, group);
    }

    // Ekran açılırken yalnız ilk bölümü yükle (diğerleri sekmeye basınca yüklenir).
    public override async Task OnNavigatedToAsync()
    {
        // An empty section list leaves nothing selected and loads nothing.
        SelectedSection = Sections.FirstOrDefault();
        if (SelectedSection is not null) await SelectedSection.EnsureLoadedAsync();
    }

    // --- Menü: tek geçişli tam ekran akışı için gezinti paneli daralır
    //           (yalnız Menü sekmesindeyken + manuel topbar ⇄ ok) ---
    [ObservableProperty] private AdminSection? _selectedSection;
    private bool _navExpanded;

    /// <summary>
    /// The panel is compact only on the Menu section, and only until the user expands it by hand.
    /// </summary>
    public bool CompactNav => SelectedSection is MenuAdminSection && !_navExpanded;
    public bool FullNav => !CompactNav;

    [RelayCommand]
    private void ExpandNav() { _navExpanded = true; OnPropertyChanged(nameof(CompactNav)); OnPropertyChanged(nameof(FullNav)); }

    [RelayCommand]
    private void OpenNavGroup(AdminNavGroup? group)
    {
        var first = group?.Items.FirstOrDefault();
        // An empty or null group changes nothing; otherwise its first section is selected and its
        // group opens through the selection handler.
        if (first is not null) SelectedSection = first;
    }

    // Konfigüratör tam ekranı PageHost'un üzerine tüm pencereyi kaplayan
    // katman olarak konur (ana menüdeki overlay deseni) — sayfa gövdesi
    // içinde kalsaydı topbar'daki gezinti penceresi üzerini örtüyordu.
    // null → alttaki sayfa normal çizilir.
    public override object? FullScreenOverlay =>
        SelectedSection is MenuAdminSection { Editing: not null } m ? m.Card : null;

    private MenuAdminSection? _hookedMenu;

    private void HookMenuCard(AdminSection? value)
    {
        // The handler is attached once per MenuAdminSection instance; reselecting the same section
        // must not stack duplicate subscriptions. The lambda is never detached, so it lives as
        // long as the section does.
        if (value is MenuAdminSection m && !ReferenceEquals(m, _hookedMenu))
        {
            _hookedMenu = m;
            // Only changes to Editing matter here, since FullScreenOverlay depends on the selected
            // section and its Editing value.
            m.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(MenuAdminSection.Editing))
                    OnPropertyChanged(nameof(FullScreenOverlay));
            };
        }
        // Raised on every selection change, because leaving the Menu section must drop the overlay
        // even when no hook was added.
        OnPropertyChanged(nameof(FullScreenOverlay));
    }

    // ESC: önce tam ekran konfigüratörü kapat; değilse Floor'a dön.
    public override bool HandleShortcut(Key key, ModifierKeys modifiers)
    {
        // Escape with any modifier held is not handled, so Shift+Escape and similar still reach
        // other handlers.
        if (key == Key.Escape && modifiers == ModifierKeys.None &&
            SelectedSection is MenuAdminSection mm && mm.Editing != null)
        {
            // When the editor is open, Escape only cancels the edit and stays on this screen; a
            // second Escape then goes to the floor.
            mm.CancelEditCommand.Execute(null);
            return true;
        }
        if (key == Key.Escape && modifiers == ModifierKeys.None)
        {
            // Navigation is started without awaiting so the key handler can return at once and
            // report the key as handled.
            _ = Ctx.Navigator.ToFloorAsync();
            return true;
        }
        return false;
    }

    // Seçim değeri tek doğruluk kaynağı; zengin gruplar bunu yansıtır.
    partial void OnSelectedSectionChanged(AdminSection? value)
    {
        HookMenuCard(value);
        // Each new selection starts with the compact panel again; ExpandNav only holds until the
        // next section is picked.
        _navExpanded = false;
        OnPropertyChanged(nameof(CompactNav));
        OnPropertyChanged(nameof(FullNav));
        // Seçili bölümün grubu açılır, diğerleri kapanır.
        foreach (var g in Groups)
        {
            // A null selection leaves every group's expansion as it was; only a real selection
            // forces its own group open and the rest shut.
            if (value is not null && g.Items.Contains(value)) g.IsExpanded = true;
            else if (value is not null) g.IsExpanded = false;
            g.RaiseSelection();
        }
        // The returned task is not awaited, so selection handling does not wait for the section's
        // own work.
        value?.OnSelectedAsync();
    }
}
