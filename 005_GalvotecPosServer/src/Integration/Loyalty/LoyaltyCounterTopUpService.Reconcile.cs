/*
 * Lists one business day's counter top-ups as DTOs, oldest first, for a caller with the
 * TakePayment permission.
 */
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Core.Loyalty;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Server.Security;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Integration.Loyalty;

public sealed partial class LoyaltyCounterTopUpService
{
    public async Task<IReadOnlyList<LoyaltyCounterTopUpDto>> ListAsync(DateOnly? date, CancellationToken ct)
    {
        var ctx = await _contexts.CreateAsync("top_up_list", false, ct);
        ctx.Require(Permission.TakePayment);

        // With no date given, the day comes from the business clock, which is the same source
        // CreateAsync uses to stamp BusinessDate on new rows.
        var day = date ?? await _clock.GetBusinessDateAsync(_db, ct);
        var rows = await _db.LoyaltyCounterTopUps.AsNoTracking()
            .Where(x => x.BusinessDate == day)
            .OrderBy(x => x.CreatedAt)
            .ToListAsync(ct);
        return rows.Select(ToDto).ToList();
    }
}
