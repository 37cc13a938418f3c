/*
 * Hosts the inventory screen and wires one shared InventoryContext into a fixed set of stock
 * sections, indexed by kind, and a setup wizard. The sections list holds only the entries the
 * current access menu marks visible, in menu order, and is built once. Later license changes only
 * re-apply each section's enabled, read-only and lock state. Selecting a section starts its
 * one-time grid load. Keyboard and text input go first to the selected section, and the page
 * handles Enter and F5 only when that section declines the key.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;

namespace Galvotec.Pos.Desktop.ViewModels.Inventory;

/// <summary>
/// Stoklar ekranı: yan tarafta alt alanlar (Stok durumu, Hızlı alım, Kalemler, Depolar,
/// Tedarikçiler, Reçete, Belgeler, Sayım, Raporlar), tam ekran çalışma yüzeyi.
/// </summary>
public sealed partial class InventoryViewModel : PageViewModel, ITextInputTarget
{
    private readonly ILicenseState _license;
    /// <summary>
    /// Holds every constructed section, visible or not, so lookups by kind also reach hidden
    /// sections; a repeated kind would overwrite the earlier entry.
    /// </summary>
    private readonly Dictionary<StockSectionKind, StockSection> _byKind = new();

    public InventoryViewModel(PageContext ctx, ILicenseState license, IMenuService menu) : base(ctx)
    {
        _license = license;
        Catalog = new StockCatalog(ctx) { LicenseOrDefault = license };
        // Access is passed as a lambda rather than a value, so each section reads the permissions
        // computed from the session and license at the moment it asks.
        var c = new InventoryContext(
            ctx,
            ct => RunAsync(ct),
            Catalog,
            () => Access,
            menu);
        foreach (var section in new StockSection[]
                 {
                     new StockLevelsSection(c),
                     new QuickPurchaseSection(c),
                     new StockItemsSection(c),
                     new WarehousesSection(c),
                     new SuppliersSection(c),
                     new RecipesSection(c),
                     new StockDocumentsSection(c),
                     new StockCountSection(c),
                     new StockReportsSection(c)
                 })
        {
            _byKind[section.Kind] = section;
        }

        // Every visible menu entry must have a section registered above, or the dictionary indexer
        // throws while the page is being built.
        Sections = Access.Menu()
            .Where(e => e.Visible)
            .Select(e => _byKind[e.Kind])
            .ToList();
        Wizard = new StockSetupWizard(c);
        // Any change of IsOpen refreshes the banner and button flags, and closing the wizard also
        // reloads the selected section so it can pick up data the wizard created.
        Wizard.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(StockSetupWizard.IsOpen))
            {
                CloseWizardRefresh();
            }
        };
        Wizard.OpenCardRequested = id => _ = OpenCardFromWizardAsync(id);
        // Adding the first item or removing the last one flips ShowSetupBanner and
        // ShowSetupButton, so both are re-announced on every catalog change.
        Catalog.Items.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(ShowSetupBanner));
            OnPropertyChanged(nameof(ShowSetupButton));
        };
        // Sections receive their initial access state before the license subscription begins, so a
        // later license event is a re-apply rather than the first one.
        ApplyAccess();
        license.PropertyChanged += OnLicenseChanged;
    }

    public override string Title => Strings.Stk_Title;

    public StockCatalog Catalog { get; }
    public StockSetupWizard Wizard { get; }

    /// <summary>Einrichtungs-Assistent nur mit dem Recht, Stammdaten-Definitionen zu bearbeiten.</summary>
    public bool CanSetupWizard => Access.CanEditDefinitions;

    /// <summary>Katalog geladen und ohne Kalem, Assistent nicht offen.</summary>
    public bool ShowSetupBanner =>
        CanSetupWizard && Catalog.IsLoaded && Catalog.Items.Count == 0 && !Wizard.IsOpen;

    /// <summary>Assistent-Knopf, solange weder Assistent noch Hinweis-Banner offen ist.</summary>
    public bool ShowSetupButton =>
        CanSetupWizard && !Wizard.IsOpen && !ShowSetupBanner;

    private void CloseWizardRefresh()
    {
        OnPropertyChanged(nameof(ShowSetupBanner));
        OnPropertyChanged(nameof(ShowSetupButton));
        if (!Wizard.IsOpen)
        {
            SelectedSection?.ReloadAsync();
        }
    }

    /// <summary>Schließt den Assistenten und öffnet die Karte des Kalems im Kalem-Abschnitt.</summary>
    internal async Task OpenCardFromWizardAsync(Guid itemId)
    {
        Wizard.CloseCommand.Execute(null);
        if (_byKind.TryGetValue(StockSectionKind.Items, out var section) && section is StockItemsSection items)
        {
            // Assigning the section runs OnSelectedSectionChanged, which starts its load, before
            // the card is opened.
            SelectedSection = items;
            await items.OpenCardAsync(itemId);
        }
    }

    /// <summary>
    /// A new StockAccess is built from the session and license on every read, and it is never
    /// cached.
    /// </summary>
    public StockAccess Access =>
        StockAccess.From(Ctx.Session, _license);

    public IReadOnlyList<StockSection> Sections { get; }

    public StockSectionKind? InitialSection { get; set; }

    public bool IsLocked => Access.Locked;

    public bool IsRestricted => _license.IsRestricted;

    public string LockText => Strings.Stk_LockedExplain;

    public bool CanPurchaseAssistant => Access.View;

    [RelayCommand]
    private Task OpenPurchaseAssistantAsync()
    {
        if (!CanPurchaseAssistant)
        {
            return Task.CompletedTask;
        }

        return Ctx.Navigator.ToPurchaseAssistantAsync();
    }

    private void OnLicenseChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these license properties affect section access, so other notifications skip the
        // re-apply and the lock and restriction notifications.
        if (e.PropertyName is nameof(ILicenseState.Modules) or nameof(ILicenseState.IsRestricted)
            or nameof(ILicenseState.IsOperational) or nameof(ILicenseState.CanAdvancedReport))
        {
            ApplyAccess();
            OnPropertyChanged(nameof(IsLocked));
            OnPropertyChanged(nameof(IsRestricted));
        }

        if (e.PropertyName == nameof(ILicenseState.RecipeCostLocked))
        {
            foreach (var recipes in Sections.OfType<RecipesSection>())
            {
                recipes.RefreshRecipeCostLock();
            }
        }
    }

    private void ApplyAccess()
    {
        foreach (var entry in Access.Menu())
        {
            if (_byKind.TryGetValue(entry.Kind, out var section))
            {
                section.Apply(entry);
            }
        }
    }

    /// <summary>
    /// Searches only the visible Sections, so asking for a hidden or missing section type throws
    /// from First.
    /// </summary>
    public T Section<T>() where T : StockSection => (T)Sections.First(s => s is T);

    /// <summary>
    /// Gesperrt ⇒ kein Abschnitt wird gewählt. Sonst der Startabschnitt (falls sichtbar) oder
    /// der erste erlaubte Abschnitt, dessen Raster dann geladen wird.
    /// </summary>
    public override async Task OnNavigatedToAsync()
    {
        if (IsLocked)
        {
            return;
        }

        // The requested start section is used only when it is visible. Otherwise the first enabled
        // section is chosen, and none is chosen when no section is enabled.
        var target = InitialSection is { } k && _byKind.TryGetValue(k, out var s) && Sections.Contains(s)
            ? s
            : Sections.FirstOrDefault(x => x.Enabled);
        SelectedSection = target;
        if (target is not null)
        {
            // Setting SelectedSection already started the load, and this call returns the same
            // shared in-flight task, so the page awaits that load rather than starting a second
            // one.
            await target.EnsureLoadedAsync();
        }
    }

    public void SelectSection(StockSectionKind kind)
    {
        if (_byKind.TryGetValue(kind, out var s) && Sections.Contains(s))
        {
            SelectedSection = s;
        }
    }

    public override void OnNavigatedFrom()
    {
        // Detaches from the license, which can outlive this page, so a later license change no
        // longer re-applies access here.
        _license.PropertyChanged -= OnLicenseChanged;
        base.OnNavigatedFrom();
    }

    [ObservableProperty] private StockSection? _selectedSection;

    partial void OnSelectedSectionChanged(StockSection? value)
    {
        if (value is not null && !IsLocked)
        {
            // The load is fire-and-forget here; a locked page never loads, even when a section is
            // selected.
            _ = value.EnsureLoadedAsync();
        }
    }

    [RelayCommand]
    private Task ReloadAsync() => SelectedSection?.ReloadAsync() ?? Task.CompletedTask;

    /// <summary>
    /// Tasten gehen zuerst an den gewählten Abschnitt; sonst führt Enter zurück zum Saal und
    /// F5 lädt das gewählte Raster neu.
    /// </summary>
    public override bool HandleShortcut(System.Windows.Input.Key key, System.Windows.Input.ModifierKeys modifiers)
    {
        // Any modifier key leaves the shortcut unhandled so that other handlers can receive it.
        if (modifiers != System.Windows.Input.ModifierKeys.None)
        {
            return false;
        }

        if (SelectedSection?.HandleKey(key) == true)
        {
            return true;
        }

        if (key == System.Windows.Input.Key.Enter)
        {
            // Navigation is started without awaiting, so the key counts as handled at once.
            Ctx.Navigator.ToFloorAsync();
            return true;
        }

        if (key == System.Windows.Input.Key.F5)
        {
            ReloadAsync();
            return true;
        }

        return false;
    }

    public bool HandleText(string text) => SelectedSection?.HandleText(text) == true;
}
