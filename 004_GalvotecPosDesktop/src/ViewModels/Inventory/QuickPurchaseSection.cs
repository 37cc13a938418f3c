/*
 * Runs a quick goods-receipt screen. The user searches the stock catalog, adds matching items as
 * purchase lines, or defines a new item inline when nothing matches and definitions may be edited,
 * then validates and posts a purchase document. Each line is built with RaiseTotals as its
 * callback, so computed totals are re-announced through property notifications rather than stored.
 * Saving reuses one idempotency token until a document comes back. After a successful post, the
 * form is cleared and a supplier payment panel opens for a positive total.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels.Inventory;

public sealed partial class QuickPurchaseSection : StockSection
{
    /// <summary>
    /// Created lazily by SaveAsync and kept through failed attempts, so a repeated save sends the
    /// same token; it is cleared only once a document is returned.
    /// </summary>
    private IdempotencyToken? _token;

    [ObservableProperty] private string? _supplierText;
    [ObservableProperty] private string? _invoiceNo;
    [ObservableProperty] private WarehouseDto? _warehouse;
    [ObservableProperty] private bool _showVat;
    [ObservableProperty] private bool _addingItem;
    [ObservableProperty] private string? _newItemBarcode;
    [ObservableProperty] private Choice<StockUnit>? _newItemUnit;
    public ObservableCollection<DocLineEdit> Lines { get; } = [];
    public IReadOnlyList<Choice<StockUnit>> Units { get; } = Enum.GetValues<StockUnit>().Select(u => new Choice<StockUnit>(u, StockUnits.Label(u))).ToList();
    [ObservableProperty] private string _query = string.Empty;
    [ObservableProperty] private IReadOnlyList<StockItemDto> _results = Array.Empty<StockItemDto>();
    [ObservableProperty] private string _newItemName = string.Empty;
    public SupplierPaymentPanel Payment { get; }
    public bool ShowWarehouse => Catalog.Warehouses.Count > 1;
    public bool HasNoLines => Lines.Count == 0;
    public bool CanAddItem => Access.CanEditDefinitions;
    /// <summary>
    /// Shown only when the user may edit definitions, no new item is being entered, the search box
    /// has text and the search matched nothing.
    /// </summary>
    public bool ShowNewItemButton => CanAddItem && !AddingItem && !string.IsNullOrWhiteSpace(Query) && Results.Count == 0;
    public string NewItemButtonText => string.Format("\"{0}\" yeni malzeme olarak ekle", Query.Trim());
    /// <summary>
    /// Recomputed from the current lines on every read, which is why RaiseTotals only needs to
    /// raise change notifications.
    /// </summary>
    public DocumentLineTotals Totals => DocumentMath.Sum(Lines.Select(l => l.Totals));
    public string TotalText => Money.Format(Totals.Gross);
    public string TotalDetailText => string.Format("KDV hariç {0} · KDV {1}", Money.Format(Totals.Net), Money.Format(Totals.Vat));

    public QuickPurchaseSection(InventoryContext c) : base(StockSectionKind.QuickPurchase, "Mal Geldi", "\uE7BF", c)
    {
        Payment = new SupplierPaymentPanel(c, _ => Task.CompletedTask);
    }

    protected override Task LoadAsync(CancellationToken ct)
    {
        // The ??= keeps a warehouse the user already chose across reloads; otherwise it takes the
        // default warehouse, else the first one, and stays null with no warehouses, which Validate
        // rejects.
        Warehouse ??= Catalog.Warehouses.FirstOrDefault(w => w.IsDefault) ?? Catalog.Warehouses.FirstOrDefault();
        NewItemUnit ??= Units.FirstOrDefault(u => u.Value == StockUnit.Piece) ?? Units[0];
        OnPropertyChanged(nameof(ShowWarehouse));
        OnPropertyChanged(nameof(CanAddItem));
        return Task.CompletedTask;
    }

    private void RaiseNewItemButton()
    {
        OnPropertyChanged(nameof(ShowNewItemButton));
        OnPropertyChanged(nameof(NewItemButtonText));
    }

    [RelayCommand]
    private void AddByQuery()
    {
        // An exact catalog match adds a line; with no match, editors get the prefilled new-item
        // form and others get a not-found error.
        if (string.IsNullOrWhiteSpace(Query)) return;
        var item = Catalog.Find(Query);
        if (item is not null) AddItem(item);
        else if (CanAddItem) StartNewItem();
        else Error(string.Format(Strings.Doc_ItemNotFound, Query));
    }

    [RelayCommand]
    private void Pick(StockItemDto? item)
    {
        if (item is not null) AddItem(item);
    }

    internal void AddItem(StockItemDto item)
    {
        Query = string.Empty;
        Message = null;
        // Adding an item already on the list bumps that line's quantity instead of adding a second
        // line: "2,5" becomes "3,5" in Turkish format, and an unreadable quantity counts as 0,
        // giving "1".
        var existing = Lines.FirstOrDefault(l => l.Item?.Id == item.Id);
        if (existing is not null)
        {
            existing.Quantity = ((existing.QuantityValue ?? 0) + 1).ToString("0.####", Money.Turkish);
            return;
        }
        // New lines take 10 percent VAT when VAT is shown and 0 otherwise, and their price is
        // seeded by UseLastPrice.
        var line = new DocLineEdit(RaiseTotals, () => StockDocumentType.Purchase) { Vat = ShowVat ? "10" : "0", Item = item, Quantity = "1" };
        line.UseLastPrice();
        Lines.Add(line);
        RaiseTotals();
    }

    [RelayCommand]
    private void RemoveLine(DocLineEdit? line)
    {
        if (line is null) return;
        Lines.Remove(line);
        RaiseTotals();
    }

    [RelayCommand]
    private void StartNewItem()
    {
        var query = Query.Trim();
        // An all-digit query such as "8690123" fills the barcode and leaves the name empty; any
        // other text, such as "vida", becomes the name with no barcode.
        var isBarcode = query.Length > 0 && query.All(char.IsAsciiDigit);
        NewItemName = isBarcode ? string.Empty : query;
        NewItemBarcode = isBarcode ? query : null;
        AddingItem = true;
    }

    [RelayCommand]
    private void CancelNewItem() => AddingItem = false;

    [RelayCommand]
    private async Task SaveNewItemAsync()
    {
        // Permission is checked again here because the command can run independently of the
        // button's visibility.
        if (!CanAddItem) { Error(Strings.Stk_ReadOnly); return; }
        if (string.IsNullOrWhiteSpace(NewItemName)) { Error("Malzeme adı yazın."); return; }
        var request = new StockItemRequest
        {
            Name = NewItemName.Trim(),
            Barcode = NewItemBarcode,
            Unit = NewItemUnit?.Value ?? StockUnit.Piece,
            Kind = StockItemKind.Resale
        };
        StockItemDto? saved = null;
        var ok = await C.Run(async ct =>
        {
            saved = await Ctx.Api.SaveStockItemAsync(null, request, ct);
            await Catalog.EnsureAsync(ct, force: true);
        });
        // On failure or with no item returned, the form stays open so the entry can be retried.
        if (!ok || saved is null) return;
        AddingItem = false;
        AddItem(saved);
    }

    internal string? Validate()
    {
        if (Warehouse is null) return Strings.Doc_WarehouseRequired;
        if (Lines.Count == 0) return Strings.Doc_LinesRequired;
        foreach (var line in Lines)
        {
            // Returns the first problem found, line by line: quantity must be above zero, price
            // may be zero but not negative, and VAT is checked only when shown and must lie
            // between 0 and 100.
            if (line.QuantityValue is not { } q || q <= 0) return string.Format(Strings.Doc_QuantityInvalid, line.Item!.Name);
            if (line.UnitPriceValue is not { } price || price < 0) return string.Format(Strings.Doc_PriceRequired, line.Item!.Name);
            if (ShowVat && (line.VatValue is not { } vat || vat is < 0 or > 100)) return string.Format(Strings.Doc_VatInvalid, line.Item!.Name);
        }
        return null;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (!Access.CanPostDocuments) { Error(Strings.Stk_ReadOnly); return; }
        var problem = Validate();
        if (problem is not null) { Error(problem); return; }
        var token = _token ??= IdempotencyToken.New();
        // Lines and the total text are captured before the await, so the success message shows the
        // total that was posted even after Lines is cleared.
        var lines = Lines.Select(l => l.ToRequest(price: true, ShowVat)).ToList();
        var total = TotalText;
        StockDocumentDto? doc = null;
        Payment.Close();
        var ok = await C.Run(async ct =>
        {
            var (supplierId, supplierName) = await StockSupplierPicker.ResolveAsync(Ctx, Access, Catalog, SupplierText, ct);
            // A blank invoice number is sent as null, and the invoice date is always today.
            doc = await IdempotentRetry.RunAsync(token, t => Ctx.Api.CreatePurchaseAsync(new PurchaseRequest
            {
                WarehouseId = Warehouse!.Id,
                SupplierId = supplierId,
                SupplierName = supplierName,
                InvoiceNo = string.IsNullOrWhiteSpace(InvoiceNo) ? null : InvoiceNo.Trim(),
                InvoiceDate = DateOnly.FromDateTime(DateTime.Today),
                Lines = lines
            }, t, ct), null, ct);
            await Catalog.EnsureAsync(ct, force: true);
        });
        if (!ok || doc is null) return;
        // Dropping the token makes the next purchase get a fresh one.
        _token = null;
        Lines.Clear();
        SupplierText = InvoiceNo = null;
        RaiseTotals();
        Info(string.Format("{0} kaydedildi, stoğa işlendi. Toplam {1}.", doc.Code, total));
        // Payment is offered only for a positive gross total, and allowLater lets it be deferred.
        if (doc.GrossTotal > 0)
            Payment.Open(doc.SupplierId, doc.SupplierName, doc.Id, doc.Code, doc.GrossTotal, allowLater: true);
    }

    [RelayCommand]
    private Task OpenAdvancedAsync() => Ctx.Navigator.ToPurchaseAssistantAsync();

    partial void OnShowVatChanged(bool value)
    {
        // Toggling VAT overwrites every line's rate, 10 when on and 0 when off, discarding
        // per-line edits.
        foreach (var line in Lines) line.Vat = value ? "10" : "0";
        RaiseTotals();
    }

    partial void OnQueryChanged(string value)
    {
        // Barcode and code match the trimmed raw text exactly, the code case-insensitively, while
        // names match by containing the folded term; at most 8 results, and blank input clears
        // them.
        var term = MenuIndex.Fold(value.Trim());
        Results = term.Length == 0
            ? []
            : [.. Catalog.Items.Where(i => i.Barcode == value.Trim() || string.Equals(i.Code, value.Trim(), StringComparison.OrdinalIgnoreCase) || MenuIndex.Fold(i.Name).Contains(term)).Take(8)];
        RaiseNewItemButton();
    }

    /// <summary>
    /// The new-item button's visibility depends on AddingItem, so it is re-announced here.
    /// </summary>
    partial void OnAddingItemChanged(bool value) => RaiseNewItemButton();

    private void RaiseTotals()
    {
        OnPropertyChanged(nameof(Totals));
        OnPropertyChanged(nameof(TotalText));
        OnPropertyChanged(nameof(TotalDetailText));
        OnPropertyChanged(nameof(HasNoLines));
    }
}
