/*
 * Edits and displays stock document lines. DocLineEdit keeps a line's price, VAT, expiry and lot
 * text on top of the quantity and unit handling it inherits. It parses that text to decimals,
 * derives totals and hint texts, and builds a StockDocumentLineRequest. Price and VAT edits call
 * Changed; OnChanged then re-announces every derived property. The document type is read through a
 * delegate, so after a type switch RefreshType makes the line follow it. DocLineRow formats a
 * saved line DTO for read-only display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.ViewModels.Inventory;

/// <summary>
/// Stok kartlı belge satırı: miktar (+ birim), birim fiyat, KDV ve gerekirse SKT/parti.
/// </summary>
public sealed partial class DocLineEdit : ItemQuantityEdit
{
    /// <summary>
    /// Invoked on every use rather than cached, so expiry visibility, VAT handling and the
    /// preferred unit follow the document's current type.
    /// </summary>
    private readonly Func<StockDocumentType> _type;

    /// <summary>
    /// True only while UseLastPrice writes UnitPrice, so OnUnitPriceChanged can tell that write
    /// apart from a user edit.
    /// </summary>
    private bool _settingLastPrice;
    /// <summary>Son alış/maliyet fiyatının uygulandığı birim — kullanıcı fiyatı değiştirince temizlenir.</summary>
    private UnitOption? _lastPriceUnit;

    [ObservableProperty]
    private string _unitPrice = string.Empty;

    [ObservableProperty]
    private string _vat = "10";

    [ObservableProperty]
    private DateTime? _expiry;

    [ObservableProperty]
    private string? _lot;

    public DocLineEdit(Action changed, Func<StockDocumentType> type) : base(changed)
    {
        _type = type;
    }

    /// <summary>Son alış/maliyet fiyatını seçili birime çevirerek doldurur.</summary>
    internal void UseLastPrice()
    {
        var item = Item;
        if (item is null || Unit is null)
        {
            return;
        }
        // Falls back to average cost when the last purchase cost is not positive. If neither is
        // positive, the price is left as it is and no unit is remembered.
        var last = item.LastPurchaseCost > 0 ? item.LastPurchaseCost : item.AverageCost;
        _lastPriceUnit = last > 0 ? Unit : null;
        if (last <= 0)
        {
            return;
        }
        _settingLastPrice = true;
        // Costs are per stock unit, so they are scaled by the unit's factor. For example, 0.05 per
        // gr with a kg factor of 1000 gives "50".
        UnitPrice = (last * Unit.FactorToStock).ToString("0.####", Money.Turkish);
        _settingLastPrice = false;
    }

    partial void OnUnitPriceChanged(string value)
    {
        // A typed price breaks the link to the last price, so a later unit change will not
        // overwrite it.
        if (!_settingLastPrice)
        {
            _lastPriceUnit = null;
        }
        Changed();
    }

    partial void OnVatChanged(string value) => Changed();

    protected override UnitOption PreferredUnit(StockItemDto item, IReadOnlyList<UnitOption> units)
    {
        // Purchases prefer the item's default purchase conversion, but only if it is among the
        // offered units. Otherwise the first option is used.
        var type = _type();
        if (type == StockDocumentType.Purchase &&
            item.DefaultPurchaseConversionId is { } defaultPurchase &&
            units.FirstOrDefault(u => u.ConversionId == defaultPurchase) is { } purchaseUnit)
        {
            return purchaseUnit;
        }
        return units.FirstOrDefault()!;
    }

    public decimal? UnitPriceValue => Money.TryParse(UnitPrice, out var value) ? value : null;

    public decimal? VatValue => Money.TryParse(Vat, out var value) ? value : null;

    /// <summary>
    /// Expiry and lot apply only to expiry-tracked items on purchase or opening documents.
    /// </summary>
    public bool ShowExpiry => Item?.TracksExpiry == true && _type() is StockDocumentType.Purchase
        or StockDocumentType.Opening;

    /// <summary>
    /// An unparsable quantity gives zero totals. When the document type does not allow VAT, the
    /// rate is passed as 0 whatever was typed.
    /// </summary>
    public DocumentLineTotals Totals => QuantityValue is { } quantity
        ? DocumentMath.Line(quantity, UnitPriceValue, DocumentMath.AllowsVat(_type()) ? VatValue : 0)
        : DocumentLineTotals.Zero;

    /// <summary>
    /// Shown only for converted units. It pairs the entered quantity with its stock-unit
    /// equivalent.
    /// </summary>
    public string? StockQuantityText => Item is not null && Unit is { FactorToStock: not 1 } unit && QuantityValue is { } value
        ? $"{StockUnits.FormatQuantity(value)} {unit.Label} = {StockUnits.FormatQuantity(StockUnits.ToStock(value, unit), Item.Unit)}"
        : null;

    /// <summary>Fiyat sipariş biriminde: "50 ₺/kg · 0,05 ₺/gr" — stok birimine çevrilince ne ettiği görünur.</summary>
    public string? PriceHintText => Item is not null && Unit is { FactorToStock: not 1 } unit
                                    && UnitPriceValue is { } price && unit.FactorToStock > 0
        ? $"{price.ToString("N2", Money.Turkish)} ₺/{unit.Label} · "
          + StockUnits.FormatUnitCost(price / unit.FactorToStock, Item.Unit)
        : null;

    public string NetText => Money.Format(Totals.Net);

    public string GrossText => Money.Format(Totals.Gross);

    protected override void OnChanged()
    {
        // Başka bir birim seçilince son fiyatı yeni birime göre yeniden doldur
        if (_lastPriceUnit is not null && Unit is not null && _lastPriceUnit != Unit)
        {
            UseLastPrice();
        }
        // Derived values have no backing fields, so each one is re-announced after any change.
        OnPropertyChanged(nameof(Totals));
        OnPropertyChanged(nameof(StockQuantityText));
        OnPropertyChanged(nameof(PriceHintText));
        OnPropertyChanged(nameof(NetText));
        OnPropertyChanged(nameof(GrossText));
        OnPropertyChanged(nameof(ShowExpiry));
    }

    /// <summary>Belge tipi sonradan değiştiğinde ekranı yeniler.</summary>
    internal void RefreshType() => OnChanged();

    /// <summary>
    /// Item, a parsed quantity and a unit must all be present. The price and vat flags decide
    /// whether price and VAT rate are sent. Expiry and lot are dropped unless ShowExpiry holds, and
    /// the lot is trimmed.
    /// </summary>
    internal StockDocumentLineRequest ToRequest(bool price, bool vat) => new()
    {
        StockItemId = Item!.Id,
        Quantity = QuantityValue!.Value,
        // Serbest birimde stok birimi zaten kartta; Unit yalnız sayım birimini fiyatlı taşır
        Unit = Unit!.ConversionId is null ? Unit.Unit : null,
        ConversionId = Unit!.ConversionId,
        UnitPrice = price ? UnitPriceValue : null,
        VatRate = vat ? VatValue : null,
        ExpiryDate = ShowExpiry && Expiry is { } date ? DateOnly.FromDateTime(date) : null,
        LotNo = ShowExpiry && !string.IsNullOrWhiteSpace(Lot) ? Lot.Trim() : null,
    };
}

/// <summary>Belge satırının görünüm satırı.</summary>
public sealed record DocLineRow(StockDocumentLineDto Dto)
{
    /// <summary>
    /// The stock-unit equivalent is appended in parentheses only when the entered unit's label
    /// differs from the stock unit's label.
    /// </summary>
    public string QuantityText => $"{StockUnits.FormatQuantity(Dto.EnteredQuantity)} {Dto.UnitLabel}"
                                  + (Dto.UnitLabel == StockUnits.Label(Dto.StockUnit)
                                      ? string.Empty
                                      : $" (= {StockUnits.FormatQuantity(Dto.Quantity, Dto.StockUnit)})");

    public string PriceText => Dto.UnitPrice.HasValue ? Money.Format(Dto.UnitPrice.Value) : "—";

    public string VatText => Dto.VatRate.HasValue ? $"%{Dto.VatRate.Value.ToString("0.##", Money.Turkish)}" : "—";

    public string NetText => Money.Format(Dto.NetAmount);

    public string CostText => StockUnits.FormatUnitCost(Dto.UnitCost, Dto.StockUnit);

    public string? ExpiryText => Dto.ExpiryDate is { } date
        ? date.ToString("dd.MM.yyyy", Money.Turkish) + (Dto.LotNo is null ? string.Empty : $" · {Dto.LotNo}")
        : null;

    /// <summary>
    /// Filled only for counted lines. A missing system quantity, difference or difference value is
    /// printed as 0.
    /// </summary>
    public string? CountText => Dto.CountedQuantity is { } counted
        ? string.Format(Strings.Doc_CountLine, StockUnits.FormatQuantity(Dto.SystemQuantity ?? 0),
            StockUnits.FormatQuantity(counted), StockUnits.FormatQuantity(Dto.Difference ?? 0),
            Money.Format(Dto.DifferenceValue ?? 0))
        : null;
}
