using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.ViewModels.Inventory;

/// <summary>
/// Reçeteler: menü ürünü (ve porsiyonu) başına stoktan düşen malzemeler, fire yüzdesiyle; porsiyon
/// kendi satırları yerine ana reçetenin ölçeğini kullanabilir. İkinci sekmede seçeneklerin
/// (ekstra/çıkar) stok etkileri tutulur.
/// </summary>
public sealed partial class RecipesSection : StockSection
{
    private IReadOnlyList<ProductDto> _products = [];
    private IReadOnlyList<CategoryDto> _categories = [];
    private IReadOnlyList<ModifierGroupDto> _groups = [];
    private List<RecipeDto> _recipes = [];
    private RecipeDto? _current;

    public RecipesSection(InventoryContext c) : base(StockSectionKind.Recipes, Strings.Stk_SecRecipes, "\uE82D", c)
    {
    }

    public ObservableCollection<RecipeProductRow> Products { get; } = [];
    public ObservableCollection<RecipeLineEdit> Lines { get; } = [];
    public ObservableCollection<ModifierEffectRow> Effects { get; } = [];

    [ObservableProperty] private string _search = string.Empty;
    [ObservableProperty] private bool _onlyWithout;
    [ObservableProperty] private RecipeProductRow? _selectedProduct;
    [ObservableProperty] private IReadOnlyList<PortionChoice> _portions = [];
    [ObservableProperty] private PortionChoice? _selectedPortion;
    [ObservableProperty] private string? _note;
    [ObservableProperty] private bool _useScale;
    [ObservableProperty] private string _scale = "1";
    [ObservableProperty] private bool _effectsTab;

    public bool HasProduct => SelectedProduct is not null;
    public bool IsPortion => SelectedPortion?.PortionId is not null;
    public bool HasRecipe => _current is not null;

    /// <summary>Paket reçete maliyetini kapatmışsa maliyet ve kâr metinleri gizlenir.</summary>
    public bool CostLocked => Catalog.LicenseOrDefault?.RecipeCostLocked == true;

    /// <summary>
    /// A portion that uses the base recipe costs the base lines times the scale; otherwise the sum
    /// of its own lines. Shown only when every line is valid.
    /// </summary>
    public decimal? Cost
    {
        get
        {
            if (UseScale && IsPortion)
            {
                var baseRecipe = _recipes.FirstOrDefault(r => r.ProductId == SelectedProduct?.Product.Id && r.PortionId is null);
                return baseRecipe is not null && Money.TryParse(Scale, out var s) ? Money.Round(baseRecipe.Cost * s) : null;
            }
            return Lines.Count > 0 && Lines.All(l => l.IsValid) ? Lines.Sum(l => l.Cost!.Cost) : null;
        }
    }

    public string CostText => CostLocked ? "—" : Cost is { } c ? Money.Format(c) : "—";

    public string SalePriceText => SelectedPortion is { } p ? Money.Format(p.Price) : "—";

    public string FoodCostText
    {
        get
        {
            if (CostLocked || Cost is not { } cost || SelectedPortion is not { } p || SelectedProduct is null) return "—";
            var profit = RecipeMath.Profit(p.Price, SelectedProduct.Product.TaxRatePercent, cost);
            return profit.FoodCostPercent is { } f ? "%" + f.ToString("0.0", Money.Turkish) : "—";
        }
    }

    internal void RefreshRecipeCostLock() => RaiseCosts();

    private void RaiseCosts()
    {
        OnPropertyChanged(nameof(CostLocked));
        OnPropertyChanged(nameof(Cost));
        OnPropertyChanged(nameof(CostText));
        OnPropertyChanged(nameof(FoodCostText));
    }

    protected override async Task LoadAsync(CancellationToken ct)
    {
        _products = await Ctx.Api.GetProductsAsync(ct);
        _categories = await Ctx.Api.GetCategoriesAsync(ct);
        _groups = await Ctx.Api.GetModifierGroupsAsync(ct);
        _recipes = (await Ctx.Api.GetRecipesAsync(null, ct)).ToList();
        var selected = SelectedProduct?.Product.Id;
        Refill();
        SelectedProduct = Products.FirstOrDefault(p => p.Product.Id == selected);
    }

