namespace Galvotec.Pos.Contracts.Reports;

/// <summary>
/// Prodaja po artiklu. <see cref="Lines"/> je uvek plosni pregled perioda (za
/// <see cref="ProductSalesGrouping.None"/> je ceo izveštaj); <see cref="Periods"/> i
/// <see cref="Totals"/> se popunjavaju samo pri grupisanju po danu/nedelji/mesecu
/// (<see cref="ProductSalesGrouping.None"/> → oba null).
/// </summary>
public sealed record ProductSalesReportDto(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<ProductSalesLineDto> Lines,
    ProductSalesGrouping GroupBy = ProductSalesGrouping.None,
    IReadOnlyList<ProductSalesPeriodDto>? Periods = null,
    ProductSalesTotalsDto? Totals = null);

/// <summary>
/// Prodaja po operateru. <see cref="Lines"/> je plosni pregled perioda.
/// </summary>
public sealed record UserSalesReportDto(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<UserSalesLineDto> Lines);

/// <summary>
/// Zatvaranje poslovnog dana. <see cref="BusinessDate"/> je opciono — kada je null,
/// zatvara se današnji poslovni dan; eksplicitan datum zatvara konkretan dan.
/// </summary>
public sealed record CloseDayRequest
{
    /// <summary>
    /// DateOnly carries no time of day or offset, so the day to close is named by its calendar date
    /// alone. Because the setter is init-only, the date can be set only while the request is being
    /// created and cannot change later.
    /// </summary>
    public DateOnly? BusinessDate { get; init; }
}

/// <summary>
/// Štampa izveštaja kraja poslovnog dana. <see cref="BusinessDate"/> je opciono.
/// </summary>
public sealed record PrintEndOfDayRequest
{
    /// <summary>
    /// A request left unset compares equal to any other unset request, since record equality
    /// compares this value.
    /// </summary>
    public DateOnly? BusinessDate { get; init; }
}
