/*
 * Reads owner accounts and open cash withdrawals from the POS database without change tracking and
 * returns them as DTOs. Owner accounts come back sorted by name, with role and preferred currency
 * turned into strings. Withdrawals are joined to their register session and kept only when they
 * have no reference and no settlement, oldest first.
 */
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Core.Cash;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Services;

public sealed partial class CashOpsService
{
    public async Task<IReadOnlyList<OwnerAccountDto>> GetOwnerAccountsAsync(CancellationToken ct = default)
    {
        // The whole list is loaded before mapping, so the DTO projection, including the
        // enum-to-string calls, runs in memory.
        var list = await posDbContext.OwnerAccounts.AsNoTracking()
            .OrderBy(a => a.Name)
            .ToListAsync(ct);
        return list.Select(a => new OwnerAccountDto(
            a.Id, a.Name, a.IsSalaryRecipient, a.IsAdvanceTrackee,
            a.Role.ToString(), a.PreferredCurrency.ToString(),
            a.SmsPhoneE164, a.IsSmsManager)).ToList();
    }

    public async Task<IReadOnlyList<OpenCashWithdrawalDto>> GetOpenCashWithdrawalsAsync(
        CancellationToken ct = default)
    {
        // The inner join drops any movement without a matching session. Null recipient and detail
        // fields become empty strings.
        var list = await posDbContext.CashMovements.AsNoTracking()
            .Join(posDbContext.CashRegisterSessions.AsNoTracking(),
                  m => m.CashRegisterSessionId, s => s.Id,
                  (m, s) => new { m, s })
            .Where(x => x.m.Purpose == CashMovementPurpose.Withdrawal)
            .Where(x => x.m.RefId == null)
            // NE uključujemo withdrawal-e čiji je settlement već napravljen — oni više
            // nisu otvoren dug.
            .Where(x => !posDbContext.CashWithdrawalSettlements
                .Any(st => st.WithdrawalMovementId == x.m.Id))
            // OLDEST FIRST.
            .OrderBy(x => x.m.CreatedAt)
            .Select(x => new OpenCashWithdrawalDto(
                x.m.Id,
                x.s.Id,
                x.s.RegisterName,
                x.m.CreatedAt,
                x.m.UserName,
                x.m.ReceivedByName ?? string.Empty,
                x.m.PurposeDetail ?? string.Empty,
                x.m.Amount))
            .ToListAsync(ct);
        return list;
    }
}
