using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Core.Inventory.Forecast;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.Services.Purchasing;

/// <summary>
/// The purchase forecast the demo runs on its own generated history: the shapes the demo keeps
/// (a day's consumption, a receipt, a pack) handed to the core forecaster that the server runs,
/// and its result in the screen's shape, the same way the server maps it.
/// </summary>
internal static class PurchaseEngine
{
    /// <summary>One day's consumption in stock units.</summary>
    internal sealed record Day(decimal Sales, decimal Comp, decimal Waste);

    /// <summary>One received purchase line.</summary>
    internal sealed record Receipt(DateOnly Date, decimal StockQuantity, decimal EnteredQuantity, string UnitLabel,
        Guid? ConversionId, Guid? SupplierId, string? SupplierName, decimal? UnitPrice, decimal UnitCost, decimal? VatRate,
        string? DocumentCode, Guid? WarehouseId);

    internal sealed record Pack(decimal Factor, string Label, Guid? ConversionId);

    internal sealed record Input(DateOnly AsOf, DateOnly? HistoryStart, IReadOnlyDictionary<DateOnly, Day> Days,
        IReadOnlyList<Receipt> Receipts, decimal OnHand, decimal InTransit, decimal? MinQuantity, Pack? Pack, StockUnit Unit,
        int LeadTimeDays, int? ReviewDays, int SeriesDays, int CoverageDays, decimal ServiceLevelPercent, bool IncludeWaste);

    internal sealed record Result(IReadOnlyList<PurchaseHistoryDto> LastPurchases, ConsumptionWindowDto Last15,
        ConsumptionWindowDto Last30, IReadOnlyList<ConsumptionPointDto> Series, decimal? Rhythm, int PurchaseDays,
        decimal? Typical, DateOnly? Depletion, int? Cover, DemandForecastDto Demand, PurchaseSuggestionDto? Suggestion);

    internal static string UnitName(StockUnit unit) => StockUnits.Label(unit);

    internal static Result Run(Input input)
    {
        var forecast = PurchaseForecaster.Forecast(new ForecastInput
        {
            AsOf = input.AsOf,
            HistoryStart = input.HistoryStart,
            Daily = input.Days.Select(d => new DailyConsumption(d.Key, d.Value.Sales, d.Value.Comp, d.Value.Waste)).ToList(),
            Purchases = input.Receipts.Select(r => new PurchaseRecord(r.Date, r.StockQuantity, r.EnteredQuantity, r.UnitLabel,
                r.ConversionId, null, r.SupplierId, r.SupplierName, r.UnitPrice, r.UnitCost, r.VatRate, r.DocumentCode,
                r.WarehouseId)).ToList(),
            OnHand = input.OnHand,
            InTransit = input.InTransit,
            MinQuantity = input.MinQuantity,
            Pack = input.Pack is { } p ? new PackSize(p.Factor, p.Label, p.ConversionId) : null,
            Unit = (Galvotec.Pos.Core.Inventory.StockUnit)(int)input.Unit,
            LeadTimeDays = input.LeadTimeDays,
            ReviewDaysOverride = input.ReviewDays,
            SeriesDays = input.SeriesDays,
            Settings = new ForecastSettings
            {
                DefaultLeadTimeDays = input.LeadTimeDays,
                DefaultCoverageDays = input.CoverageDays,
                ServiceLevelPercent = input.ServiceLevelPercent,
                IncludeWasteInDemand = input.IncludeWaste,
            },
        });
        var s = forecast.Statistics;
        var d = forecast.Demand;
        var g = forecast.Suggestion;
        return new Result(
            s.LastPurchases.Select(e => new PurchaseHistoryDto(e.Purchase.Date, e.Purchase.DocumentCode ?? string.Empty,
                e.Purchase.SupplierId, e.Purchase.SupplierName ?? string.Empty, e.Purchase.EnteredQuantity, e.Purchase.UnitLabel,
                e.Purchase.StockQuantity, e.Purchase.UnitPrice, e.Purchase.UnitCost, e.Purchase.VatRate, e.PriceChangePercent)).ToList(),
            Window(s.Last15), Window(s.Last30),
            s.Series.Select(x => new ConsumptionPointDto(x.Date, x.Sales, x.Comp, x.Waste, x.Demand, x.Observed, x.LastYearDemand)).ToList(),
            s.RhythmDays, s.PurchaseDayCount, s.TypicalPurchaseQuantity, s.EstimatedDepletionDate, s.DaysOfCover,
            new DemandForecastDto(d.DailyLevel, d.DailyStdDev, d.WeekdayFactors, d.WeekdayApplied, d.SeasonFactorAhead,
                d.SeasonFactorRecent, d.SeasonMultiplier, d.SeasonApplied, d.ClippedDays, s.HistoryDays),
            new PurchaseSuggestionDto(g.CoverageDays, g.LeadTimeDays, g.ReviewDays, s.RhythmDays, g.Need, g.SafetyStock,
                g.RawQuantity, g.SuggestedQuantity, g.SuggestedPacks, g.Pack?.ConversionId, g.Pack?.Label, g.Pack?.Factor,
                g.Confidence, g.Notes, g.Reason, null, null));
    }

    private static ConsumptionWindowDto Window(ConsumptionWindow w)
        => new(w.Days, w.ObservedDays, w.Sales, w.Comp, w.Waste, w.Demand, w.DailyAverage);
}
