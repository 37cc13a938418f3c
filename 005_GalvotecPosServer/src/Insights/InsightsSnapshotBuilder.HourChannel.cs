/*
 * Builds a one-day dashboard snapshot from closed orders and fiscal returns for a business date,
 * skipping trial sales when asked. Each event is converted to the restaurant's local time and
 * reduced to one row of hour, channel, count one and amount. That single row list is grouped
 * twice, by hour and by channel, so both totals cover the same events.
 */
using Galvotec.Pos.Contracts.Insights;
using Galvotec.Pos.Core.Orders;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Insights;

/// <summary>
/// Agregira dnevni snimak dashboard-a iz postojećih tabela — bez
/// materijalizovanih view-ova. Čas se računa u LOKALNOJ vremenskoj zoni
/// restorana, a ne u zoni servera.
/// </summary>
public sealed partial class InsightsSnapshotBuilder
{
    public async Task<(List<InsightsHourBucket> Hours, List<InsightsChannelTotal> Channels)> BuildSnapshotAsync(
        DateOnly day, bool excludeTrial, CancellationToken ct)
    {
        // Jedan skup zatvorenih (fiskalizovanih) porudžbina za ceo snapshot;
        // probne prodaje se isključuju kada je to traženo.
        var soldClosed = await _db.Orders.AsNoTracking()
            .Where(o => o.BusinessDate == day && o.Status == OrderStatus.Closed
                        && (!excludeTrial || !o.IsTrialSale))
            .Select(o => new
            {
                ClosedAt = (DateTimeOffset?)o.ClosedAt,
                o.UpdatedAt,
                o.TotalAmount,
                Type = o.Type,
                o.ChannelName
            })
            .ToListAsync(ct);
        var zone = _time.LocalTimeZone;

        // Returns are filtered by their own business date, not the order's, so a return today of
        // an older order still counts; the join only supplies type and channel.
        var returns = await _db.FiscalReturns.AsNoTracking().Where(r => r.BusinessDate == day)
            .Join(
                _db.Orders.AsNoTracking().Where(o => !excludeTrial || !o.IsTrialSale),
                r => r.OrderId, o => o.Id,
                (r, o) => new { r.At, r.Amount, o.Type, o.ChannelName })
            .ToListAsync(ct);

        // Hour comes from the already converted time, e.g. a 21:15 UTC close in a UTC+2 zone lands
        // in hour 23.
        static (int, InsightsChannel, int, decimal) ToRow(
            DateTimeOffset at, decimal amount, OrderType type, string? channelName)
            => (at.Hour, ResolveChannel(type, channelName), 1, amount);

        // A missing ClosedAt falls back to UpdatedAt; return amounts are summed as stored, so
        // their sign decides how they affect NetSales.
        var rows = soldClosed.Select(o => ToRow(TimeZoneInfo.ConvertTime(o.ClosedAt ?? o.UpdatedAt, zone), o.TotalAmount, o.Type, o.ChannelName))
            .Concat(returns.Select(r => ToRow(TimeZoneInfo.ConvertTime(r.At, zone), r.Amount, r.Type, r.ChannelName)))
            .ToList();

        // Hours with no rows are left out rather than reported as zero.
        var hours = rows.GroupBy(o => o.Item1)
            .OrderBy(g => g.Key)
            .Select(g => new InsightsHourBucket
            {
                Hour = g.Key, OrderCount = g.Sum(o => o.Item3), NetSales = g.Sum(o => o.Item4)
            })
            .ToList();
        var channels = rows.GroupBy(o => o.Item2)
            .OrderBy(g => g.Key)
            .Select(g => new InsightsChannelTotal
            {
                Channel = g.Key, OrderCount = g.Sum(o => o.Item3), NetSales = g.Sum(o => o.Item4)
            })
            .ToList();
        return (hours, channels);
    }
}
