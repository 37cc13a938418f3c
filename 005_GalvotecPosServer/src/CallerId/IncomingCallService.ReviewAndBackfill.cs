/*
 * Handles two caller-ID tasks. Staff can mark a blocked caller as reviewed, and recent missed
 * calls can be reassigned to a customer once that customer's phone hash is known. The sweep finds
 * missed calls from the last window, marks them answered for the customer, saves once, and then
 * publishes one change event per call.
 */
using Galvotec.Pos.Contracts.CallerId;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Customers;
using Galvotec.Pos.Core.Delivery;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Realtime;
using Galvotec.Pos.Server.Security;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.CallerId;

public sealed partial class IncomingCallService
{
    /// <summary>
    /// Marks a blocked (prank-suspect) caller as human-reviewed on the server. Needs
    /// <see cref="Permission.IncomingCall"/>, not <see cref="Permission.OrderTaking"/>.
    /// </summary>
    public async Task<BlockedCallerDto> ReviewBlockedAsync(
        Guid id, ReviewBlockedCallerRequest r, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync("callerid.blocked-review", false, ct);
        // The code checks ManageSettings here.
        ctx.Require(Permission.ManageSettings);

        var blocked = await db.BlockedCallers.FirstOrDefaultAsync(x => x.Id == id, ct)
            ?? throw new NotFoundException(nameof(BlockedCaller), id);

        // A blank or whitespace-only reason is stored as null.
        blocked.MarkReviewed(string.IsNullOrWhiteSpace(r.Reason) ? null : r.Reason,
            ctx.Now, ctx.UserId);
        await db.SaveChangesAsync(ct);
        // Both the creator and reviewer ids are resolved to user names to fill the DTO.
        return ToBlockedDto(blocked,
            await GetUserNamesAsync([blocked.CreatedByUserId, blocked.ReviewedByUserId], ct), ctx.Now);
    }

    /// <summary>Runs the backfill sweep for a customer, using the phone stored on that customer.</summary>
    internal static async Task<int> ResolveMissedForCustomerAsync(
        PosDbContext db, PosEventPublisher events, Guid customerId, DateTimeOffset now,
        Guid? userId, CancellationToken ct)
    {
        // An unknown customer yields a null hash, so the sweep below returns 0.
        var phoneHash = await db.Customers.AsNoTracking()
            .Where(c => c.Id == customerId)
            .Select(c => c.PhoneLookupHash)
            .FirstOrDefaultAsync(ct);
        // Passing null as the excluded call id skips no call.
        return await ResolveMissedAsync(db, events, phoneHash, customerId, now, userId, null, ct);
    }

    /// <summary>Backfill sweep: recent missed calls from this phone are now bound to the
    /// customer and marked answered, and every open client is refreshed.</summary>
    internal static async Task<int> ResolveMissedAsync(
        PosDbContext db, PosEventPublisher events,
        string? phoneHash, Guid customerId, DateTimeOffset now,
        Guid? userId, Guid? exceptCallId, CancellationToken ct)
    {
        if (phoneHash is null) return 0;

        // The window ends at now and both ends are inclusive, so calls exactly at since or now are
        // included.
        var since = now - MissedToOrderWindow;
        // exceptCallId leaves that one call out of the sweep.
        var missed = await db.IncomingCalls
            .Where(x => x.Id != exceptCallId
                        && x.PhoneLookupHash == phoneHash
                        && x.State == IncomingCallState.Missed
                        && x.ReceivedAt >= since
                        && x.ReceivedAt <= now)
            .ToListAsync(ct);
        if (missed.Count == 0) return 0;

        // Binds each call to the customer and the acting user.
        foreach (var call in missed) call.MarkAnswered(now, userId, customerId);
        // Changes are saved before any event is sent, so if saving throws, no client is notified.
        await db.SaveChangesAsync(ct);
        foreach (var call in missed)
            await events.IncomingCallChanged(
                new IncomingCallChangedEvent(call.Id, IncomingCallStatus.Answered, default, now));
        // The returned count is the number of calls changed, and it is 0 when none matched.
        return missed.Count;
    }
}
