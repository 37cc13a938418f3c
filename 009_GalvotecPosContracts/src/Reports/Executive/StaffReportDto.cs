namespace Galvotec.Pos.Contracts.Reports.Executive;

/// <summary>
/// Satıcı (garson) başına satış.
/// </summary>
public sealed record StaffReportDto(
    string Currency,
    ExecReportFilter Filter,
    decimal TotalNetSales,
    int TotalOrders,
    IReadOnlyList<StaffRowDto> Rows);
