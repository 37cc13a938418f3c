/*
 * Edits modifier groups on an admin screen. It loads groups, products and categories from the API,
 * copies the selected group into editable text fields and rows, validates them into a request on
 * save, and reloads afterwards. The selection rule is held twice: as raw MinSelect/MaxSelect text
 * and as a required flag plus a count mode. The _syncing flag keeps each side's change handlers
 * from writing back into the other while one side is being updated. A preview list and rule text
 * are rebuilt whenever the fields or rows change. A separate picker builds product rows grouped by
 * category and sends the checked product ids to link them to the selected group.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Seçenek gruplarını, seçeneklerini ve ürün bağlantılarını yönetir.</summary>
public sealed partial class ModifierGroupsAdminSection : AdminSection
{
    /// <summary>
    /// Refilled on each load, sorted by SortOrder; the selection is always taken from this list.
    /// </summary>
    public ObservableCollection<ModifierGroupDto> Groups { get; } = new();
    /// <summary>
    /// Editable rows for the group being edited, rebuilt from the selection or a template; HookRows
    /// subscribes to them so that edits refresh the preview.
    /// </summary>
    public ObservableCollection<ModifierEditRow> Modifiers { get; } = new();

    public IReadOnlyList<EnumOption<ModifierKind>> Kinds { get; } =
    [
        new(ModifierKind.Extra, Strings.Mod_Extra),
        new(ModifierKind.Remove, Strings.Mod_Remove),
        new(ModifierKind.Option, Strings.Mod_Option),
    ];

    /// <summary>
    /// A non-null value is copied into the editor by OnSelectedChanged; null, as set by New, leaves
    /// the fields for the caller to reset.
    /// </summary>
    [ObservableProperty] private ModifierGroupDto? _selected;
    /// <summary>
    /// While true, saving sends a null id, so the group is created rather than updated.
    /// </summary>
    [ObservableProperty] private bool _isNew;

    [ObservableProperty] private string _groupName = string.Empty;
    /// <summary>
    /// Kept as text because it is bound to an input; it is parsed in BuildRequest and during
    /// syncing, where unparseable text counts as 0.
    /// </summary>
    [ObservableProperty] private string _minSelect = "0";
    [ObservableProperty] private string _maxSelect = "0";
    [ObservableProperty] private bool _isActive = true;

    /// <summary>
    /// Set while code writes the raw or the friendly fields, so that their change handlers don't
    /// feed back into each other.
    /// </summary>
    private bool _syncing;

    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _isRequired;
    [ObservableProperty] private bool _showCustomRange;
    [ObservableProperty] private bool _pickerOpen;

    /// <summary>
    /// Used for linked counts and for building the picker; replaced by LoadProductsAsync.
    /// </summary>
    private IReadOnlyList<ProductDto> _products = Array.Empty<ProductDto>();

    private IReadOnlyList<CategoryDto> _categories = Array.Empty<CategoryDto>();

    public ObservableCollection<OptionPreviewItem> PreviewItems { get; } = new();

    public ObservableCollection<OptionProductRow> ProductRows { get; } = new();

    /// <summary>
    /// Friendly form of MaxSelect: Single means 1, Multi means 0 (no upper limit) and UpTo means
    /// the value of UpToText.
    /// </summary>
    [ObservableProperty] private OptionCountMode _countMode = OptionCountMode.Multi;

    /// <summary>
    /// Upper limit in UpTo mode; ApplyFriendly uses "2" when this is not a positive integer.
    /// </summary>
    [ObservableProperty] private string _upToText = "2";

    [ObservableProperty] private string _productSearch = string.Empty;

    public ModifierGroupsAdminSection(PageContext ctx, Func<Func<CancellationToken, Task>, Task<bool>> run)
        : base(Strings.Mgr_Title, "\uE71D", ctx, run)
    {
    }

    /// <summary>
    /// Max 0 means there is no upper limit. For example (0,0) gives the optional text, (2,0) gives
    /// at least 2, and (1,3) gives the range 1 to 3.
    /// </summary>
    public static string RangeText(int min, int max)
    {
        if (min == 0 && max == 0) return Strings.Mgr_Optional;
        if (max == 0) return string.Format(Strings.Mgr_AtLeast, min);
        return string.Format(Strings.Mgr_Range, min, max);
    }

    protected override async Task LoadAsync(CancellationToken ct)
    {
        // The id is kept so that a reload reselects the same group if it still exists; otherwise
        // the first group is selected, or null when there are none.
        var keepId = Selected?.Id;

        var all = await Ctx.Api.GetModifierGroupsAsync(ct);
        // Products are reloaded in the same pass, so the linked counts match the fresh groups.
        await LoadProductsAsync(ct);

        Groups.Clear();
        foreach (var g in all.OrderBy(g => g.SortOrder)) Groups.Add(g);

        // Changing the selection here makes OnSelectedChanged refill the editor from the loaded
        // group.
        Selected = Groups.FirstOrDefault(g => keepId is not null && g.Id == keepId) ?? Groups.FirstOrDefault();
        RaiseEasy();
    }

    [RelayCommand]
    private void New()
    {
        // OnSelectedChanged returns early on null, so every editor field is reset explicitly
        // below.
        Selected = null;
        IsNew = true;
        GroupName = string.Empty;
        MinSelect = MaxSelect = "0";
        IsActive = true;
        Modifiers.Clear();
        // One blank row gives the user somewhere to type; blank rows are skipped when the request
        // is built.
        Modifiers.Add(new ModifierEditRow(null, string.Empty, ModifierKind.Extra, "0", true));
        SyncFriendly();
    }

    [RelayCommand]
    private void AddModifier() =>
        Modifiers.Add(new ModifierEditRow(null, string.Empty, ModifierKind.Extra, "0", true));

    [RelayCommand]
    private void RemoveModifier(ModifierEditRow? row)
    {
        if (row is not null) Modifiers.Remove(row);
    }

    /// Boş adlı satırlar atlanır; kalan her satırda geçerli bir fiyat zorunludur.
    internal ModifierGroupRequest? BuildRequest(out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(GroupName))
        {
            error = Strings.Stk_NameRequired;
            return null;
        }

        // Both bounds must be integers from 0 to 50. Min must not exceed max only when max is
        // nonzero: min 3 with max 0 passes, but min 3 with max 2 fails.
        if (!int.TryParse(MinSelect, out var min) || !int.TryParse(MaxSelect, out var max)
            || min is < 0 or > 50 || max is < 0 or > 50)
        {
            error = Strings.Mgr_RangeInvalid;
            return null;
        }

        if (max != 0 && min > max)
        {
            error = Strings.Mgr_RangeInvalid;
            return null;
        }

        var rows = new List<ModifierRequest>();
        var order = 0;
        // Rows with blank names are dropped, and SortOrder counts only the kept rows, so rows A,
        // blank, B get 0 and 1.
        foreach (var m in Modifiers.Where(m => !string.IsNullOrWhiteSpace(m.Name)))
        {
            if (!Money.TryParse(m.Price, out var delta))
            {
                error = string.Format(Strings.Mgr_PriceInvalid, m.Name.Trim());
                return null;
            }

            // A Remove row always gets PriceDelta 0, but its typed price must still parse.
            rows.Add(new ModifierRequest
            {
                Id = m.Id,
                Name = m.Name.Trim(),
                Kind = m.Kind,
                PriceDelta = m.Kind == ModifierKind.Remove ? 0 : delta,
                SortOrder = order++,
                IsActive = m.IsActive,
            });
        }

        if (rows.Count == 0)
        {
            error = Strings.Mgr_ModifiersRequired;
            return null;
        }

        // Min cannot exceed the number of active modifiers, because the rule could not be met; min
        // 2 with one active row fails.
        if (min > rows.Count(m => m.IsActive))
        {
            error = Strings.Mgr_RangeInvalid;
            return null;
        }

        // An existing group keeps its sort order; a new group, with no selection, is placed after
        // the current groups by using Groups.Count.
        return new ModifierGroupRequest
        {
            Name = GroupName.Trim(),
            MinSelect = min,
            MaxSelect = max,
            SortOrder = Selected?.SortOrder ?? Groups.Count,
            IsActive = IsActive,
            Modifiers = rows,
        };
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Without write permission only a message is shown, and nothing is validated or sent.
        if (!CanWrite) { Message = Strings.Lic_ReadOnly; return; }

        var request = BuildRequest(out var error);
        if (request is null) { Error = error; return; }

        ModifierGroupDto? saved = null;
        var id = IsNew ? null : Selected?.Id;

        // If Run reports false, the method stops here and the editor keeps its current contents.
        if (!await Run(async ct => saved = await Ctx.Api.SaveModifierGroupAsync(id, request, ct)))
            return;

        await Run(LoadAsync);
        // The group returned by the API is selected, so a newly created group becomes the
        // selection and OnSelectedChanged clears IsNew.
        Selected = Groups.FirstOrDefault(g => g.Id == saved?.Id);

        Saved();
        Error = null;
    }

    public IReadOnlyList<ModifierTemplate> Templates => ModifierTemplates.All;

    /// <summary>
    /// True only after loading, with no groups and no new group being drafted; ShowEditor is its
    /// inverse.
    /// </summary>
    public bool IsEmpty => IsLoaded && Groups.Count == 0 && !IsNew;

    public bool ShowEditor => !IsEmpty;

    /// <summary>
    /// These work as radio bindings: setting true picks the mode, and setting false is ignored
    /// because another option's true replaces it.
    /// </summary>
    public bool IsSingle
    {
        get => CountMode == OptionCountMode.Single;
        set { if (value) CountMode = OptionCountMode.Single; }
    }

    public bool IsMulti
    {
        get => CountMode == OptionCountMode.Multi;
        set { if (value) CountMode = OptionCountMode.Multi; }
    }

    public bool IsUpTo
    {
        get => CountMode == OptionCountMode.UpTo;
        set { if (value) CountMode = OptionCountMode.UpTo; }
    }

    public bool IsOptional
    {
        get => !IsRequired;
        set => IsRequired = !value;
    }

    /// <summary>
    /// Counts the products whose ModifierGroupIds contain the selected group's id; 0 when nothing
    /// is selected.
    /// </summary>
    public int LinkedCount
    {
        get
        {
            var group = Selected;
            if (group is null) return 0;
            return _products.Count(p => p.ModifierGroupIds.Contains(group.Id));
        }
    }

    public string LinkedText
    {
        get
        {
            var group = Selected;
            if (group is null) return "Önce grubu kaydedin, sonra ürünleri seçin.";
            if (LinkedCount == 0) return "Henüz hiçbir ürüne bağlı değil.";

            // At most six names are listed, and an ellipsis is added when more are linked; 8 links
            // show six names plus the ellipsis.
            var names = _products
                .Where(p => p.ModifierGroupIds.Contains(group.Id))
                .Take(6)
                .Select(p => p.Name);
            return string.Format("{0} ürün", LinkedCount) + ": " + string.Join(", ", names)
                + (LinkedCount > 6 ? " …" : string.Empty);
        }
    }

    /// <summary>
    /// Counts only product rows that are checked, not category headers.
    /// </summary>
    public int PickedCount => ProductRows.Count(r => !r.IsCategory && r.IsChecked);

    public string PickedText => string.Format("{0} ürün", PickedCount);

    public string PreviewTitle => string.IsNullOrWhiteSpace(GroupName) ? "Yeni seçenek grubu" : GroupName.Trim();

    public string PreviewRule
    {
        get
        {
            _ = int.TryParse(MinSelect, out var min);
            _ = int.TryParse(MaxSelect, out var max);

            // Max decides the wording first; min is used only when there is no upper limit. Min 2
            // with max 3 reads as required, at most 3; min 2 with max 0 reads as required, at
            // least 2.
            var count = max == 1 ? "1 seçin"
                : max > 1 ? string.Format("en çok {0} seçin", max)
                : min > 1 ? string.Format("en az {0} seçin", min)
                : "istediğiniz kadar seçin";
            return (min > 0 ? "zorunlu" : "isteğe bağlı") + " · " + count;
        }
    }

    /// <summary>
    /// ApplyTemplate sets this false and then true, so the view sees a change even when it was
    /// already true.
    /// </summary>
    [ObservableProperty] private bool _focusName;

    [RelayCommand]
    private void ApplyTemplate(ModifierTemplate? template)
    {
        if (template is null) return;

        // New clears the editor before the template's values are applied.
        New();

        var name = template.Name;
        // Adds a counter until the name is unused, compared case-insensitively: if "X" exists the
        // name becomes "X 2", and if that exists too, "X 3".
        for (var i = 2; Groups.Any(g => string.Equals(g.Name, name, StringComparison.CurrentCultureIgnoreCase)); i++)
            name = $"{template.Name} {i}";
        GroupName = name;

        // _syncing silences the min/max handlers; SyncFriendly below derives the friendly fields
        // once from both values.
        _syncing = true;
        MinSelect = template.MinSelect.ToString(Money.Turkish);
        MaxSelect = template.MaxSelect.ToString(Money.Turkish);
        _syncing = false;

        Modifiers.Clear();
        // Prices are formatted the same way as rows loaded from a saved group.
        foreach (var item in template.Items)
            Modifiers.Add(new ModifierEditRow(
                null,
                item.Name,
                item.Kind,
                item.PriceDelta.ToString("0.##", Money.Turkish),
                true));

        SyncFriendly();

        FocusName = false;
        FocusName = true;
    }

    [RelayCommand]
    private async Task DeactivateAsync()
    {
        var group = Selected;
        if (group is null) return;

        if (!CanWrite) { Error = Strings.Lic_ReadOnly; return; }

        if (!await Ctx.Dialogs.ConfirmAsync(
                "Grubu kapat",
                $"\"{group.Name}\" kapatılsın mı? Satışta artık sorulmaz; geçmiş adisyonlar etkilenmez.",
                "Grubu kapat", "Vazgeç", danger: true))
        {
            return;
        }

        // Deactivation is a normal save with IsActive off, so it sends the current editor contents
        // and runs the same validation.
        IsActive = false;
        await SaveCommand.ExecuteAsync(null);

        // Save reports validation failure through Error, and a successful save reloads the groups
        // so the selection is a fresh inactive instance; the success message needs both.
        if (Error is null && Selected is { IsActive: false } current && !ReferenceEquals(current, group))
            Message = string.Format("\"{0}\" kapatıldı.", group.Name);
    }

    [RelayCommand]
    private void OpenPicker()
    {
        Error = null;
        var group = Selected;
        // Links need the id of a saved group, so unsaved or new groups are refused.
        if (group is null || IsNew) { Error = "Önce grubu kaydedin, sonra ürünleri seçin."; return; }

        ProductRows.Clear();
        foreach (var category in _categories)
        {
            // Inactive products are listed only when they are already linked, so an existing link
            // stays visible and can be kept or cleared.
            var inCat = _products
                .Where(p => p.CategoryId == category.Id
                         && (p.IsActive || p.ModifierGroupIds.Contains(group.Id)))
                .OrderBy(p => p.SortOrder).ThenBy(p => p.Name)
                .ToList();
            // Categories without eligible products get no header row.
            if (inCat.Count == 0) continue;

            // A header starts checked only when all of its listed products are already linked;
            // headers have no product id and no callback.
            ProductRows.Add(new OptionProductRow(
                null, category.Id, category.Name, true,
                inCat.All(p => p.ModifierGroupIds.Contains(group.Id)), null));
            foreach (var p in inCat)
                ProductRows.Add(new OptionProductRow(
                    p.Id, category.Id, p.Name, false,
                    p.ModifierGroupIds.Contains(group.Id), PickChanged));
        }

        ProductSearch = string.Empty;
        PickerOpen = true;
        // Refreshes the picked count for the newly built rows.
        PickChanged();
    }

    private void PickChanged()
    {
        OnPropertyChanged(nameof(PickedText));
    }

    [RelayCommand]
    private void ToggleCategory(OptionProductRow? header)
    {
        if (header is null || !header.IsCategory) return;
        var on = header.IsChecked;
        // Only the visible products of the category follow the header, so an active search narrows
        // what a toggle changes.
        foreach (var row in ProductRows.Where(r => !r.IsCategory && r.CategoryId == header.CategoryId && r.IsVisible))
            row.IsChecked = on;
    }

    [RelayCommand]
    private void ClosePicker()
    {
        PickerOpen = false;
    }

    [RelayCommand]
    private async Task SaveLinksAsync()
    {
        var group = Selected;
        if (group is null) return;

        if (!CanWrite) { Error = Strings.Lic_ReadOnly; return; }

        // Headers have a null ProductId and are excluded; checked rows hidden by the search are
        // still sent.
        var ids = ProductRows.Where(r => r.ProductId is not null && r.IsChecked).Select(r => r.ProductId!.Value).ToList();

        ModifierGroupProductsResultDto? result = null;
        if (!await Run(async ct => result = await Ctx.Api.SetModifierGroupProductsAsync(
                group.Id, new ModifierGroupProductsRequest { ProductIds = ids }, ct)))
            return;

        if (result is null) return;

        // Only products are reloaded, since linking changes their ModifierGroupIds; the group list
        // stays as it is.
        await Run(LoadProductsAsync);
        PickerOpen = false;

        RaiseEasy();
        Message = $"\"{group.Name}\" {result.Total} ürüne bağlandı.";
    }

    /// <summary>
    /// Null is ignored so that New can clear the selection without wiping the fields it sets
    /// itself.
    /// </summary>
    partial void OnSelectedChanged(ModifierGroupDto? value)
    {
        if (value is null) return;

        IsNew = false;
        GroupName = value.Name;
        MinSelect = value.MinSelect.ToString(Money.Turkish);
        MaxSelect = value.MaxSelect.ToString(Money.Turkish);
        IsActive = value.IsActive;

        Modifiers.Clear();
        foreach (var m in value.Modifiers.OrderBy(m => m.SortOrder))
            Modifiers.Add(new ModifierEditRow(m.Id, m.Name, m.Kind, m.PriceDelta.ToString("0.##", Money.Turkish), m.IsActive));

        SyncFriendly();
    }

    partial void OnIsNewChanged(bool value) => RaiseEasy();
    partial void OnGroupNameChanged(string value) => OnPropertyChanged(nameof(PreviewTitle));

    /// <summary>
    /// Typing raw bounds updates the friendly controls without writing back to the bounds, then
    /// refreshes the preview.
    /// </summary>
    partial void OnMinSelectChanged(string value) { if (!_syncing) { SyncFriendlyQuiet(); RaisePreview(); } }
    partial void OnMaxSelectChanged(string value) { if (!_syncing) { SyncFriendlyQuiet(); RaisePreview(); } }

    /// <summary>
    /// A friendly change rewrites the raw bounds through ApplyFriendly, which does nothing while
    /// _syncing is set.
    /// </summary>
    partial void OnIsRequiredChanged(bool value)
    {
        OnPropertyChanged(nameof(IsOptional));
        ApplyFriendly();
    }

    partial void OnCountModeChanged(OptionCountMode value)
    {
        OnPropertyChanged(nameof(IsSingle));
        OnPropertyChanged(nameof(IsMulti));
        OnPropertyChanged(nameof(IsUpTo));
        ApplyFriendly();
    }

    partial void OnUpToTextChanged(string value)
    {
        // The text affects max only in UpTo mode.
        if (CountMode == OptionCountMode.UpTo) ApplyFriendly();
    }

    /// <summary>
    /// Full sync after a group or template is loaded: it also closes the picker, sets
    /// ShowCustomRange, rehooks rows and raises the dependent properties.
    /// </summary>
    private void SyncFriendly()
    {
        _syncing = true;
        try
        {
            _ = int.TryParse(MinSelect, out var min);
            _ = int.TryParse(MaxSelect, out var max);

            IsRequired = min > 0;
            // Max 1 maps to Single, 0 to Multi and anything else to UpTo; UpToText changes only
            // when max is above 1.
            CountMode = max == 1 ? OptionCountMode.Single : max == 0 ? OptionCountMode.Multi : OptionCountMode.UpTo;
            if (max > 1) UpToText = max.ToString(Money.Turkish);

            // Set when min is above 1, a value the required toggle alone does not show.
            ShowCustomRange = min > 1;
            PickerOpen = false;
        }
        finally
        {
            _syncing = false;
        }

        HookRows();

        RaisePreview();
        RaiseEasy();

        OnPropertyChanged(nameof(IsSingle));
        OnPropertyChanged(nameof(IsMulti));
        OnPropertyChanged(nameof(IsUpTo));
        OnPropertyChanged(nameof(IsOptional));
    }

    /// <summary>
    /// Turns the friendly choices into raw bounds. For example, required with UpTo "4" and min "0"
    /// gives max "4" and min "1"; optional gives min "0"; required with Single forces min "1" even
    /// if it was 3.
    /// </summary>
    private void ApplyFriendly()
    {
        if (_syncing) return;

        _syncing = true;
        try
        {
            _ = int.TryParse(MinSelect, out var min);

            MaxSelect = CountMode switch
            {
                OptionCountMode.Single => "1",
                OptionCountMode.Multi => "0",
                _ => int.TryParse(UpToText, out var upTo) && upTo > 0 ? upTo.ToString(Money.Turkish) : "2",
            };
            MinSelect = IsRequired ? Math.Max(1, min).ToString(Money.Turkish) : "0";
            if (IsRequired && CountMode == OptionCountMode.Single) MinSelect = "1";
        }
        finally
        {
            _syncing = false;
        }

        RaisePreview();
    }

    private void OnModifiersChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Added rows are subscribed so that edits inside a row refresh the preview; removing the
        // handler first keeps a single subscription.
        foreach (var row in e.NewItems?.OfType<ModifierEditRow>() ?? Enumerable.Empty<ModifierEditRow>())
        {
            row.PropertyChanged -= OnModifierChanged;
            row.PropertyChanged += OnModifierChanged;
        }

        RaisePreview();
    }

    private void OnModifierChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => RaisePreview();

    /// <summary>
    /// Lists active rows with names; a price appears only for a non-Remove row whose parsed delta
    /// is nonzero, prefixed with "+" when positive.
    /// </summary>
    private void RaisePreview()
    {
        PreviewItems.Clear();
        foreach (var m in Modifiers.Where(m => m.IsActive && !string.IsNullOrWhiteSpace(m.Name)))
        {
            string? price = null;
            if (m.Kind != ModifierKind.Remove && Money.TryParse(m.Price, out var delta) && delta != 0)
                price = (delta > 0 ? "+" : string.Empty) + Money.Format(delta, "TRY");

            PreviewItems.Add(new OptionPreviewItem(m.Name.Trim(), price, m.Kind == ModifierKind.Remove));
        }

        OnPropertyChanged(nameof(PreviewTitle));
        OnPropertyChanged(nameof(PreviewRule));
    }

    /// <summary>
    /// Raises the computed properties that depend on the loaded state, the groups and the product
    /// links.
    /// </summary>
    internal void RaiseEasy()
    {
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(ShowEditor));
        OnPropertyChanged(nameof(LinkedCount));
        OnPropertyChanged(nameof(LinkedText));
    }

    private async Task LoadProductsAsync(CancellationToken ct)
    {
        _products = await Ctx.Api.GetProductsAsync(ct);
        var cats = await Ctx.Api.GetCategoriesAsync(ct);
        // Categories are sorted here because their order drives the picker's sections.
        _categories = cats.OrderBy(c => c.SortOrder).ToList();
    }

    /// <summary>
    /// Same mapping as SyncFriendly, but it does not close the picker, rehook rows or raise
    /// properties.
    /// </summary>
    private void SyncFriendlyQuiet()
    {
        _syncing = true;
        try
        {
            _ = int.TryParse(MinSelect, out var min);
            _ = int.TryParse(MaxSelect, out var max);

            IsRequired = min > 0;
            CountMode = max == 1 ? OptionCountMode.Single : max == 0 ? OptionCountMode.Multi : OptionCountMode.UpTo;
            if (max > 1) UpToText = max.ToString(Money.Turkish);
        }
        finally
        {
            _syncing = false;
        }
    }

    private void HookRows()
    {
        // Removing each handler before adding it keeps repeated calls from stacking subscriptions.
        Modifiers.CollectionChanged -= OnModifiersChanged;
        Modifiers.CollectionChanged += OnModifiersChanged;
        foreach (var m in Modifiers)
        {
            m.PropertyChanged -= OnModifierChanged;
            m.PropertyChanged += OnModifierChanged;
        }
    }

    partial void OnProductSearchChanged(string value)
    {
        // An empty term shows every row; headers always stay visible, and products match by a
        // case-insensitive substring of their name.
        var term = value.Trim();
        foreach (var row in ProductRows)
        {
            row.IsVisible = term.Length == 0 || row.IsCategory
                || row.Name.Contains(term, StringComparison.CurrentCultureIgnoreCase);
        }
    }
}
