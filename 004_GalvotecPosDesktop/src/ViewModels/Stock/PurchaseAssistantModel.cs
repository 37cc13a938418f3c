/*
 * Record types that wrap purchasing and inventory DTOs together with a stock unit and expose
 * ready-made display strings and flags for the purchase assistant view. Each computed property
 * formats on every read through PurchaseAssistantTexts and Money, so the records hold no formatted
 * state of their own.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels.Stock;

public sealed record PurchaseHistoryRow(PurchaseHistoryDto Dto, StockUnit Unit)
{
    public string DateText => PurchaseAssistantTexts.Date(Dto.Date);
    public string SupplierText => Dto.SupplierName ?? "—";
    public string DocumentText => Dto.DocumentCode ?? "";
    /// <summary>
    /// When the purchase label equals the stock unit's label, only the stock quantity is shown;
    /// otherwise the entered quantity and its label come first, followed by the quantity converted
    /// to stock units after a middle dot.
    /// </summary>
    public string QuantityText => Dto.UnitLabel == PurchaseAssistantTexts.Unit(Unit)
        ? PurchaseAssistantTexts.Quantity(Dto.StockQuantity, Unit)
        : $"{PurchaseAssistantTexts.Quantity(Dto.EnteredQuantity)} {Dto.UnitLabel} · {PurchaseAssistantTexts.Quantity(Dto.StockQuantity, Unit)}";
    public string UnitPriceText => Dto.UnitPrice is { } price
        ? Money.Format(price, "TRY") + " / " + Dto.UnitLabel
        : "—";
    public string UnitCostText => Money.Format(Dto.UnitCost, "TRY") + " / " + PurchaseAssistantTexts.Unit(Unit);
    public string ChangeText => PurchaseAssistantTexts.Percent(Dto.PriceChangePercent);
    /// <summary>
    /// A null change percent makes both PriceUp and PriceDown false, so neither direction is
    /// flagged.
    /// </summary>
    public bool PriceUp => Dto.PriceChangePercent is > 0;
    public bool PriceDown => Dto.PriceChangePercent is < 0;
}

public sealed record ConsumptionBox(string Title, ConsumptionWindowDto Dto, StockUnit Unit)
{
    public string TotalText => PurchaseAssistantTexts.Quantity(Dto.Total, Unit);
    public string DailyText => "günde " + PurchaseAssistantTexts.Quantity(Dto.DailyAverage, Unit);
    /// <summary>
    /// Comp quantities are counted together with sales in this figure.
    /// </summary>
    public string SalesText => "Satış " + PurchaseAssistantTexts.Quantity(Dto.Sales + Dto.Comp);
    public string WasteText => Dto.Waste > 0 ? "Fire " + PurchaseAssistantTexts.Quantity(Dto.Waste) : "Fire yok";
    /// <summary>
    /// The note appears only when fewer days had data than the window covers; for example, 5
    /// observed days in a 7-day window give "5 günlük veri", and a full window gives null.
    /// </summary>
    public string? CoverageNote => Dto.ObservedDays < Dto.Days ? $"{Dto.ObservedDays} günlük veri" : null;
}

public sealed record ConsumptionBar(
    System.DateOnly Date,
    decimal Value,
    decimal? LastYear,
    decimal Ratio,
    decimal? LastYearRatio,
    bool Observed,
    bool IsWeekend,
    string Label,
    string Tooltip);
