/*
 * Shows the stock-cover report tab: it loads the report through the API, wraps each row in an
 * ExecStockRow, and filters the rows by the chosen cover state. It also lets the user select
 * orderable rows and turn them into purchase drafts. Data flows from LoadAsync to Apply, which
 * fills _all, and then to ApplyState, which fills Rows. Selection is held on the row objects in
 * _all, so the same instances carry it across filter changes until the next Apply.
 */
namespace Galvotec.Pos.Desktop.ViewModels.Reports;

using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Domain;
using Domain.Pdf;
using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Contracts.Reports.Executive;

/// <summary>Bir stok satırı — sipariş seçimi için.</summary>
public sealed partial class ExecStockRow : ObservableObject
{
    public ExecStockRow(StockCoverRowDto dto) => Dto = dto;

    public StockCoverRowDto Dto { get; }
    public string Name => Dto.Name;
    public string Group => Dto.Group ?? "";
    public string OnHand => Dto.OnHandText;
    public string Daily => Dto.DailyAverage > 0 ? ExecTabBase.N(Dto.DailyAverage) + " " + StockUnits.Label(Dto.Unit) + "/gün" : "—";
    public string DaysLeft => StockCoverRules.DaysText(Dto.DaysLeft);
    public string Depletion => (Dto.DepletionDate?.ToString("dd.MM.yyyy")) ?? Dto.NoDataReason ?? "—";
    public string StateText => StockCoverRules.Name(Dto.State);
    /// <summary>
    /// Soon maps to Bad and Urgent to Warn, as written; any other state falls to Muted.
    /// </summary>
    public ExecTone Tone => Dto.State switch
    {
        StockCoverState.Soon => ExecTone.Bad,
        StockCoverState.Urgent => ExecTone.Warn,
        StockCoverState.Ok => ExecTone.Good,
        _ => ExecTone.Muted,
    };
    public string Suggested => Dto.SuggestedText;
    public string Supplier => Dto.SupplierName ?? "Tedarikçi yok";
    /// <summary>
    /// Rows with a zero or negative draft quantity can neither be picked by SelectUrgent nor sent
    /// by CreateSlipsAsync.
    /// </summary>
    public bool CanOrder => Dto.DraftQuantity > 0;

    [ObservableProperty] private bool _isSelected;
}

/// <summary>5.7 — öngörü uyarı sekmesi.</summary>
public sealed partial class ExecStockCoverTabViewModel : ExecTabBase
{
    /// <summary>
    /// Holds every row of the last report, while Rows is only the filtered view of it.
    /// </summary>
    private List<ExecStockRow> _all = [];

    [ObservableProperty] private ExecChoice<StockCoverState?> _state;
    [ObservableProperty] private StockCoverReportDto? _data;
    [ObservableProperty] private string? _message;
    [ObservableProperty] private bool _showPurchaseLink;

    public override ExecReportTab Key => ExecReportTab.StockCover;
    public override string PdfTitle => "Stok Öngörüsü";
    public override bool SupportsCompare => false;
    public override bool SupportsExtraFilters => false;
    public override bool IsAvailable => base.IsAvailable && HasModule(Galvotec.Pos.Contracts.Licensing.LicensedModule.Inventory);

    /// <summary>
    /// The first entry is the All choice, whose null Value ApplyState reads as no filter; one
    /// choice per enum value follows.
    /// </summary>
    public IReadOnlyList<ExecChoice<StockCoverState?>> StateChoices { get; } =
        new[] { ExecChoice<StockCoverState?>.All }
            .Concat(Enum.GetValues<StockCoverState>().Select(s => new ExecChoice<StockCoverState?>(s, StockCoverRules.Name(s))))
            .ToList();

    public ExecStockCoverTabViewModel(PageContext ctx, Services.ILicenseState? license = null) : base(ctx, license)
    {
        // Assigning the field directly skips OnStateChanged, since there are no rows to filter
        // yet.
        _state = StateChoices[0];
    }

    public ObservableCollection<ExecStockRow> Rows { get; } = [];
    public string CountsText => Data is null ? "" : $"{Data.ItemCount} kalem · Acil {Data.UrgentCount} · Yakında {Data.SoonCount} · Veri yetersiz {Data.NoDataCount}";

    public override async Task LoadAsync(ExecReportFilter filter, CancellationToken ct = default)
    {
        var data = await Ctx.Api.GetExecStockCoverAsync(filter, ct);
        // LoadedFilter is updated only after the API call returns, so a thrown call keeps the
        // previous filter.
        LoadedFilter = filter;
        Apply(data);
    }

    public void Apply(StockCoverReportDto d)
    {
        Data = d;
        // Creating new row objects drops any selection made on the previous report.
        _all = d.Rows.Select(r => new ExecStockRow(r)).ToList();
        ApplyState();
        // Emptiness comes from ItemCount, not from Rows, so a state filter that hides every row
        // does not mark the tab empty.
        IsEmpty = d.ItemCount == 0;
        HasData = true;
        OnPropertyChanged(nameof(CountsText));
    }

    partial void OnStateChanged(ExecChoice<StockCoverState?>? oldValue, ExecChoice<StockCoverState?> newValue)
    {
        // A null choice is replaced by the old one or by All; that assignment runs this handler
        // again with a non-null value, which then filters.
        if (newValue is null)
        {
            State = oldValue ?? StateChoices[0];
            return;
        }
        ApplyState();
    }

    private void ApplyState()
    {
        Rows.Clear();
        foreach (var row in _all.Where(r => State.Value is null || r.Dto.State == State.Value)) Rows.Add(row);
    }

    [RelayCommand]
    private void SelectUrgent()
    {
        // This works over all rows, including those hidden by the filter, and clears the selection
        // on rows that don't match.
        foreach (var r in _all) r.IsSelected = r.CanOrder && r.Dto.State is StockCoverState.Soon or StockCoverState.Urgent;
    }

    [RelayCommand]
    private async Task CreateSlipsAsync()
    {
        // Selection is read from _all, so hidden rows that are still selected are included.
        var picked = _all.Where(r => r.IsSelected && r.CanOrder).ToList();
        if (picked.Count == 0)
        {
            Message = "Sipariş fişi için en az bir satır seçin.";
            return;
        }
        try
        {
            var drafts = await Ctx.Api.CreatePurchaseDraftsAsync(new CreatePurchaseDraftsRequest
            {
                Note = "Stok öngörüsünden",
                Lines = picked.Select(r => new PurchaseDraftLineRequest
                {
                    StockItemId = r.Dto.StockItemId,
                    Quantity = r.Dto.DraftQuantity,
                    ConversionId = r.Dto.DraftConversionId,
                    SuggestedStockQuantity = r.Dto.SuggestedQuantity,
                }).ToList(),
            });
            Message = $"{drafts.Count} sipariş fişi (taslak) oluşturuldu.";
            ShowPurchaseLink = true;
            // Selection is cleared only on success; after a failure the rows stay selected for a
            // retry.
            foreach (var r in picked) r.IsSelected = false;
        }
        catch (Exception ex)
        {
            await Ctx.Errors.HandleAsync(ex, "ExecStockCoverTabViewModel");
        }
    }

    [RelayCommand]
    private Task OpenPurchasingAsync() => Ctx.Navigator.ToPurchaseAssistantAsync();

    /// <summary>
    /// Data is null until the first Apply, and it is passed on as it is.
    /// </summary>
    public override byte[] BuildPdf(ExecPdfContext context) => ExecReportPdfs.StockCover(Data, context).Build();
}
