namespace Galvotec.Pos.Server.Reporting;

/// <summary>
/// Per-staff totals of closed orders (<see cref="ExecReportService.StaffTotalsAsync"/>): orders, guests, net sales,
/// comps, voids and discounts. <see cref="Name"/> is null for someone who owns no closed order.
/// </summary>
public sealed record StaffTotals(
    Guid UserId,
    string? Name,
    int Orders,
    int Guests,
    decimal Net,
    decimal CompTotal,
    int CompCount,
    decimal VoidTotal,
    int VoidCount,
    decimal DiscountTotal);
