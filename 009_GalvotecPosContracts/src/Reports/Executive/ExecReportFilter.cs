using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Reports.Executive;

/// <summary>
/// Filtro compartido entre todos los endpoints GET de /reports/executive/*.
/// From/To son obligatorios.
/// </summary>
public sealed partial record ExecReportFilter
{
    /// <summary>Fecha inicio del período actual (inclusiva).</summary>
    public required DateOnly From { get; init; }

    /// <summary>Fecha fin del período actual (inclusiva).</summary>
    public required DateOnly To { get; init; }

    /// <summary>Cómo comparar. Ver <see cref="ComparisonMode"/>.</summary>
    public ComparisonMode Compare { get; init; } = ComparisonMode.PreviousPeriod;

    /// <summary>Granularidad de los puntos del gráfico de líneas.</summary>
    public ChartGranularity Granularity { get; init; }

    /// <summary>
    /// Filtros opcionales. Null significa "sin filtro".
    /// </summary>
    public Guid? AreaId { get; init; }
    /// <summary>
    /// A null here does not narrow results by category, matching the optional-filter rule above.
    /// </summary>
    public Guid? CategoryId { get; init; }
    public Guid? UserId { get; init; }
    /// <summary>
    /// Null means all payment types; a value restricts totals to that one type.
    /// </summary>
    public PaymentType? PaymentType { get; init; }

    /// <summary>Filtro horario del día (0-24).</summary>
    [Range(0, 24)]
    public int? FromHour { get; init; }

    /// <summary>
    /// Range allows 24 so an hour window can run to the end of the day; the attribute only applies
    /// when validation runs, and null skips it.
    /// </summary>
    [Range(0, 24)]
    public int? ToHour { get; init; }
}
