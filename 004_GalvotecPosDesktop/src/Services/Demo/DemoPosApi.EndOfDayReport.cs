using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Contracts.Settings;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;
using System;
using System.Linq;
namespace Galvotec.Pos.Desktop.Services.Demo;

public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
private EndOfDayReportDto BuildEndOfDayReport(DateOnly businessDate)
    {
        // Orders are selected by their business date field, so a day that runs past midnight stays
        // in one report.
        var dayOrders = _orders.Values.Where(order => order.BusinessDate == businessDate).ToList();
        var completed = dayOrders.Where(order => order.Status == OrderStatus.Closed).ToList();
        // Returned orders are counted together with cancelled ones.
        var cancelled = dayOrders.Where(order => order.Status is OrderStatus.Cancelled or OrderStatus.Cancelled).ToList();
        // Each line's totals are computed once here and reused by every aggregate below.
        var lines = completed.SelectMany(order => order.Lines).ToList()
            .Select(line => (Line: line, Totals: Calc(line))).ToList();

        decimal grossSales = lines.Sum(x => x.Totals.Item1);
        decimal menuGrossSales = lines.Where(x => x.Line.FromSetMenu).Sum(x => x.Totals.Item1);
        decimal extraGrossSales = lines.Where(x => !x.Line.FromSetMenu).Sum(x => x.Totals.Item2);
        decimal discountTotal = completed.Sum(order => Calc(order).Discount);
        decimal totalAmount = completed.Sum(order => Calc(order).Total);

        // Tax rows are grouped by exact rate, so one rate seen on many orders gives one row whose
        // amounts are summed.
        var taxBreakdown = completed
            .SelectMany(order => ToDto(order).TaxBreakdown)
            .GroupBy(t => t.RatePercent)
            .Select(g => new TaxRateTotalDto(g.Key, g.Sum(x => x.GrossAmount), g.Sum(x => x.NetAmount), g.Sum(x => x.TaxAmount)))
            .ToList();

        // Voided payments are excluded, and each type and meal card type pair gets its own row.
        var paymentBreakdown = (from p in completed.SelectMany(order => order.Payments) where !p.IsVoided group p by new { p.Type, p.MealCardType } into g select new PaymentTypeTotalDto(g.Key.Type, g.Key.MealCardType, g.Count(), g.Sum(x => x.Amount))).ToList();

        var orderTypeBreakdown = completed.GroupBy(order => order.Type)
            .Select(g => new OrderTypeTotalDto(g.Key, g.Count(), g.Sum(order => Calc(order).Total)))
            .ToList();

        // Void lines are left out of product sales but are still in the gross sales lines above.
        // Products group by id and take the name from the first line, so a renamed product stays
        // in one row.
        var productSales = lines.Where(x => x.Line.Status != LineStatus.Voided)
            .GroupBy(x => x.Line.Product.Id)
            .Select(g => new ProductSalesLineDto(g.Key, g.First().Line.Product.Name, g.Sum(x => x.Line.Quantity), g.Sum(x => x.Totals.Item3), g.Where(x => x.Line.FromSetMenu).Sum(x => x.Line.Quantity), 0m, null, null, null))
            .OrderByDescending(p => p.Amount)
            .ToList();

        var userSales = completed.GroupBy(order => new { order.CreatedById, order.CreatedByName })
            .Select(g => new UserSalesLineDto(g.Key.CreatedById, g.Key.CreatedByName, g.Count(), g.Sum(order => Calc(order).Total), g.Sum(order => order.GuestCount)))
            .OrderByDescending(u => u.Amount)
            .ToList();

        // Void lines come from every order of the day, not only completed ones, so voids on
        // cancelled or returned orders are counted too. Each amount is unit price times quantity,
        // rounded per line.
        var voidLines = dayOrders
            .SelectMany(order => order.Lines.Where(line => line.Status == LineStatus.Voided).Select(line => new VoidLineDto(order.Number, line.Product.Name, line.Quantity, Money.Round(line.UnitPrice * line.Quantity), line.VoidReason, line.VoidedByName, null, line.VoidedAt, line.VoidedAfterKitchenTicket)))
            .ToList();

        // The open session is appended to the closed ones and may be null. The filter drops it in
        // that case and keeps only sessions for this business date.
        var cashSessions = _closedSessions.Append(_activeCashSession)
            .Where(session => session is not null && session.BusinessDate == businessDate)
            .Select(session =>
            {
                var reconciled = ShapeSession(session, true);
                return new CashSessionSummaryDto(
                    session.Id,
                    session.RegisterName,
                    session.Status,
                    session.OpeningFloat,
                    reconciled.CashSales ?? 0m,
                    session.Movements.Where(m => m.Type == CashMovementType.In).Sum(m => m.Amount),
                    session.Movements.Where(m => m.Type == CashMovementType.Out).Sum(m => m.Amount),
                    reconciled.ExpectedCash,
                    reconciled.CountedCash,
                    reconciled.Difference);
            })
            .ToList();

        var taxTotal = taxBreakdown.Sum(t => t.TaxAmount);
        // The average order value returns zero when there are no completed orders, which avoids
        // dividing by zero. Net sales are the total minus the tax summed from the rate breakdown.
        return new EndOfDayReportDto(
            businessDate,
            DateTimeOffset.Now,
            _settings.CurrencyCode,
            _businessDays.Any(d => d.Date == businessDate),
            completed.Count,
            dayOrders.Count(order => order.Status is OrderStatus.Open or OrderStatus.PartiallyPaid),
            dayOrders.Where(order => order.Status is OrderStatus.Open or OrderStatus.PartiallyPaid).Sum(order => Calc(order).Total),
            cancelled.Count,
            completed.Sum(order => order.GuestCount),
            grossSales,
            extraGrossSales,
            menuGrossSales,
            lines.Count(x => x.Line.FromSetMenu),
            discountTotal,
            0m,
            totalAmount,
            taxTotal,
            totalAmount - taxTotal,
            completed.Count == 0 ? 0m : Money.Round(totalAmount / completed.Count),
            voidLines.Count,
            voidLines.Sum(v => v.Amount),
            completed.Count(order => order.FiscalNumber != null),
            paymentBreakdown,
            taxBreakdown,
            orderTypeBreakdown,
            productSales,
            userSales,
            voidLines,
            cashSessions,
            false,
            0,
            0m,
            BuildCounterTopUpSummary(businessDate),
            0,
            _businessDays.Any(d => d.Date == businessDate) ? null : FirstPendingDay(businessDate),
            NieprzeniesionePreOrdery(businessDate),
            OdrzuconePreOrdery(businessDate),
            null,
            null,
            0,
            0,
            0,
            0m,
            null,
            null);
    }
}
