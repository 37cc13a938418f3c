namespace Galvotec.Pos.Contracts.Reports.Executive;

/// <summary>
/// Cuerpo de GET /reports/executive/filters/options.
/// Precarga opciones de dropdowns e indica si el usuario tiene permisos de costos.
/// </summary>
public sealed record ExecFilterOptionsDto(
    IReadOnlyList<FilterOptionDto> Areas,
    IReadOnlyList<FilterOptionDto> Categories,
    IReadOnlyList<FilterOptionDto> Users,
    DateOnly Today,
    int DayStartHour,
    bool HasCostAccess
);
