/*
 * Builds an owner-draw report. It loads owner-draw movements joined to their register sessions and
 * filters them by business date and by optional register and account. Each draw that has a
 * reversal movement pointing back to it is flagged, and amounts are totalled overall and per
 * account. The reversal lookup needs the draw ids, so it runs only after the draw list is loaded.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.Services;

public sealed partial class CashOpsService
{
    public async Task<OwnerDrawReportDto> GetOwnerDrawReportAsync(
        DateOnly? from,
        DateOnly? to,
        Guid? registerId,
        Guid? accountId,
        CancellationToken ct)
    {
        var (f, t) = await ClampRangeAsync(from, to, ct);
        var rs = await _settings.GetAsync(_db, ct);

        var mvBase = _db.CashMovements.AsNoTracking();
        var sesBase = _db.CashRegisterSessions.AsNoTracking();

        // The date range is checked against the session's BusinessDate, not the movement's
        // CreatedAt.
        var mvJoined = mvBase.Join(
            sesBase,
            m => m.CashRegisterSessionId,
            s => s.Id,
            (m, s) => new { m, s })
            .Where(x => x.m.Purpose == CashMovementPurpose.OwnerDraw)
            .Where(x => x.s.BusinessDate >= f && x.s.BusinessDate <= t)
            .Select(x => new
            {
                x.m,
                BusinessDate = x.s.BusinessDate,
                RegisterName = x.s.RegisterName,
                RegisterId = x.s.RegisterId
            });

        // A null register or account id leaves that filter off.
        if (registerId is Guid rid)
        {
            mvJoined = mvJoined.Where(x => x.RegisterId == rid);
        }

        if (accountId is Guid aid)
        {
            mvJoined = mvJoined.Where(x => x.m.OwnerAccountId == aid);
        }

        var rows = await mvJoined
            .OrderByDescending(x => x.m.CreatedAt)
            .ToListAsync(ct);

        // The ids are cast to Guid? so that Contains can be compared with the nullable RefId
        // column.
        var refIds = rows.Select(x => (Guid?)x.m.Id).ToList();
        var byRef = await _db.CashMovements.AsNoTracking()
            .Where(m => m.Purpose == CashMovementPurpose.OwnerDrawReversal && refIds.Contains(m.RefId))
            .ToListAsync(ct);
        // If two reversals point at the same draw, ToDictionary throws.
        var byDraw = byRef.ToDictionary(m => m.RefId!.Value);

        var items = rows.Select(x =>
            new OwnerDrawRowDto(
                Id: x.m.Id,
                CreatedAt: x.m.CreatedAt,
                BusinessDate: x.BusinessDate,
                RegisterName: x.RegisterName,
                RegisterId: x.RegisterId,
                AccountId: x.m.OwnerAccountId,
                AccountName: x.m.OwnerAccountNameSnapshot,
                Amount: x.m.Amount,
                Description: x.m.Description,
                CreatedByUserId: x.m.CreatedByUserId,
                CreatedByUsername: x.m.CreatedByUsername,
                IsReversed: byDraw.ContainsKey(x.m.Id)))
            .ToList();

        // Reversed draws are left out of the account totals. Rows are already ordered newest
        // first, so First() takes the newest name snapshot for each account.
        var accountsAgg = items
            .Where(r => !r.IsReversed)
            .GroupBy(r => r.AccountId)
            .Select(g => new OwnerDrawAccountTotalDto(
                AccountId: g.Key,
                AccountName: g.First().AccountName,
                Net: g.Sum(r => r.Amount)))
            .OrderByDescending(x => x.Net)
            .ToList();

        // Gross still includes reversed draws. For example, draws of 100 and 40 with the 40
        // reversed give gross 140, reversal 40 and net 100, which equals the sum of the account
        // totals.
        var gross = items.Sum(r => r.Amount);
        var reversalSum = items.Where(r => r.IsReversed).Sum(r => r.Amount);
        return new OwnerDrawReportDto(
            CurrencyCode: rs.CurrencyCode,
            From: f,
            To: t,
            TotalGross: gross,
            TotalReversal: reversalSum,
            TotalNet: gross - reversalSum,
            ByAccount: accountsAgg,
            Items: items);
    }
}
