/*
 * Reads one business day's fiscal returns untracked, either totalling their amounts per payment
 * kind or listing them as DTOs in time order; both methods return null when the day has none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore;

using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Data;
namespace Galvotec.Pos.Server.Services;

public sealed partial class ReportService
{
    public async Task<FiscalReturnSummaryDto?> GetFiscalReturnSummaryAsync(DateOnly day, CancellationToken ct)
    {
        // Only the four amount columns are fetched; the sums then run in memory over those rows.
        List<(decimal Amount, decimal CashAmount, decimal CardAmount, decimal MealCardAmount)> rows =
            await _db.FiscalReturns.AsNoTracking()
                .Where(fiscalReturn => fiscalReturn.BusinessDate == day)
                .Select(fiscalReturn => new ValueTuple<decimal, decimal, decimal, decimal>(fiscalReturn.Amount, fiscalReturn.CashAmount, fiscalReturn.CardAmount, fiscalReturn.MealCardAmount))
                .ToListAsync(ct);

        // Null rather than zeros lets callers tell a day without returns from one whose returns
        // total zero.
        if (rows.Count == 0)
        {
            return null;
        }

        return new FiscalReturnSummaryDto(
            rows.Count,
            rows.Sum(row => row.Amount),
            rows.Sum(row => row.CashAmount),
            rows.Sum(row => row.CardAmount),
            rows.Sum(row => row.MealCardAmount));
    }

    public async Task<IReadOnlyList<FiscalReturnDto>?> GetFiscalReturnsAsync(DateOnly day, CancellationToken ct)
    {
        List<FiscalReturn> returns = await _db.FiscalReturns.AsNoTracking()
            .Where(fiscalReturn => fiscalReturn.BusinessDate == day)
            .OrderBy(fiscalReturn => fiscalReturn.At)
            .ToListAsync(ct);

        // Mapping keeps the At order, so returns at 09:10 and 14:05 come back in that order.
        return returns.Count == 0 ? null : returns.Select(OrderService.ToReturnDto).ToList();
    }

}
