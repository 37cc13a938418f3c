using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Reporting;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Services;

/// <summary>
/// Static query helpers over PosDbContext; they return IQueryable so callers can compose further
/// filters before the database runs anything.
/// </summary>
internal static class BusinessDayQueries
{
    /// <summary>Business days up to <paramref name="upTo"/> that took sales (a closed order); trial
    /// sales count only with <paramref name="includeTrial"/>.</summary>
    public static IQueryable<DateOnly> SoldDays(PosDbContext db, bool includeTrial, DateOnly upTo)
        => db.Orders.AsNoTracking()
            .Where(o => o.BusinessDate <= upTo && o.Status == OrderStatus.Closed && (includeTrial || !o.IsTrialSale))
            .Select(o => o.BusinessDate)
            .Distinct();

    /// <summary>
    /// Zamknięte dni rozliczeniowe do <paramref name="upTo"/> włącznie, w których po zamknięciu
    /// pojawiły się zmiany: zamówienia otwarte lub zmienione po zamknięciu, sesje kasowe otwarte
    /// lub rozpoczęte po zamknięciu albo anulowania fiskalne wykonane po zamknięciu.
    /// </summary>
    public static IQueryable<DateOnly> DaysChangedAfterClose(PosDbContext db, bool includeTrial, DateOnly upTo)
    {
        // A day counts when any order, till session or fiscal cancellation for its date postdates
        // ClosedAt. An open session flags the day regardless of timing. Trial sales are skipped
        // unless includeTrial; sessions and cancellations ignore that flag.
        return db.BusinessDays
            .AsNoTracking()
            .Where(
                d => d.Date <= upTo
                     && (db.Orders.Any(
                             o => o.BusinessDate == d.Date
                                  && (includeTrial || !o.IsTrialSale)
                                  && (o.OpenedAt > d.ClosedAt || o.UpdatedAt > d.ClosedAt)
                         )
                         || db.CashRegisterSessions.Any(
                             s => s.BusinessDate == d.Date
                                  && (s.Status == CashSessionStatus.Open || s.OpenedAt > d.ClosedAt)
                         )
                         || db.FiscalCancellations.Any(
                             c => c.BusinessDate == d.Date && c.At > d.ClosedAt
                         ))
            )
            .Select(
                d => d.Date
            );
    }
}
