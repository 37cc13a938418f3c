/*
 * Adds phone numbers to the blocked-caller list, either from a phone in the request or from the
 * phone on a stored incoming call. Both paths require the ManageSettings permission, reduce the
 * phone to a lookup hash, and insert a BlockedCaller only when no row with that hash is found.
 */
using Galvotec.Pos.Contracts.CallerId;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Customers;
using Galvotec.Pos.Core.Delivery;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data.Security;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.CallerId;

public sealed partial class IncomingCallService
{
    public async Task<BlockedCallerDto> AddBlockedAsync(AddBlockedCallerRequest r, CancellationToken ct = default(CancellationToken))
    {
        OpContext ctx = await contexts.CreateAsync(aua.ezu.aqo(), false, ct);
        ctx.Require(Permission.ManageSettings);
        // A null lookup hash rejects the request before any database query.
        var hash = FieldEncryption.LookupHash(Customer.NormalizePhone(r.Phone)) ?? throw new DomainException(aua.ezu.gZ(), Array.Empty<object>());
        BlockedCaller blockedCaller = await db.BlockedCallers.FirstOrDefaultAsync((BlockedCaller b) => b.PhoneLookupHash == hash, ct);
        // An existing entry is returned unchanged, so this request's reason is not applied to it.
        if (blockedCaller == null)
        {
            blockedCaller = new BlockedCaller(hash, r.Reason, ctx.Now, ctx.UserId);
            db.BlockedCallers.Add(blockedCaller);
            await db.SaveChangesAsync(ct);
        }
        // Creator and reviewer ids go in one name lookup; the reviewer id can be null.
        return ToBlockedDto(blockedCaller, await GetUserNamesAsync(new Guid?[2] { blockedCaller.CreatedByUserId, blockedCaller.ReviewedByUserId }, ct), ctx.Now);
    }

    public async Task<IncomingCallDto> BlockAsync(Guid id, BlockCallerRequest r, CancellationToken ct = default(CancellationToken))
    {
        OpContext ctx = await contexts.CreateAsync(aua.ezu.aqP(), false, ct);
        ctx.Require(Permission.ManageSettings);
        IncomingCallRecord incomingCallRecord = await db.IncomingCalls.AsNoTracking().FirstOrDefaultAsync((IncomingCallRecord x) => x.Id == id, ct) ?? throw new NotFoundException(aua.ezu.aqp(), id);
        if (incomingCallRecord.Phone == null)
        {
            throw new DomainException(aua.ezu.gZ(), Array.Empty<object>());
        }
        var hash = FieldEncryption.LookupHash(incomingCallRecord.Phone);
        // A null hash here adds nothing and does not throw, unlike AddBlockedAsync.
        if (hash != null && !(await db.BlockedCallers.AnyAsync((BlockedCaller b) => b.PhoneLookupHash == hash, ct)))
        {
            db.BlockedCallers.Add(new BlockedCaller(hash, r.Reason, ctx.Now, ctx.UserId));
            await db.SaveChangesAsync(ct);
        }
        // The call is reread through GetAsync rather than mapped from the untracked record above.
        return await GetAsync(id, ct);
    }
}
