/*
 * Presents stock levels for an inventory section. It wraps level and expiring-lot DTOs in display
 * rows, loads the filtered level table from the API, and loads critical and expiring lists when
 * the account may see alerts. Filter choices are built once. After that, changing warehouse, group
 * or critical-only reloads the table, while a search text change reloads only through the filter
 * command. A version counter drops responses from superseded reloads, and the current rows can be
 * exported to CSV or Excel through one shared table.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.ViewModels.Inventory;

public sealed record StockLevelRow(StockLevelDto Dto)
{
    public string Name => Dto.Name;
    public string Code => Dto.Code;
    public string Group => Dto.Group;
    public string QuantityText => StockUnits.FormatQuantity(Dto.Quantity, Dto.Unit);
    /// <summary>
    /// When the DTO has no minimum quantity, a dash is shown instead of a formatted value.
    /// </summary>
    public string MinText => Dto.MinQuantity is { } m ? StockUnits.FormatQuantity(m, Dto.Unit) : "—";
    public string CostText => StockUnits.FormatUnitCost(Dto.AverageCost, Dto.Unit);
    public string ValueText => Money.Format(Dto.Value);
    public StockLevelStatus Status => Dto.Status;
    public string Badge => StockTexts.Badge(Dto.Status);
    /// <summary>
    /// Each warehouse contributes its name and a unitless quantity, joined with " · ", so two
    /// warehouses read like "Depot 5 · Shop 3".
    /// </summary>
    public string WarehousesText =>
        string.Join(" · ", Dto.Warehouses.Select(w => $"{w.WarehouseName} {StockUnits.FormatQuantity(w.Quantity)}"));
}

public sealed record ExpiringRow(ExpiringLotDto Dto)
{
    /// <summary>
    /// The lot number segment is appended only when LotNo is not null.
    /// </summary>
    public string Text => $"{Dto.StockItemName} · {StockUnits.FormatQuantity(Dto.RemainingQuantity, Dto.Unit)}"
                          + (Dto.LotNo is null ? string.Empty : $" · {Dto.LotNo}");
    /// <summary>
    /// Zero days gives the expires-today text, positive days give the expires-in text, and negative
    /// days give the expired text with the sign flipped, so -3 reports 3 days.
    /// </summary>
    public string WhenText => Dto.DaysLeft >= 0
        ? (Dto.DaysLeft == 0 ? Strings.Stk_ExpiresToday : string.Format(Strings.Stk_ExpiresIn, Dto.DaysLeft))
        : string.Format(Strings.Stk_ExpiredDays, -Dto.DaysLeft);
    public bool IsExpired => Dto.DaysLeft < 0;
    /// <summary>
    /// The expiry date is always formatted as dd.MM.yyyy using the Turkish culture from Money.
    /// </summary>
    public string Detail => $"{Dto.DocumentCode} · SKT {Dto.ExpiryDate.ToString("dd.MM.yyyy", Money.Turkish)}";
}

/// <summary>
/// Stok değerlendirme — ürün×depo tablosu ve uyarı listeleri.
/// </summary>
public sealed partial class StockLevelsSection : StockSection
{
    public ObservableCollection<Choice<Guid?>> WarehouseChoices { get; } = new();
    public ObservableCollection<Choice<string?>> GroupChoices { get; } = new();

    [ObservableProperty] private Choice<Guid?>? _warehouse;
    [ObservableProperty] private Choice<string?>? _group;
    [ObservableProperty] private string _search = string.Empty;
    [ObservableProperty] private bool _onlyCritical;

    [ObservableProperty] private IReadOnlyList<StockLevelRow> _rows = Array.Empty<StockLevelRow>();
    [ObservableProperty] private IReadOnlyList<StockLevelRow> _critical = Array.Empty<StockLevelRow>();
    [ObservableProperty] private IReadOnlyList<ExpiringRow> _expiring = Array.Empty<ExpiringRow>();
    [ObservableProperty] private string? _totalText;
    [ObservableProperty] private DateTimeOffset? _at;

    public StockLevelsSection(InventoryContext c)
        : base(StockSectionKind.Levels, Strings.Stk_SecLevels, "\uE7B8", c) { }

    /// <summary>Uyarı panelini bu hesap görür mü.</summary>
    public bool ShowAlerts => Access.CanSeeAlerts;
    /// <summary>Maliyet ve stok değeri kolonları bu hesapta görünür.</summary>
    public bool ShowCost => Access.View;

    protected override async Task LoadAsync(CancellationToken ct)
    {
        // The choice lists are filled only while empty, with a leading null-valued "all" entry.
        // Selecting the first entries raises the change handlers, which reload only when IsLoaded
        // is true.
        if (WarehouseChoices.Count == 0)
        {
            WarehouseChoices.Add(new Choice<Guid?>(null, Strings.Stk_AllWarehouses));
            foreach (var w in Catalog.Warehouses) WarehouseChoices.Add(new Choice<Guid?>(w.Id, w.Name));
            GroupChoices.Add(new Choice<string?>(null, Strings.Stk_AllGroups));
            foreach (var g in Catalog.Groups) GroupChoices.Add(new Choice<string?>(g, g));
            Warehouse = WarehouseChoices[0];
            Group = GroupChoices[0];
        }

        await LoadLevelsAsync(ct);

        // Without alert access, Critical and Expiring are not fetched and keep whatever values
        // they already hold.
        if (ShowAlerts)
        {
            var alerts = await Ctx.Api.GetStockAlertsAsync(7, ct);
            Critical = alerts.Critical.Select(l => new StockLevelRow(l)).ToList();
            Expiring = alerts.Expiring.Select(e => new ExpiringRow(e)).ToList();
        }
    }

    partial void OnWarehouseChanged(Choice<Guid?>? value)
    {
        if (IsLoaded) _ = Run(LoadLevelsAsync);
    }

    partial void OnGroupChanged(Choice<string?>? value)
    {
        if (IsLoaded) _ = Run(LoadLevelsAsync);
    }

    partial void OnOnlyCriticalChanged(bool value)
    {
        if (IsLoaded) _ = Run(LoadLevelsAsync);
    }

    private int _levelsVersion;

    private async Task LoadLevelsAsync(CancellationToken ct)
    {
        // Each call takes a fresh version number. If calls 1 and 2 overlap and call 1 returns
        // last, its id 1 no longer matches 2, so its result is discarded.
        var id = Interlocked.Increment(ref _levelsVersion);

        var result = await Ctx.Api.GetStockLevelsAsync(Warehouse?.Value, Search, Group?.Value, OnlyCritical, ct);
        if (id != Volatile.Read(ref _levelsVersion)) return; // daha yeni bir yenileme yolda

        Rows = result.Items.Select(l => new StockLevelRow(l)).ToList();
        At = result.At;
        // Row count, critical count and out count come from the rows just loaded, while the total
        // value comes from the server result.
        TotalText = string.Format(Strings.Stk_LevelsTotal, Rows.Count, Money.Format(result.TotalValue),
            Rows.Count(r => r.Status == StockLevelStatus.Critical),
            Rows.Count(r => r.Status == StockLevelStatus.Out));
    }

    [RelayCommand]
    private Task ApplyFilterAsync() => Run(LoadLevelsAsync);

    /// <summary>
    /// Numeric columns carry raw DTO values and the unit label instead of the formatted display
    /// texts, in the same order as the header array.
    /// </summary>
    internal ExportTable ToTable() => new(
        Strings.Stk_SecLevels,
        new[] { Strings.Stk_ColItem, Strings.Stk_ColCode, Strings.Stk_ColGroup, Strings.Stk_ColQuantity, Strings.Stk_ColUnit,
                Strings.Stk_ColMin, Strings.Stk_ColAvgCost, Strings.Stk_ColValue, Strings.Stk_ColStatus },
        Rows.Select(r => (IReadOnlyList<object?>)new object?[]
        {
            r.Name, r.Code, r.Group, r.Dto.Quantity, StockUnits.Label(r.Dto.Unit),
            r.Dto.MinQuantity, r.Dto.AverageCost, r.Dto.Value, StockTexts.Of(r.Status)
        }).ToList());

    [RelayCommand]
    private Task ExportCsvAsync() => ExportAsync(ToTable(), excel: false);

    [RelayCommand]
    private Task ExportExcelAsync() => ExportAsync(ToTable(), excel: true);
}
