using System.Collections.Generic;
using System.Linq;
using Galvotec.Pos.Contracts.CallerId;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Delivery;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Data.Security;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.CallerId;

public sealed partial class IncomingCallService
{
    /// <summary>
    /// Removes every block entry matching the phone of the given call row, then
    /// returns the refreshed row. Rows without a phone are returned unchanged.
    /// </summary>
    public async Task<IncomingCallDto> UnblockAsync(Guid id, CancellationToken ct = default)
    {
        var ctx = await contexts.CreateAsync("", false, ct);
        ctx.Require(Permission.ManageSettings);

        // No-tracking read; the row is only used for its phone, and a missing id throws instead of
        // unblocking nothing.
        IncomingCallRecord record = await db.IncomingCalls.AsNoTracking().FirstOrDefaultAsync(c => c.Id == id, ct)
            ?? throw new NotFoundException(nameof(IncomingCallRecord), id);

        if (record.Phone != null)
        {
            string hash = FieldEncryption.LookupHash(record.Phone);
            // Matched by lookup hash rather than by the phone itself, so every block entry whose
            // hash equals this row's phone is removed, including duplicates.
            List<BlockedCaller> blocked = await db.BlockedCallers
                .Where(b => b.PhoneLookupHash == hash)
                .ToListAsync(ct);
            db.BlockedCallers.RemoveRange(blocked);
            // Saved before re-reading, so the refreshed row returned below reflects the removed
            // block entries.
            await db.SaveChangesAsync(ct);
        }

        return await this.GetAsync(id, ct);
    }

    /// <summary>
    /// Resolves a batch of user ids to display names in one round-trip. Used by the
    /// drawer to show "Купил: &lt;operator&gt;" and the Last calls list to show "Заблокировал:
    /// &lt;operator&gt;". This helper takes whatever ids it's handed and returns a dictionary
    /// keyed by Guid. Missing ids are simply omitted from the result (the client falls
    /// back to a generic label).
    ///
    /// Null ids in the input are skipped silently — empty Guid? values shouldn't
    /// blow up. The query uses Distinct so duplicates collapse.
    /// </summary>
    public async Task<Dictionary<Guid, string>> GetUserNamesAsync(IEnumerable<Guid?> ids, CancellationToken ct = default)
    {
        // Deduplicated here so ToDictionaryAsync cannot see the same key twice and the IN list
        // stays minimal.
        List<Guid> list = ids.Where(x => x.HasValue).Select(x => x!.Value).Distinct().ToList();
        // Empty after filtering, as when every id is null, skips the query entirely.
        if (list.Count == 0)
        {
            return new Dictionary<Guid, string>();
        }
        return await db.Users.AsNoTracking().Where(u => list.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.Name, ct);
    }
}
