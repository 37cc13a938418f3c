using System.Security.Cryptography;
using Galvotec.Pos.Contracts.CallerId;
using Galvotec.Pos.Core.Delivery;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.CallerId;

public sealed partial class IncomingCallService
{
  /// <summary>
  ///   List the retained incoming calls — newest first. `missedOnly` filters
  ///   to the state=Missed rows (what the "MISSED" filter chip wants).
  ///   `take` caps the page size; default + clamp keeps a flood of calls
  ///   from blowing the page up. The customer name on each row is resolved
  ///   in one query rather than per row.
  /// </summary>
  public async Task<IncomingCallListDto> ListAsync(int? take, bool missedOnly, CancellationToken ct)
  {
    var settings = await CallerIdSettingsStore.GetAsync(db, ct);

    // The take is clamped to 1..200 with a default of 50, so zero or negative asks still return
    // one row.
    var rows = await db.IncomingCalls
      .AsNoTracking()
      .Where(r => !missedOnly || r.State == IncomingCallState.Missed)
      .OrderByDescending(r => r.ReceivedAt)
      .Take(Math.Clamp(take ?? 50, 1, 200))
      .ToListAsync(ct);

    var customerIds = rows.Where(r => r.CustomerId != null)
      .Select(r => r.CustomerId!.Value)
      .Distinct()
      .ToList();
    // One query for every matched customer; calls whose customer is gone get a null name.
    var customers = await db.Customers.AsNoTracking()
      .Include(c => c.Addresses)
      .Where(c => customerIds.Contains(c.Id))
      .ToDictionaryAsync(c => c.Id, ct);
    var items = new List<IncomingCallDto>(rows.Count);
    foreach (var r in rows)
      items.Add(await BuildDtoAsync(r,
        r.CustomerId is { } cid ? customers.GetValueOrDefault(cid) : null, settings, false, ct));

    // Repeat-caller badge — how many calls this number made within the badge window.
    var since = clock.GetUtcNow() - BadgeWindow;
    var hashes = rows.Where(r => r.PhoneLookupHash != null)
      .Select(r => r.PhoneLookupHash!)
      .Distinct()
      .ToList();
    // Counts span all retained calls in the badge window, not just this page, so a number can show
    // 3 while appearing once here.
    var repeats = await db.IncomingCalls
      .AsNoTracking()
      .Where(r => r.PhoneLookupHash != null
                  && hashes.Contains(r.PhoneLookupHash!)
                  && r.ReceivedAt >= since)
      .GroupBy(r => r.PhoneLookupHash!)
      .Select(g => new { Hash = g.Key, Count = g.Count() })
      .ToDictionaryAsync(x => x.Hash, x => x.Count, ct);
    // Rows and items share an index because items were built in row order. A repeat count is set
    // only when the number called more than once in the window, so a single call shows no badge.
    items = items.Select((i, idx) => i with
    {
      RepeatCount = rows[idx].PhoneLookupHash is { } hash
      && repeats.GetValueOrDefault(hash) is > 1 and var n ? n : 1
    }).ToList();

    // The missed total is counted on its own, not from the paged rows.
    return new IncomingCallListDto(items, await MissedCountAsync(ct));
  }
}
