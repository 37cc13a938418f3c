/*
 * Covers two operations on incoming calls: a listing of blocked callers for users with settings
 * permission, optionally filtered by phone, and a sweep that turns long-ringing calls into missed
 * ones. The listing reads without tracking, resolves creator and reviewer names, and puts
 * review-due entries first. The sweep saves before raising one change event per call.
 */
using Galvotec.Pos.Contracts.CallerId;
using Galvotec.Pos.Core.Common;
using Microsoft.EntityFrameworkCore;
using Galvotec.Pos.Core.Customers;
using Galvotec.Pos.Core.Delivery;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Data.Security;

namespace Galvotec.Pos.Server.CallerId;

/// <summary>
/// Stan i logika połączeń przychodzących: oznaczanie nieodebranych
/// PLUS panel blokad połączeń przychodzących (listing/wyszukiwanie).
/// </summary>
public sealed partial class IncomingCallService
{
    /// <summary>Panel blokad: listing z wyszukiwaniem po numerze, do przeglądu na górze.</summary>
    public async Task<BlockedCallerListDto> ListBlockedCallersAsync(string? phone, CancellationToken ct = default)
    {
        var ctx = await contexts.CreateAsync(aua.ezu.aqR(), false, ct);
        ctx.Require(Permission.ManageSettings);
        var q = db.BlockedCallers.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(phone))
        {
            // Matching uses the lookup hash of the normalized phone; a null hash yields an empty
            // list, though the review-due count is still returned.
            var hash = FieldEncryption.LookupHash(Customer.NormalizePhone(phone));
            if (hash is null)
                return new BlockedCallerListDto(Array.Empty<BlockedCallerDto>(),
                    await ReviewDueCountAsync(db, ctx.Now, ct));
            q = q.Where(b => b.PhoneLookupHash == hash);
        }
        // The 500-row cap keeps the newest blocks, and only those are re-sorted below.
        var rows = await q.OrderByDescending(b => b.CreatedAt).Take(500).ToListAsync(ct);
        var names = await GetUserNamesAsync(
            rows.SelectMany(b => new Guid?[] { b.CreatedByUserId, b.ReviewedByUserId }), ct);
        var items = rows.Select(b => ToBlockedDto(b, names, ctx.Now))
            .OrderByDescending(d => d.ReviewDue)
            .ThenByDescending(d => d.CreatedAt)
            .ToList();
        return new BlockedCallerListDto(items, await ReviewDueCountAsync(db, ctx.Now, ct));
    }

    /// <summary>Dzwoniące dłużej niż Missed-after sekund przechodzą w nieodebrane; zwraca ich liczbę.</summary>
    public async Task<int> MarkMissedCallsAsync(DateTimeOffset now, CancellationToken ct = default)
    {
        var settings = await CallerIdSettingsStore.GetAsync(db, ct);
        // Example: with MissedAfterSeconds 30 and now 12:00:30, calls still ringing that were
        // received at or before 12:00:00 qualify.
        var limit = now.AddSeconds(-settings.MissedAfterSeconds);
        var calls = await db.IncomingCalls.Where(c => c.State == IncomingCallState.Ringing
                && c.ReceivedAt <= limit)
            .ToListAsync(ct);
        foreach (var call in calls)
            call.MarkMissed(now);
        // With no matches there is no save and no event.
        if (calls.Count == 0) return 0;
        // Saving first means listeners never hear of a state that is not yet stored.
        await db.SaveChangesAsync(ct);
        foreach (var call in calls)
            await events.IncomingCallChanged(new IncomingCallChangedEvent(call.Id,
                IncomingCallStatus.Missed, null, now));
        return calls.Count;
    }
}
