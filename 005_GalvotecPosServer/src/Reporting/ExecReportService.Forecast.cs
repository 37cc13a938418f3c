/*
 * Sums the totals of closed orders per business date over a window ending today, optionally
 * excluding trial sales, and hands those sums and the earliest matching business date to the
 * forecaster.
 */
using System.Text.Json;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Reporting;

public sealed partial class ExecReportService
{
    /// <summary>Forecasts sales from the daily totals of paid orders in the 56 days up to <paramref name="today"/>.</summary>
    public async Task<SalesForecastDto?> GetForecastAsync(
        bool includeTrial,
        DateOnly today,
        CancellationToken ct)
    {
        // One shared filter feeds both the daily sums and the earliest-date lookup, so both use
        // the same status and trial rules.
        IQueryable<Order> payments = _db.Orders.AsNoTracking()
            .Where(o => o.Status == OrderStatus.Closed
                     && (includeTrial || !o.IsTrialSale));

        // Both ends are inclusive, so the window covers 57 dates, and dates with no orders get no
        // dictionary entry.
        DateOnly from = today.AddDays(-56);
        var dailyRows = await payments
            .Where(o => o.BusinessDate >= from && o.BusinessDate <= today)
            .GroupBy(o => o.BusinessDate)
            .Select(g => new { Date = g.Key, Sum = g.Sum(o => o.TotalAmount) })
            .ToDictionaryAsync(x => x.Date, x => x.Sum, ct);

        // The nullable cast makes an empty result return null instead of throwing; this scan
        // ignores the window.
        DateOnly? openSinceForForecast = await payments
            .MinAsync(o => (DateOnly?)o.BusinessDate, ct);

        return Galvotec.Pos.Contracts.Reports.Executive.SalesForecaster.Forecast(
            dailyRows, today, openSinceForForecast);
    }
}
