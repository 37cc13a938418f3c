/*
 * Row view models for a purchase-assistant screen: suggestion rows grouped by supplier, read-only
 * summaries of drafts, and editable lines of an existing draft. The editable rows turn typed
 * quantity and price text into numbers, line totals and validation messages, and build
 * PurchaseDraftLineRequest objects for saving. Each editable row calls a callback from its owner
 * whenever its quantity, price, or selection or removal flag changes. SupplierGroup wraps that
 * callback so it can recompute its selection summary and its three-state select-all value before
 * passing the change on.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Domain.Pdf;

namespace Galvotec.Pos.Desktop.ViewModels.Stock;

public sealed partial class SuggestionRow : ObservableObject
{
    /// <summary>
    /// Owner's callback, run after every change to quantity text, price text or selection.
    /// </summary>
    private readonly Action _changed;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(LineTotalText), nameof(Error), nameof(IsValid))]
    private string _quantityText;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LineTotalText), nameof(Error), nameof(IsValid))]
    private string _unitPriceText;
    [ObservableProperty] private bool _isSelected;

    public SuggestionRow(PurchaseSuggestionLineDto dto, Action changed)
    {
        Dto = dto;
        _changed = changed;
        // A row starts selected only when the suggested quantity is above zero.
        _isSelected = dto.Suggestion.SuggestedQuantity > 0;
        _quantityText = PurchaseAssistantTexts.Quantity(dto.DraftQuantity);
        // The last price is rounded to two decimals and written with Turkish formatting. With no
        // last price the text is empty, which UnitPrice reads as null and LineTotalText shows as
        // "fiyat yok".
        _unitPriceText = dto.LastUnitPrice is { } p ? Math.Round(p, 2).ToString("0.##", Money.Turkish) : string.Empty;
    }

    public PurchaseSuggestionLineDto Dto { get; }
    public string Name => Dto.Name;
    public string Code => Dto.Code;
    public string Group => Dto.Group;
    public string UnitLabel => Dto.DraftUnitLabel;
    public string OnHandText => PurchaseAssistantTexts.Quantity(Dto.OnHand, Dto.Unit)
                                + (Dto.InTransit > 0 ? " (+" + PurchaseAssistantTexts.Quantity(Dto.InTransit) + " yolda)" : "");
    public string DailyText => "günde " + PurchaseAssistantTexts.Quantity(Dto.DailyDemand, Dto.Unit);
    public string DepletionText => Dto.EstimatedDepletionDate is { } d ? PurchaseAssistantTexts.Date(d) : "—";
    public string SuggestedText => PurchaseAssistantTexts.Suggested(Dto.Suggestion, Dto.Unit);
    public string ReasonText => Dto.Suggestion.Reason;
    public string ConfidenceText => PurchaseAssistantTexts.Confidence(Dto.Suggestion.Confidence);
    public ForecastConfidence Confidence => Dto.Suggestion.Confidence;
    public string StatusBadge => StockTexts.Badge(Dto.Status);
    public bool IsCritical => Dto.Status != StockLevelStatus.Ok;

    public decimal? Quantity => Money.TryParse(QuantityText, out var v) ? v : null;
    /// <summary>
    /// There are three results: null for blank text, -1 when the text does not parse, and otherwise
    /// the parsed value. The -1 lets Error tell an invalid price apart from a missing price.
    /// </summary>
    public decimal? UnitPrice => string.IsNullOrWhiteSpace(UnitPriceText)
        ? null : Money.TryParse(UnitPriceText, out var v) ? v : -1m;
    /// <summary>
    /// For example, quantity 3 and price 2,5 give Money.Round(7.5). A missing, unparsable or
    /// negative input gives 0.
    /// </summary>
    public decimal LineTotal => Quantity is { } q && UnitPrice is { } p && p >= 0 ? Money.Round(q * p) : 0m;
    public string LineTotalText => UnitPrice is null ? "fiyat yok" : Money.Format(LineTotal);
    /// <summary>
    /// Quantity must parse and be above zero. A blank price is allowed; only an unparsable or
    /// negative price is an error.
    /// </summary>
    public string? Error => Quantity is not > 0 ? "Miktar sıfırdan büyük olmalı"
        : UnitPrice is < 0 ? "Fiyat geçersiz" : null;
    public bool IsValid => Error is null;

    /// <summary>
    /// Quantity!.Value throws when the quantity text does not parse, so only call this on rows
    /// where IsValid is true. Unit is sent only when there is no conversion, Reason is cut to 300
    /// characters, and SupplierName is sent only when there is no supplier id.
    /// </summary>
    public PurchaseDraftLineRequest ToRequest() => new()
    {
        StockItemId = Dto.StockItemId,
        Quantity = Quantity!.Value,
        Unit = Dto.DraftConversionId is null ? Dto.DraftUnit : null,
        ConversionId = Dto.DraftConversionId,
        UnitPrice = UnitPrice is { } p && p >= 0 ? UnitPrice : null,
        VatRate = Dto.LastVatRate,
        SuggestedStockQuantity = Dto.Suggestion.SuggestedQuantity,
        Reason = Dto.Suggestion.Reason.Length > 300 ? Dto.Suggestion.Reason[..300] : Dto.Suggestion.Reason,
        SupplierId = Dto.SupplierId,
        SupplierName = Dto.SupplierId is null ? Dto.SupplierName : null,
    };

    partial void OnQuantityTextChanged(string value) => _changed();
    partial void OnUnitPriceTextChanged(string value) => _changed();
    partial void OnIsSelectedChanged(bool value) => _changed();
}

public sealed partial class SupplierGroup : ObservableObject
{
    /// <summary>
    /// True while the group itself is changing rows or AllSelected. It stops each row change from
    /// triggering its own Refresh, and stops Refresh's write to AllSelected from being pushed back
    /// onto the rows.
    /// </summary>
    private bool _bulk;

    [ObservableProperty] private bool? _allSelected;
    [ObservableProperty] private string _selectedText = string.Empty;

    public SupplierGroup(PurchaseSupplierGroupDto dto, Action changed)
    {
        Dto = dto;
        // Each row's callback refreshes this group's summary, unless a bulk change is running, and
        // then calls the outer callback.
        Rows = new(dto.Lines.Select(l => new SuggestionRow(l, () => { if (!_bulk) Refresh(); changed(); })));
        Refresh();
    }

    public PurchaseSupplierGroupDto Dto { get; }
    public ObservableCollection<SuggestionRow> Rows { get; }
    public string SupplierName => Dto.SupplierName;

    public string LeadTimeText => Dto.LeadTimeDays == 1 ? "Teslim 1 gün" : $"Teslim {Dto.LeadTimeDays} gün";

    public string EstimatedText => $"Öneri tutarı {Money.Format(Dto.EstimatedNetTotal)} (KDV dahil {Money.Format(Dto.EstimatedGrossTotal)})";

    public IEnumerable<SuggestionRow> Selected => Rows.Where(r => r.IsSelected);

    internal void Refresh()
    {
        var selected = Rows.Where(r => r.IsSelected).ToList();
        SelectedText = $"{selected.Count}/{Rows.Count} kalem · {Money.Format(selected.Sum(r => r.LineTotal))}";
        _bulk = true;
        // For example, 2 of 5 rows selected gives null (indeterminate), 0 gives false, and 5 gives
        // true.
        AllSelected = selected.Count == 0 ? false : selected.Count == Rows.Count ? true : null;
        _bulk = false;
    }

    partial void OnAllSelectedChanged(bool? value)
    {
        // The indeterminate value leaves the rows unchanged.
        if (value is null || _bulk) return;
        _bulk = true;
        // Each row still calls the outer callback but skips Refresh, so the summary is computed
        // once, after the loop.
        foreach (var row in Rows) row.IsSelected = value.Value;
        _bulk = false;
        Refresh();
    }
}

public sealed record DraftRow(PurchaseDraftSummaryDto Dto)
{
    public string Code => Dto.Code;
    /// <summary>
    /// Falls back to the draft code when there is no slip number.
    /// </summary>
    public string SlipNo => string.IsNullOrEmpty(Dto.SlipNo) ? Dto.Code : Dto.SlipNo!;
    public string SupplierText => Dto.SupplierName ?? "Tedarikçisiz";
    public string StatusText => PurchaseAssistantTexts.Status(Dto.Status);
    public string StatusTag => PurchaseAssistantTexts.StatusTag(Dto.Status);
    public bool IsOpen => Dto.Status == PurchaseDraftStatus.Open;
    public bool IsActive => Dto.Status is PurchaseDraftStatus.Open or PurchaseDraftStatus.Sent;
    public string ExpectedText => Dto.ExpectedDate is { } d ? "Teslim " + PurchaseAssistantTexts.Date(d) : string.Empty;
    public string CreatedText => $"{Dto.CreatedAt.LocalDateTime:dd.MM.yyyy HH:mm} · {Dto.CreatedByName}";
    /// <summary>
    /// Shows the gross total when it is positive and the net total otherwise.
    /// </summary>
    public string TotalText => Money.Format(Dto.GrossTotal > 0 ? Dto.GrossTotal : Dto.NetTotal);
    public string LinesText => $"{Dto.LineCount} kalem";
    public string? PostedText => Dto.PostedDocumentCode is { } code ? "→ " + code : null;
}

public sealed partial class DraftLineRow : ObservableObject
{
    private readonly Action _changed;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(LineTotalText), nameof(Error), nameof(QuantityNote))]
    private string _quantityText;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LineTotalText), nameof(Error))]
    private string _unitPriceText;
    /// <summary>
    /// Marks the line for removal; a marked line never reports an error.
    /// </summary>
    [ObservableProperty] private bool _remove;

    public DraftLineRow(PurchaseDraftLineDto dto, Action changed)
    {
        Dto = dto;
        _changed = changed;
        _quantityText = PurchaseAssistantTexts.Quantity(dto.Quantity);
        // Keeps up to four decimals, where suggestion rows round to two.
        _unitPriceText = dto.UnitPrice is { } p ? p.ToString("0.####", Money.Turkish) : string.Empty;
    }

    public PurchaseDraftLineDto Dto { get; }
    public string Name => Dto.StockItemName;
    public string UnitLabel => Dto.UnitLabel;
    public string QuantityNote
    {
        get
        {
            // Text that does not parse falls back to the saved quantity.
            var quantity = Quantity ?? Dto.Quantity;
            // This is the number of stock units per order unit on the saved line. For example, 2
            // boxes stored as 24 units gives 12, so typing 3 yields a stock quantity of 36. A
            // saved quantity of zero uses a ratio of 1.
            var ratio = Dto.Quantity > 0 ? Dto.StockQuantity / Dto.Quantity : 1;
            return OrderSlipPdf.QuantityText(Dto with { Quantity = quantity, StockQuantity = Math.Round(quantity * ratio, 4) });
        }
    }

    public string SuggestedText => Dto.SuggestedStockQuantity is { } q
        ? "Öneri " + PurchaseAssistantTexts.Quantity(q, Dto.StockUnit) : "Elle eklendi";

    public string? ReasonText => Dto.Reason;

    public decimal? Quantity => Money.TryParse(QuantityText, out var v) ? v : null;
    public decimal? UnitPrice => string.IsNullOrWhiteSpace(UnitPriceText)
        ? null : Money.TryParse(UnitPriceText, out var v) ? v : -1m;
    public decimal LineTotal => Quantity is { } q && UnitPrice is { } p && p >= 0 ? Money.Round(q * p) : 0m;
    public string LineTotalText => UnitPrice is null ? "fiyat yok" : Money.Format(LineTotal);

    /// <summary>
    /// Removal is checked first, so a line marked for deletion passes even with invalid text.
    /// </summary>
    public string? Error => Remove ? null
        : Quantity is not > 0 ? "Miktar sıfırdan büyük olmalı"
        : UnitPrice is < 0 ? "Fiyat geçersiz" : null;

    /// <summary>
    /// Like SuggestionRow.ToRequest, this throws when the quantity text does not parse. Unit is
    /// sent only when there is no conversion.
    /// </summary>
    public PurchaseDraftLineRequest ToRequest() => new()
    {
        StockItemId = Dto.StockItemId,
        Quantity = Quantity!.Value,
        Unit = Dto.ConversionId is null ? Dto.Unit : null,
        ConversionId = Dto.ConversionId,
        UnitPrice = UnitPrice is { } p && p >= 0 ? UnitPrice : null,
        VatRate = Dto.VatRate,
        SuggestedStockQuantity = Dto.SuggestedStockQuantity,
        Reason = Dto.Reason,
    };

    partial void OnQuantityTextChanged(string value) => _changed();
    partial void OnUnitPriceTextChanged(string value) => _changed();
    partial void OnRemoveChanged(bool value) => _changed();
}
