/*
 * Runs a panel that changes the group, VAT rate, printer stations or price of the products
 * selected in the owning menu admin section, using a preview-then-apply flow. Opening the panel
 * sets the kind and clears any old error and preview. Every input change drops the preview, so
 * Apply is enabled only by a preview of the current inputs. BuildRequest checks the inputs and
 * adds the owner's selected ids; preview, apply and undo all run their API calls through the
 * owner's runner. A successful apply keeps undo snapshots and reloads the owner, and UndoAsync
 * sends those snapshots back once.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

// Seçili ürünlerin grubunu, KDV'sini, yazıcısını ya da fiyatını toplu değiştirme paneli.
// Kullanıcı önce önizleme ister, sonra uygular.
public sealed partial class ProductBulkPanel : ObservableObject
{
    private readonly MenuAdminSection _owner;

    public ProductBulkPanel(MenuAdminSection owner)
    {
        _owner = owner;
        // Mode and Round start at the first entries (Replace, no rounding). Their fields are
        // declared null!, and NeedsStation and BuildRequest read them without null checks.
        Mode = Modes[0];
        Round = Rounds[0];
    }

    public IReadOnlyList<BulkStationModeChoice> Modes { get; } =
    [
        new(ProductBulkStationMode.Replace, "Değiştir"),
        new(ProductBulkStationMode.Add, "Ekle"),
        new(ProductBulkStationMode.Remove, "Çıkar"),
        new(ProductBulkStationMode.Clear, "Gruptan gelsin"),
    ];

    public IReadOnlyList<BulkRoundChoice> Rounds { get; } =
    [
        new(0m, "Yok"),
        new(0.5m, "0,50"),
        new(1m, "1"),
        new(5m, "5"),
        new(10m, "10"),
    ];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCategory), nameof(IsTax), nameof(IsStations), nameof(IsPrice),
        nameof(Title))]
    private ProductBulkKind _kind = ProductBulkKind.Category;

    public IReadOnlyList<string> StationChoices => _owner.StationChoices;

    public bool IsCategory => Kind == ProductBulkKind.Category;
    public bool IsTax => Kind == ProductBulkKind.Tax;
    public bool IsStations => Kind == ProductBulkKind.Stations;
    public bool IsPrice => Kind == ProductBulkKind.Price;

    [ObservableProperty]
    private bool _isOpen;

    [ObservableProperty]
    private CategoryDto? _category;
    [ObservableProperty]
    private TaxRateDto? _taxRate;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NeedsStation))]
    private BulkStationModeChoice _mode = null!;
    [ObservableProperty]
    private string? _station;
    [ObservableProperty]
    private string _percent = "10";
    [ObservableProperty]
    private BulkRoundChoice _round = null!;

    public bool NeedsStation => Mode.Mode != ProductBulkStationMode.Clear;

    [ObservableProperty]
    private string? _error;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPreview))]
    private ProductBulkResultDto? _preview;

    public bool HasPreview => Preview is not null;

    /// <summary>
    /// A preview that reports zero changed products leaves Apply disabled. OnPreviewChanged raises
    /// the change notification for this derived value.
    /// </summary>
    public bool CanApply => Preview is { Changed: > 0 };

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUndo))]
    private string? _undoText;

    public bool HasUndo => UndoText is not null;

    public string? PreviewText => Preview is null
        ? null
        : Preview.Changed == 0
            ? "Değişecek ürün yok."
            : $"{Preview.Changed} ürün değişecek, {Preview.Unchanged} ürün aynı kalacak.";

    public string Title => Kind switch
    {
        ProductBulkKind.Category => "Seçili ürünlerin grubu",
        ProductBulkKind.Tax => "Seçili ürünlerin KDV oranı",
        ProductBulkKind.Stations => "Seçili ürünlerin yazıcısı",
        _ => "Seçili ürünlerin fiyatı",
    };

    /// <summary>
    /// Dropping the preview on any input edit stops an old preview from enabling Apply after the
    /// inputs no longer match it.
    /// </summary>
    partial void OnCategoryChanged(CategoryDto? value) => Preview = null;
    partial void OnTaxRateChanged(TaxRateDto? value) => Preview = null;
    partial void OnModeChanged(BulkStationModeChoice value) => Preview = null;
    partial void OnStationChanged(string? value) => Preview = null;
    partial void OnPercentChanged(string value) => Preview = null;
    partial void OnRoundChanged(BulkRoundChoice value) => Preview = null;

    partial void OnPreviewChanged(ProductBulkResultDto? value)
    {
        OnPropertyChanged(nameof(CanApply));
        OnPropertyChanged(nameof(PreviewText));
    }

    [RelayCommand]
    private void OpenCategory() => Open(ProductBulkKind.Category);
    [RelayCommand]
    private void OpenTax() => Open(ProductBulkKind.Tax);
    [RelayCommand]
    private void OpenStations() => Open(ProductBulkKind.Stations);
    [RelayCommand]
    private void OpenPrice() => Open(ProductBulkKind.Price);

    private void Open(ProductBulkKind kind)
    {
        Kind = kind;
        Error = null;
        Preview = null;
        // StationChoices only passes through the owner's list, so it is re-announced on each open
        // to show the owner's current stations.
        OnPropertyChanged(nameof(StationChoices));
        IsOpen = true;
    }

    [RelayCommand]
    private void Cancel()
    {
        IsOpen = false;
        Preview = null;
        Error = null;
    }

    private ProductBulkRequest? BuildRequest()
    {
        Error = null;
        // The selected ids are copied when the request is built, so later selection changes do not
        // alter a request that was already sent.
        var ids = _owner.SelectedProductIds.ToList();
        switch (Kind)
        {
            case ProductBulkKind.Category when Category is null:
                Error = "Önce bir grup seçin.";
                return null;
            case ProductBulkKind.Tax when TaxRate is null:
                Error = "Önce bir KDV oranı seçin.";
                return null;
            // In Clear mode the products take their stations from their group, so a blank station
            // is accepted there.
            case ProductBulkKind.Stations when NeedsStation && string.IsNullOrWhiteSpace(Station):
                Error = "Önce bir yazıcı seçin.";
                return null;
            case ProductBulkKind.Price:
                // Commas become dots before invariant parsing, so "12,5" reads as 12.5. A null or
                // unparsable text fails TryParse. The range is inclusive: -90 and 300 pass, while
                // -95 is rejected.
                if (!decimal.TryParse(Percent?.Trim().Replace(',', '.'), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var percent) || percent is < -90m or > 300m)
                {
                    Error = "Yüzde -90 ile +300 arasında olmalı.";
                    return null;
                }
                return new ProductBulkRequest
                {
                    ProductIds = ids,
                    Kind = Kind,
                    Percent = percent,
                    RoundTo = Round.Value,
                };
        }
        // Category, tax and station kinds share one request carrying whatever category, tax rate
        // and mode are currently set. Only the station list depends on the kind: it holds the
        // trimmed station when the kind is Stations and the mode is not Clear, and is empty
        // otherwise.
        return new ProductBulkRequest
        {
            ProductIds = ids,
            Kind = Kind,
            CategoryId = Category?.Id,
            TaxRateId = TaxRate?.Id,
            StationMode = Mode.Mode,
            Stations = IsStations && NeedsStation ? [Station!.Trim()] : [],
        };
    }

    [RelayCommand]
    private async Task PreviewChangesAsync()
    {
        var request = BuildRequest();
        if (request is null) return;
        ProductBulkResultDto? result = null;
        // The lambda assigns the API result to the outer variable. Preview is set only when the
        // runner reports that the call ran.
        var ran = await _owner.Runner.Invoke(async ct =>
            result = await _owner.Context.Api.PreviewProductBulkAsync(request, ct));
        if (ran) Preview = result;
    }

    [RelayCommand]
    private async Task ApplyAsync()
    {
        // BuildRequest runs again here, so apply always sends the current inputs, checked a second
        // time.
        if (!CanApply) return;
        if (BuildRequest() is not { } request) return;

        // Each apply gets a new token; a retry from the runner inside this call reuses it.
        var token = IdempotencyToken.New();
        ProductBulkResultDto? result = null;
        var ran = await _owner.Runner.Invoke(async ct =>
            result = await _owner.Context.Api.ApplyProductBulkAsync(request, token, ct));
        if (!ran || result is null) return;

        // A new apply replaces any earlier undo snapshots, so only the most recent bulk change can
        // be undone.
        _undo = result.Undo;
        _undoKind = request.Kind;
        UndoText = $"{result.Changed} ürün güncellendi.";
        IsOpen = false;
        Preview = null;
        _owner.ClearProductSelection();
        await _owner.ReloadAsync();
    }

    [RelayCommand]
    private async Task UndoAsync()
    {
        // An empty snapshot list makes undo do nothing, which also covers a second click after a
        // successful undo.
        if (_undo.Count == 0) return;
        var request = new ProductBulkUndoRequest { Items = _undo.ToList(), Kind = _undoKind };
        var token = IdempotencyToken.New();
        ProductBulkResultDto? result = null;
        var ran = await _owner.Runner.Invoke(async ct =>
            result = await _owner.Context.Api.UndoProductBulkAsync(request, token, ct));
        if (!ran || result is null) return;
        // The snapshots are cleared only after success, so a failed undo leaves them in place for
        // another try.
        _undo = [];
        UndoText = null;
        _owner.Message = $"Geri alındı: {result.Changed} ürün.";
        await _owner.ReloadAsync();
    }

    [RelayCommand]
    private void DismissUndo()
    {
        // Dismissing drops the undo data locally and sends no request.
        _undo = [];
        UndoText = null;
    }

    private IReadOnlyList<ProductBulkSnapshot> _undo = [];
    /// <summary>
    /// This keeps the kind of the last apply, which the undo request needs alongside the snapshots.
    /// </summary>
    private ProductBulkKind? _undoKind;
}
