using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Licensing;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Services;

/// <summary>
/// Licence gate of the business day: a new day (no order and no cash session on it yet) starts only
/// under a licence that lets the till operate; a day already under way runs on to its close.
/// </summary>
internal static class LicenseDayGate
{
    public static async Task EnsureCanStartBusinessDayAsync(ServerLicense license, PosDbContext db, BusinessClock clock, CancellationToken ct)
    {
        var day = await clock.GetBusinessDateAsync(db, ct);
        var started = await db.Orders.AnyAsync(o => o.BusinessDate == day, ct)
            || await db.CashRegisterSessions.AnyAsync(s => s.BusinessDate == day, ct);
        if (!started)
            license.RequireOperational();
    }
}
