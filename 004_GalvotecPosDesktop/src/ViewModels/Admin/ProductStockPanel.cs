/*
 * Edits the stock ingredients deducted when one product sells, working only on the product-level
 * recipe with no portion. LoadAsync resets the panel, checks the license and view permission, then
 * fetches recipes and all stock items through the injected runner. It then either shows a notice
 * for a product linked to a stock item, or builds editable recipe lines. The computed flags and
 * the cost text have no backing fields, so Raise must run after any change that affects them.
 * SaveAsync checks the lines through BuildRequest, then saves the recipe, or deletes it after
 * confirmation when no lines remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.ViewModels.Inventory;
using Strings = Galvotec.Pos.Desktop.Resources.Strings;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

public sealed partial class ProductStockPanel : ObservableObject
{
    private readonly PageContext _ctx;
    /// <summary>
    /// Runs an async operation with a cancellation token and reports a bool; every caller treats
    /// false as a reason to stop without changing panel state.
    /// </summary>
    private readonly Func<Func<CancellationToken, Task>, Task<bool>> _run;
    private readonly Func<ILicenseState?> _license;
    private RecipeDto? _current;
    /// <summary>
    /// Incremented by every Reset; LoadAsync captures it before awaiting and drops its results if
    /// it has changed since.
    /// </summary>
    private int _version;

    [ObservableProperty] private Guid? _productId;
    [ObservableProperty] private string? _linkedText;
    [ObservableProperty] private string? _message;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _isLoaded;

    public ObservableCollection<RecipeLineEdit> Lines { get; } = new();
    public ObservableCollection<StockItemDto> Items { get; } = new();

    public ProductStockPanel(
        PageContext ctx,
        Func<Func<CancellationToken, Task>, Task<bool>> run,
        Func<ILicenseState?> license)
    {
        _ctx = ctx;
        _run = run;
        _license = license;
    }

    public string Title => "Stoktan düşen malzemeler";

    public string LockedTitle => Strings.Stk_LockedModule;

    public string LockedExplain => Strings.Stk_LockedExplain;

    /// <summary>
    /// A null license counts as unlocked; only a license that lacks the Inventory module locks the
    /// panel.
    /// </summary>
    public bool IsLocked => _license() is { } l && !l.HasModule(LicensedModule.Inventory);

    public bool CanView => _ctx.Session.Has(Permission.StockView);

    public bool IsOpen => CanView && !IsLocked && ProductId.HasValue && IsLoaded;

    /// <summary>
    /// A linked product is never editable here; with no license, editing needs only the StockManage
    /// permission.
    /// </summary>
    public bool CanEdit =>
        IsOpen
        && LinkedText is null
        && _ctx.Session.Has(Permission.StockManage)
        && (_license() is not { } l || l.CanManage);

    public bool IsLinked => LinkedText is not null;

    public bool IsEmpty => IsOpen && !IsLinked && Lines.Count == 0;

    public bool NeedsSave => !ProductId.HasValue;

    /// <summary>
    /// Shown only when every line is valid, e.g. lines costing 12.5 and 7.5 give a total of 20
    /// formatted as TRY.
    /// </summary>
    public string? CostText =>
        Lines.Count > 0 && Lines.All(l => l.IsValid)
            ? string.Format(Money.Turkish,
                "Malzeme maliyeti: {0}",
                Money.Format(Lines.Sum(l => l.Cost.Cost), "TRY"))
            : null;

    partial void OnProductIdChanged(Guid? value) => Raise();

    partial void OnLinkedTextChanged(string? value) => Raise();

    partial void OnIsLoadedChanged(bool value) => Raise();

    /// <summary>
    /// Changes to Lines are not observed automatically, so adding or removing a line must call this
    /// too.
    /// </summary>
    internal void Raise()
    {
        OnPropertyChanged(nameof(IsLocked));
        OnPropertyChanged(nameof(CanView));
        OnPropertyChanged(nameof(IsOpen));
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(IsLinked));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(NeedsSave));
        OnPropertyChanged(nameof(CostText));
    }

    public void Reset()
    {
        // Bumping the version makes any load still awaiting discard its results.
        _version++;
        _current = null;
        Lines.Clear();
        LinkedText = null;
        Message = null;
        Error = null;
        IsLoaded = false;
        ProductId = null;
    }

    public async Task LoadAsync(Guid productId)
    {
        Reset();
        ProductId = productId;

        // Raise runs explicitly so the locked and permission flags refresh, while IsLoaded stays
        // false.
        if (IsLocked || !CanView)
        {
            Raise();
            return;
        }

        var version = _version;
        IReadOnlyList<RecipeDto> recipes = Array.Empty<RecipeDto>();
        IReadOnlyList<StockItemDto> items = Array.Empty<StockItemDto>();

        // Both fetches run inside one runner call and their results are captured by the closure;
        // on false the panel stays unloaded.
        if (!await _run(async ct =>
        {
            recipes = await _ctx.Api.GetRecipesAsync(productId, ct);
            items = await _ctx.Api.GetAllStockItemsAsync(false, ct);
        }))
        {
            return;
        }

        if (version != _version)
        {
            return; // bu arada başka ürün/ kapı açıldı
        }

        Items.Clear();
        foreach (var i in items.OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            Items.Add(i);
        }

        // A stock item tied to this product marks it as a traded good, so recipe lines are not
        // built and CanEdit stays false.
        var linked = items.FirstOrDefault(i => i.LinkedProductId == productId);
        LinkedText = linked is null
            ? null
            : string.Format(Money.Turkish,
                "Ticari mal: {0}, satışta 1 adet düşer. Değiştirmek için Stok → Malzemeler ve ürünler bölümünü açın.",
                linked.Name);

        // Only the recipe for this product with no portion is used; portion recipes are ignored.
        _current = recipes.FirstOrDefault(r => r.ProductId == productId && r.PortionId is null);
        if (linked is null && _current is not null)
        {
            foreach (var l in _current.Lines)
            {
                var row = new RecipeLineEdit(OnLineChanged);
                // Passes null when the line's stock item is not among the fetched items.
                row.Load(items.FirstOrDefault(i => i.Id == l.StockItemId),
                    l.Unit, l.ConversionId, l.Quantity);
                // Waste is shown with at most two decimals in Turkish format, so 2.5 becomes
                // "2,5".
                row.Waste = l.WastePercent.ToString("0.##", Money.Turkish);
                Lines.Add(row);
            }
        }

        IsLoaded = true;
        Raise();
    }

    private void OnLineChanged() => OnPropertyChanged(nameof(CostText));

    [RelayCommand]
    private void AddLine()
    {
        if (!CanEdit)
        {
            Error = Strings.Stk_ReadOnly;
            return;
        }
        Lines.Add(new RecipeLineEdit(OnLineChanged));
        Raise();
    }

    [RelayCommand]
    private void RemoveLine(RecipeLineEdit? line)
    {
        if (line is null || !CanEdit)
        {
            return;
        }
        Lines.Remove(line);
        Raise();
    }

    /// <summary>
    /// Returns null with no error when there is no product or no lines, which SaveAsync reads as a
    /// request to delete.
    /// </summary>
    internal RecipeRequest? BuildRequest(out string? error)
    {
        error = null;
        if (ProductId is not { } productId || Lines.Count == 0)
        {
            return null;
        }
        if (Lines.FirstOrDefault(l => !l.IsValid) is { } invalid)
        {
            // The waste message is chosen only when the waste parsed but falls outside the allowed
            // range; every other invalid line gets the general message.
            error = invalid.WasteValue is { } w && !RecipeMath.IsValidWaste(w)
                ? Strings.Rcp_WasteInvalid
                : Strings.Rcp_LineInvalid;
            return null;
        }
        // Each stock item may appear on only one line.
        if (Lines.GroupBy(l => l.Item.Id).Any(g => g.Count() > 1))
        {
            error = Strings.Rcp_DuplicateItem;
            return null;
        }
        return new RecipeRequest
        {
            ProductId = productId,
            PortionId = null,
            Note = _current?.Note,
            Lines = Lines.Select(l => new RecipeLineRequest
            {
                StockItemId = l.Item.Id,
                Quantity = l.QuantityValue!.Value,
                Unit = l.Unit.ConversionId is null ? l.Unit.Unit : null,
                ConversionId = l.Unit.ConversionId,
                WastePercent = l.WasteValue!.Value,
            }).ToList(),
        };
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (!CanEdit)
        {
            Error = Strings.Stk_ReadOnly;
            return;
        }

        var request = BuildRequest(out var error);
        if (error is not null)
        {
            Error = error;
            return;
        }
        Error = null;
        // A null request with no error means no lines remain, because CanEdit already ensures a
        // product is set.
        if (request is null)
        {
            // Satır kalmadı: mevcut kaydı sil (yalnız ürün reçetesi; portion sayfada yok).
            var existing = _current;
            if (existing is null)
            {
                Message = "Kaydedilecek malzeme yok.";
                return;
            }
            if (!await _ctx.Dialogs.ConfirmAsync(Strings.Rcp_Delete,
                    string.Format(Strings.Rcp_DeleteConfirm, existing.ProductName),
                    danger: true))
            {
                return;
            }
            if (!await _run(ct => _ctx.Api.DeleteRecipeAsync(existing.Id, ct)))
            {
                return;
            }
            // The current recipe is cleared only after the delete succeeds.
            _current = null;
            Message = Strings.Rcp_Deleted;
            Raise();
            return;
        }

        RecipeDto? saved = null;
        // A null result counts as a failure, just as false from the runner does.
        if (!await _run(async ct => saved = await _ctx.Api.SaveRecipeAsync(request, ct)) || saved is null)
        {
            return;
        }
        // Keeping the saved recipe means later saves reuse its Note and a later delete targets its
        // Id.
        _current = saved;
        Message = string.Format(Strings.Rcp_Saved, saved.ProductName, Money.Format(saved.Cost, "TRY"));
        Raise();
    }
}
