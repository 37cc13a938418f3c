using System.Text.Json.Serialization;

namespace Galvotec.Pos.Contracts.Reports;

/// <summary>Sıralama: miktar / tutar / ad.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ProductSalesSort
{
    /// <summary>
    /// The values travel as names, so renaming a member breaks saved requests.
    /// </summary>
    Quantity = 0,
    Amount = 1,
    Name = 2
}

/// <summary>Zaman bazında gruplama.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ProductSalesGrouping
{
    /// <summary>
    /// None means no time grouping. The other values go from finest to coarsest.
    /// </summary>
    None = 0,
    Day = 1,
    Week = 2,
    Month = 3,
    Year = 4,

    // Groupings by what was sold rather than by time.
    ByProduct = 5,
    ByCategory = 6,
    ByUser = 7,
    ByChannel = 8,
    ByHour = 9
}
