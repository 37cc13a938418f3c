/*
 * Computes one local day's hourly activity buckets and per-channel revenue totals. Closed and
 * voided orders are timed by ClosedAt, or CreatedAt when it is null, and kept if that local time
 * falls on the day. Voided kitchen tickets lacking a pickup or a POS accept are gathered the same
 * way, and both time lists go to BucketHours.
 */
using System;
using System.Linq;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Insights;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Data;
using Galvotec.Pos.Licensing;
using Microsoft.EntityFrameworkCore;
using System.Data;

namespace Galvotec.Pos.Server.Insights;

public sealed partial class InsightsSnapshotBuilder
{
    /// <summary>
    /// Returns the hour buckets first and the channel totals second.
    /// </summary>
    private async System.Threading.Tasks.Task<(System.Collections.Generic.List<InsightsHourBucket>,
        System.Collections.Generic.List<InsightsChannelTotal>)> BuildHourChannelAsync(
        System.DateOnly day, bool excludeTrial,
        System.Threading.CancellationToken ct)
    {
        // Only the status filter runs in the database, and the day filter is applied to the loaded
        // rows. Note is always null, so Channel gets only the order type.
        var orders = await this._db.Set<Galvotec.Pos.Core.Entities.Order>()
            .Where(o => o.Status == Galvotec.Pos.Core.Orders.OrderStatus.Closed || o.Status == Galvotec.Pos.Core.Orders.OrderStatus.Voided)
            .Select(o => new
            {
                o.ClosedAt,
                o.CreatedAt,
                o.Total,
                o.Type,
                Note = (string)null!
            })
            .ToListAsync(ct);
        // ClosedAt/CreatedAt w LocalTime -- wszystko w strefie lokalnej ustawien.
        var local = orders
            .Select(o => new
            {
                PosTime = o.ClosedAt?.ToLocalTime() ?? o.CreatedAt.ToLocalTime(),
                o.Total,
                o.Type,
                o.Note
            })
            .Where(o => DateOnly.FromDateTime(o.PosTime.Date) == day);
        // Local midnight of the day, using the local offset in effect at that date.
        var start = new System.DateTimeOffset(day.Year, day.Month, day.Day, 0, 0, 0,
            global::System.TimeZoneInfo.Local.GetUtcOffset(new System.DateTime(day.Year, day.Month, day.Day)));
        // A ticket is timed by SendAt when it is later than 48 hours before that midnight,
        // otherwise by CreatedAt: SendAt 30 hours earlier is used, while 50 hours earlier falls
        // back to CreatedAt.
        var dead = this._db.Set<global::Galvotec.Pos.Core.Fiscal.KdsTicket>()
            .Where(t => t.VoidedAt != null && (t.PickupAt == null || t.PosAcceptAt == null))
            .Select(t => new System.DateTimeOffset?((t.SendAt > start.AddHours(-48) ? t.SendAt : t.CreatedAt)))
            .ToList()
            .Where(dt =>
            {
                var transition = dt;
                return (transition != null
                    ? System.DateOnly.FromDateTime(transition.Value.ToLocalTime().Date)
                    : default(System.DateOnly?)) == day;
            })
            .Select(dt => dt!.Value)
            .ToList();
        System.Collections.Generic.List<InsightsHourBucket> hour = BucketHours(local.Select(o => o.PosTime), dead);
        // Voided orders count here too. Channel keys compare ordinally, and channels are sorted by
        // revenue, highest first.
        System.Collections.Generic.List<InsightsChannelTotal> channel = local
            .GroupBy(o => this.Channel(o.Type, o.Note), global::System.StringComparer.Ordinal).Select(g => new InsightsChannelTotal
            {
                Channel = g.Key,
                Revenue = g.Sum(o => o.Total),
                Orders = g.Count()
            }).OrderByDescending(c => c.Revenue)
            .ToList();
        return (hour, channel);
    }
}
