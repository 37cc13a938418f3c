/*
 * Collects one read-only snapshot of update safety state from the database, using a fresh DI scope
 * for each call. It gathers open orders and the oldest one, running fiscal jobs, unfinished
 * channel orders from the last 24 hours, whether today's business day is closed, and a marker of
 * the latest order activity.
 */
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Core.Delivery;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Galvotec.Pos.Data.Fiscal;
using Galvotec.Pos.Server.Health;
using Galvotec.Pos.Server.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Update;

/// <summary>
/// Durum anlık görüntüsünü veritabanından toplar.
/// Açık sipariş tanımı OperationsProbe.OldestOpenAsync ile aynıdır.
/// </summary>
public sealed class DbUpdateSafetyProbe : IUpdateSafetyProbe
{
    private readonly IServiceScopeFactory _scopes;
    private readonly BusinessClock _clock;
    private readonly SettingsCache _settings;

    public DbUpdateSafetyProbe(IServiceScopeFactory scopes, BusinessClock clock, SettingsCache settings)
    {
        _scopes = scopes;
        _clock = clock;
        _settings = settings;
    }

    public async Task<UpdateSafetySnapshot> SnapshotAsync(CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();

        var (open, oldest) = await OperationsProbe.OldestOpenAsync(db, null, ct);

        // Fiscal
        var openFiscal = await db.FiscalJobs.AsNoTracking().CountAsync(j => j.Status == (int)FiscalJobStatus.Running, ct);
        // Only channel orders received in the last 24 hours count, so an old order stuck in a
        // non-final status does not block.
        var since = _clock.Now.AddHours(-24);
        var activeDelivery = await db.ChannelOrders.AsNoTracking().CountAsync(
            o => o.ReceivedAt >= since
                 && o.Status != ChannelOrderStatus.Delivered && o.Status != ChannelOrderStatus.Rejected && o.Status != ChannelOrderStatus.Cancelled
                 && o.Status != ChannelOrderStatus.UnDelivered, ct);

        // Gün
        var s = await _settings.GetAsync(db, ct);
        var today = s.BusinessDateFor(_clock.Now);
        _clock.InvalidateClosedDays();
        var lastClosed = await _clock.GetLastClosedAsync(db, ct);
        var anyOrders = await db.Orders.AsNoTracking().CountAsync(ct);
        // The count check avoids MaxAsync on an empty table, and the nullable cast lets an empty
        // result be represented.
        DateTimeOffset? lastActivity = anyOrders == 0
            ? null
            : await db.Orders.AsNoTracking().MaxAsync(o => (DateTimeOffset?)o.UpdatedAt, ct);

        // DayClosed is true when the last closed date is today or later. ActivityMarker, such as
        // "12:<ticks>" or "0:" when there are no orders, changes whenever the order count or the
        // latest UpdatedAt changes.
        return new UpdateSafetySnapshot(
            OpenOrders: open,
            RunningFiscalJobs: openFiscal,
            ActiveDeliveryOrders: activeDelivery,
            DayClosed: lastClosed is { } lc && lc >= today,
            ActivityMarker: $"{anyOrders}:{lastActivity?.UtcTicks}",
            LastActivityAt: lastActivity,
            OldestOpenOrder: oldest?.Text);
    }
}
