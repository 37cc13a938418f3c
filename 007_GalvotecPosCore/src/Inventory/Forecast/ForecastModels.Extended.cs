namespace Galvotec.Pos.Core.Inventory.Forecast;

/// <summary>One day of observed usage at the warehouse being forecast.</summary>
/// <param name="Date">Calendar day.</param>
/// <param name="Sales">Stock units sold on the day.</param>
/// <param name="Comp">Stock units comped/given away on the day.</param>
/// <param name="Waste">Stock units recorded as waste on the day.</param>
public sealed record DailyConsumption(DateOnly Date, decimal Sales, decimal Comp, decimal Waste)
{
    /// <summary>
    /// Effective demand for the day, optionally counting waste as demand. A negative total
    /// is clamped to zero.
    /// </summary>
    public decimal Demand(bool includeWaste) =>
        Math.Max(0m, Sales + Comp + (includeWaste ? Waste : 0m));
}

/// <summary>
/// One observed inbound delivery of an item, netted to a warehouse and converted back to
/// stock units.
/// </summary>
public sealed record PurchaseRecord(
    DateOnly Date,
    decimal StockQuantity,
    decimal EnteredQuantity,
    string UnitLabel,
    Guid? ConversionId,
    StockUnit? EnteredUnit,
    Guid? SupplierId,
    string? SupplierName,
    decimal? UnitPrice,
    decimal UnitCost,
    decimal? VatRate,
    string? DocumentCode = null,
    Guid? WarehouseId = null);

/// <summary>
/// A reusable purchase conversion ("pack size") that an order can be rounded up to.
/// </summary>
public sealed record PackSize(decimal Factor, string Label, Guid? ConversionId = null);

/// <summary>
/// Default settings used by the forecast engine.
/// </summary>
public sealed record ForecastSettings
{
    /// <summary>Days between placing an order and delivery.</summary>
    public int DefaultLeadTimeDays { get; init; } = 1;

    /// <summary>Days of demand each suggested order should cover.</summary>
    public int DefaultCoverageDays { get; init; } = 7;

    /// <summary>Target probability of not stocking out.</summary>
    public decimal ServiceLevelPercent { get; init; } = 95m;

    /// <summary>Whether recorded waste counts as demand.</summary>
    public bool IncludeWasteInDemand { get; init; } = true;
}
