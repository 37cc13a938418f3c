using Galvotec.Pos.Contracts.Health;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Health;

/// <summary>The oldest open order, in the business-day sense. Read-only.</summary>
public sealed record OpenOrderInfo(int OrderNo, string Table, DateTimeOffset OpenedAt, DateOnly BusinessDate)
{
    public string Text => OpenOrderText.Describe(OrderNo, Table, OpenedAt);
}

/// <summary>
/// Operations metrics for the health aggregate. Read-only: a count and an oldest-open lookup
/// ordered by business date and opening time, the business-day date arithmetic, and the
/// machine time zone, which counts as Turkey when its current offset is +03:00.
/// </summary>
public static class OperationsProbe
{
    /// <summary>Open orders and the single oldest one; stale = placed on a business day before today.</summary>
    public static async Task<(int Stale, OpenOrderInfo? Oldest)> OldestOpenAsync(
        PosDbContext db, DateOnly? before, CancellationToken ct)
    {
        // Partly paid orders count as open as well, so an order left half settled from an earlier
        // day is reported too.
        var open = db.Orders.AsNoTracking()
            .Where(o => o.Status == OrderStatus.Open || o.Status == OrderStatus.PartiallyPaid);
        // With no cutoff, every open order counts, today's included.
        if (before is { } day)
        {
            open = open.Where(o => o.BusinessDate < day);
        }

        var stale = await open.CountAsync(ct);
        // Skips the second query when nothing matches; FirstAsync would throw on an empty set.
        if (stale == 0)
        {
            return (0, null);
        }

        // Business date ranks first and opening time only breaks ties, so an earlier business day
        // always wins over a clock time that is earlier.
        var first = await open.OrderBy(o => o.BusinessDate).ThenBy(o => o.OpenedAt)
            .Select(o => new OpenOrderInfo(o.OrderNo, o.TableName, o.OpenedAt, o.BusinessDate))
            .FirstAsync(ct);
        return (stale, first);
    }

    /// <summary>The machine time zone id and its current offset in minutes, plus the Turkey-zone determination.</summary>
    public static (string ZoneId, int OffsetMinutes, bool IsTurkey) TimeZone(TimeZoneInfo zone, DateTimeOffset utcNow)
    {
        // The offset is for this instant and rounded to whole minutes, e.g. +05:45 gives 345. The
        // Turkey flag rests on the offset alone, so any zone at +180 here qualifies.
        var minutes = (int)Math.Round(zone.GetUtcOffset(utcNow).TotalMinutes);
        return (zone.Id, minutes, minutes == 180);
    }

    /// <summary>
    /// Business days after the last closed one that still have orders (today excluded — the
    /// open day may legitimately stay unclosed). With no close at all, it is the distinct
    /// number of days before today that hold orders.
    /// </summary>
    public static async Task<int> DaysWithoutCloseAsync(
        PosDbContext db, DateOnly today, DateOnly? lastClosed, CancellationToken ct)
    {
        // Order status is not filtered, and distinct dates are counted rather than orders: forty
        // orders spread over three unclosed days give 3.
        var days = db.Orders.AsNoTracking().Where(o => o.BusinessDate < today);
        if (lastClosed is { } c)
        {
            days = days.Where(o => o.BusinessDate > c);
        }

        return await days.Select(o => o.BusinessDate).Distinct().CountAsync(ct);
    }

    public static async Task<HealthOperationsDto> BuildAsync(
        PosDbContext db, BusinessClock clock, SettingsCache settings, TimeProvider time, CancellationToken ct)
    {
        var s = await settings.GetAsync(db, ct);
        var today = s.BusinessDateFor(clock.Now);
        // Passing today as the cutoff means only orders from earlier business days count as stale.
        var (stale, oldest) = await OldestOpenAsync(db, today, ct);

        // A per-request view: the closed set is deliberately not cached between requests.
        clock.InvalidateClosedDays();
        // Read after the invalidation, so a day close made since the previous request is included.
        var lastClosed = await clock.GetLastClosedAsync(db, ct);
        var (zoneId, offsetMinutes, isTurkey) = TimeZone(time.LocalTimeZone, time.GetUtcNow());
        return new HealthOperationsDto
        {
            BusinessDate = today,
            StaleOpenOrders = stale,
            OldestStaleOrderNo = oldest?.OrderNo,
            OldestStaleOrderTable = oldest?.Table,
            OldestStaleOrderOpenedAt = oldest?.OpenedAt,
            OldestStaleOrderBusinessDate = oldest?.BusinessDate,
            TimeZoneId = zoneId,
            UtcOffsetMinutes = offsetMinutes,
            TimeZoneIsTurkey = isTurkey,
            LastClosedDay = lastClosed,
            DaysWithoutDayClose = await DaysWithoutCloseAsync(db, today, lastClosed, ct)
        };
    }
}