    /// <summary>Ürün listesi arama ve "yalnız reçetesizler" süzgeciyle yeniden kurulur.</summary>
    private void Refill()
    {
        Products.Clear();
        var text = Search.Trim();
        foreach (var p in _products.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var hasRecipe = _recipes.Any(r => r.ProductId == p.Id);
            if (OnlyWithout && hasRecipe) continue;
            if (text.Length > 0 && !p.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase)) continue;
            Products.Add(new RecipeProductRow(p, _categories.FirstOrDefault(c => c.Id == p.CategoryId)?.Name ?? string.Empty, hasRecipe));
        }
    }

    partial void OnSearchChanged(string value) => Refill();

    partial void OnOnlyWithoutChanged(bool value) => Refill();

    partial void OnSelectedProductChanged(RecipeProductRow? value)
    {
        OnPropertyChanged(nameof(HasProduct));
        Portions = value is null
            ? []
            : [new PortionChoice(null, Strings.Rcp_BaseRecipe, value.Product.Price),
               .. value.Product.Portions.OrderBy(p => p.SortOrder).Select(p => new PortionChoice(p.Id, p.Name, p.Price))];
        SelectedPortion = Portions.FirstOrDefault();
        LoadEffects();
    }

    partial void OnSelectedPortionChanged(PortionChoice? value)
    {
        Lines.Clear();
        _current = SelectedProduct is { } product
            ? _recipes.FirstOrDefault(r => r.ProductId == product.Product.Id && r.PortionId == value?.PortionId)
            : null;
        Note = _current?.Note;
        UseScale = _current?.ScaleOfBase is not null;
        Scale = (_current?.ScaleOfBase ?? 1m).ToString("0.##", Money.Turkish);
        foreach (var l in _current?.Lines ?? [])
        {
            var row = new RecipeLineEdit(RaiseCosts);
            row.Load(Catalog.Item(l.StockItemId), l.Unit, l.ConversionId, l.Quantity);
            row.Waste = l.WastePercent.ToString("0.##", Money.Turkish);
            Lines.Add(row);
        }
        OnPropertyChanged(nameof(IsPortion));
        OnPropertyChanged(nameof(HasRecipe));
        OnPropertyChanged(nameof(SalePriceText));
        RaiseCosts();
    }

    partial void OnUseScaleChanged(bool value) => RaiseCosts();

    partial void OnScaleChanged(string value) => RaiseCosts();

    /// <summary>Menü kartından: ürünün reçetesini bu bölümde açar.</summary>
    public async Task OpenProductAsync(Guid productId)
    {
        await EnsureLoadedAsync();
        EffectsTab = false;
        SelectedProduct = Products.FirstOrDefault(p => p.Product.Id == productId);
    }

    [RelayCommand]
    private void AddLine()
    {
        if (!CanWrite) { Error(Strings.Stk_ReadOnly); return; }
        Lines.Add(new RecipeLineEdit(RaiseCosts));
    }

    [RelayCommand]
    private void RemoveLine(RecipeLineEdit? line)
    {
        if (line is null || !CanWrite) return;
        Lines.Remove(line);
        RaiseCosts();
    }

    /// <summary>Checks the form and builds the request; returns null with the message to show.</summary>
    internal RecipeRequest? BuildRequest(out string? error)
    {
        error = null;
        if (SelectedProduct is not { } product || SelectedPortion is not { } portion)
        {
            error = Strings.Rcp_SelectProduct;
            return null;
        }
        decimal? scale = null;
        if (UseScale && portion.PortionId is not null)
        {
            if (!Money.TryParse(Scale, out var s) || s is < 0.01m or > 100m)
            {
                error = Strings.Rcp_ScaleInvalid;
                return null;
            }
            scale = s;
        }
        else
        {
            if (Lines.Count == 0) { error = Strings.Rcp_LinesRequired; return null; }
            if (Lines.FirstOrDefault(l => !l.IsValid) is { } invalid)
            {
                error = invalid.WasteValue is { } w && !RecipeMath.IsValidWaste(w) ? Strings.Rcp_WasteInvalid : Strings.Rcp_LineInvalid;
                return null;
            }
            if (Lines.GroupBy(l => l.Item!.Id).Any(g => g.Count() > 1)) { error = Strings.Rcp_DuplicateItem; return null; }
        }
        return new RecipeRequest
        {
            ProductId = product.Product.Id,
            PortionId = portion.PortionId,
            ScaleOfBase = scale,
            Note = string.IsNullOrWhiteSpace(Note) ? null : Note.Trim(),
            Lines = scale is not null
                ? []
                : Lines.Select(l => new RecipeLineRequest
                {
                    StockItemId = l.Item!.Id,
                    Quantity = l.QuantityValue!.Value,
                    Unit = l.Unit!.ConversionId is null ? l.Unit.Unit : null,
                    ConversionId = l.Unit.ConversionId,
                    WastePercent = l.WasteValue!.Value,
                }).ToList(),
        };
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (!CanWrite) { Error(Strings.Stk_ReadOnly); return; }
        var request = BuildRequest(out var error);
        if (request is null) { Error(error!); return; }

        RecipeDto? saved = null;
        if (!await C.Run(async ct => saved = await Ctx.Api.SaveRecipeAsync(request, ct)) || saved is null) return;
        _recipes.RemoveAll(r => r.ProductId == saved.ProductId && r.PortionId == saved.PortionId);
        _recipes.Add(saved);
        _current = saved;
        MarkRecipe(saved.ProductId);
        Info(string.Format(Strings.Rcp_Saved, saved.ProductName, CostLocked ? "—" : Money.Format(saved.Cost, "TRY")));
        OnPropertyChanged(nameof(HasRecipe));
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (_current is not { } existing) return;
        if (!CanWrite) { Error(Strings.Stk_ReadOnly); return; }
        if (!await Ctx.Dialogs.ConfirmAsync(Strings.Rcp_Delete,
                string.Format(Strings.Rcp_DeleteConfirm, existing.ProductName), danger: true)) return;
        if (!await C.Run(ct => Ctx.Api.DeleteRecipeAsync(existing.Id, ct))) return;
        _recipes.Remove(existing);
        MarkRecipe(existing.ProductId);
        OnSelectedPortionChanged(SelectedPortion);
        Info(Strings.Rcp_Deleted);
    }

    /// <summary>The list row keeps its "has recipe" flag in step with the saved recipes.</summary>
    private void MarkRecipe(Guid productId)
    {
        var index = Products.ToList().FindIndex(p => p.Product.Id == productId);
        if (index < 0) return;
        var row = Products[index];
        var updated = row with { HasRecipe = _recipes.Any(r => r.ProductId == productId) };
        var wasSelected = ReferenceEquals(SelectedProduct, row);
        Products[index] = updated;
        if (wasSelected) SetProperty(ref _selectedProduct, updated, nameof(SelectedProduct));
    }

    // ---- seçenek (modifier) stok etkileri

    /// <summary>Seçili ürünün seçenek gruplarındaki her seçenek için kayıtlı etkiler yüklenir.</summary>
    private void LoadEffects()
    {
        Effects.Clear();
        if (SelectedProduct is not { } product) return;
        foreach (var group in _groups.Where(g => product.Product.ModifierGroupIds.Contains(g.Id)))
        foreach (var modifier in group.Modifiers.Where(m => m.IsActive))
            Effects.Add(new ModifierEffectRow(modifier, group.Name));
        _ = C.Run(LoadEffectLinesAsync);
    }

    private async Task LoadEffectLinesAsync(CancellationToken ct)
    {
        var rows = Effects.ToList();
        foreach (var row in rows)
        {
            var effects = await Ctx.Api.GetModifierEffectsAsync(row.Modifier.Id, ct);
            row.Lines.Clear();
            foreach (var e in effects)
            {
                var line = new EffectLineEdit(() => row.IsDirty = true);
                line.Load(Catalog.Item(e.StockItemId), e.Unit, e.ConversionId, e.Quantity);
                row.Lines.Add(line);
            }
            row.IsDirty = false;
        }
    }

    [RelayCommand]
    private void AddEffect(ModifierEffectRow? row)
    {
        if (row is null || !CanWrite) return;
        row.Lines.Add(new EffectLineEdit(() => row.IsDirty = true));
        row.IsDirty = true;
    }

    [RelayCommand]
    private void RemoveEffect(EffectLineEdit? line)
    {
        if (line is null || !CanWrite) return;
        var row = Effects.FirstOrDefault(r => r.Lines.Contains(line));
        if (row is null) return;
        row.Lines.Remove(line);
        row.IsDirty = true;
    }

    [RelayCommand]
    private async Task SaveEffectsAsync(ModifierEffectRow? row)
    {
        if (row is null) return;
        if (!CanWrite) { Error(Strings.Stk_ReadOnly); return; }
        if (row.Lines.Any(l => l.Item is null || l.Unit is null || l.QuantityValue is not { } q || q == 0))
        {
            Error(Strings.Rcp_EffectInvalid);
            return;
        }
        var request = new ModifierStockEffectsRequest
        {
            Effects = row.Lines.Select(l => new ModifierStockEffectLineRequest
            {
                StockItemId = l.Item!.Id,
                Quantity = l.QuantityValue!.Value,
                Unit = l.Unit!.ConversionId is null ? l.Unit.Unit : null,
                ConversionId = l.Unit.ConversionId,
            }).ToList(),
        };
        if (!await C.Run(ct => Ctx.Api.SetModifierEffectsAsync(row.Modifier.Id, request, ct))) return;
        row.IsDirty = false;
        Info(string.Format(Strings.Rcp_EffectsSaved, row.Modifier.Name));
    }
}
