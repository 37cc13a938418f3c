namespace Galvotec.Pos.Contracts.Reports.Executive;

/// <summary>
/// Opción mínima para poblar dropdowns de filtros cruzados.
/// Usado por /reports/executive/filters/options.
/// </summary>
public sealed record FilterOptionDto(Guid Id, string Name);
