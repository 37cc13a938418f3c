/*
 * Builds the end-of-day (Z) report for one business day, plus a tally of trial-sale orders held
 * out of it. It reads the day's orders with lines, modifiers and payments, the day's cash sessions
 * with movements, loyalty top-ups and returns, then hands them all to EndOfDayReportBuilder.
 */
using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Reporting;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Services;

/// <summary>
/// DB-backed report service. Builds the <see cref="EndOfDayReport"/> Z read-model
/// and a per-operator shift (X) report, then prints them with the Z/X-report print profiles via
/// the existing receipt transport.
/// </summary>
public sealed partial class ReportService
{
    private async Task<(EndOfDayReport Report, TrialSplit Trial)> BuildEndOfDayReportWithTrialsAsync(DateOnly day, CancellationToken ct)
    {
        var settings = await _settings.GetAsync(_db, ct);
        // Two-read (days are small): the day's Orders, then its CashRegisterSessions + CashMovements.
        var orders = await _db.Orders
            .AsNoTracking()
            .Include(o => o.Lines).ThenInclude(l => l.Modifiers)
            .Include(o => o.Payments)
            .AsSplitQuery()
            .Where(o => o.BusinessDate == day)
            .ToListAsync(ct);

        // Under a non-trial license, orders flagged IsTrialSale are split off and left out of the
        // report; under a trial license they stay in, so the split's count and total are zero.
        var isTrial = _license.Current.IsTrial;
        var trialOrders = !isTrial
            ? orders.Where(o => o.IsTrialSale).ToList()
            : new List<Galvotec.Pos.Core.Orders.Order>();
        if (trialOrders.Count > 0)
            orders = orders.Where(o => !o.IsTrialSale).ToList();

        var sessions = await _db.CashRegisterSessions.AsNoTracking()
            .Include(s => s.Movements)
            .Where(s => s.BusinessDate == day)
            .ToListAsync(ct);

        var cashSales = new Dictionary<Guid, decimal>();
        // Only open sessions get a live cash-sales figure; closed sessions get no dictionary
        // entry.
        foreach (var session in sessions.Where(s => s.Status == CashSessionStatus.Open))
            cashSales[session.Id] = await _cash.CashSalesAsync(session.Id, ct);

        var topUps = await _db.LoyaltyCounterTopUps
            .AsNoTracking()
            .Where(t => t.BusinessDate == day)
            .ToListAsync(ct);

        var returns = await LoadReturnsAsync(day, day, ct);

        // The split sums TotalAmount of the excluded orders, so trial sales of 5.00 and 7.50 give
        // count 2 and total 12.50.
        return (EndOfDayReportBuilder.Build(day, orders, sessions, cashSales, _clock.Now,
                   settings.CurrencyCode, topUps, returns),
                new TrialSplit(
                    isTrial,
                    trialOrders.Count,
                    trialOrders.Sum(o => o.TotalAmount)));
    }
}
