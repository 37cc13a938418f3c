using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Services;

public sealed partial class CashOpsService
{
    /// <summary>
    /// Výběr v závěrkovém okně — hranice přebírá SERVER (plně autoritativní závěrka,
    /// `docs/CASH-CLOSING-FULL-AUTHORITY.md` §3/§9). Między-uzávěrkový výběr letí beze změny
    /// na <see cref="MoveAsync"/> (withdraw_later, 201 = zůstává aktivní). Závěrkový výběr se
    /// podává PŘÍMO do uzavřené session: server snapshotne settlement (cílová session +
    /// party_id), N-leg pair UI-nezávislá + po splnění cíle auto-Closed (Idempotent;
    /// `WithdrawOverrunOccurred` loguje) → response uzavíracího klienta MUSÍ nést
    /// UzavřenayVýběr. `POST /api/cash/{id}/move` (withdraw_now) dál VŽDY 400 §3.
    /// </summary>
    public async Task<CashActionResultDto> WithdrawClosedAsync(
        CashClosedWithdrawalSettleRequest r,
        CancellationToken ct,
        bool bypassApproval = false,
        AuditSource source = AuditSource.LocalUi,
        IdempotencyContext? idempotency = null)
    {
        CashClosedWithdrawalSettleRequest request = Guard.NotNull(r);
        OpContext operation = await _context.CreateAsync(MovementOperations.WithdrawClosed, requiresShift: false, ct);
        // The session id is the only required field checked here; the amount and the closed state
        // of the session are handled further in the settlement step.
        if (request.SessionId == Guid.Empty)
        {
            throw new DomainException("Chybí ID uzavřené pokladny.");
        }

        // Withdrawals are booked as negative movements (Plus false) with the rounded amount; the
        // settlement step decides whether the row is saved.
        CashMovement withdrawal = new()
        {
            Id = Guid.NewGuid(),
            RegisterSessionId = request.SessionId,
            Type = CashMovementTypes.Withdraw,
            CashFlow = CashFlowTypes.Withdraw,
            Amount = MoneyMath.Round(request.Amount),
            Plus = false,
            Description = request.Note,
            UserName = operation.UserName
        };

        ExecuteWithdrawClosedResult result = await ExecuteWithdrawClosedSettlementAsync(operation, request, withdrawal, bypassApproval, source, idempotency, ct);
        // On an idempotent replay the earlier response is returned unchanged and no new DTO is
        // built.
        if (result.IdempotentReplay is not null) return result.IdempotentReplay;
        // The auto-applied block is included only when something was applied, otherwise it is
        // null.
        bool anyAutoApplied = result.AutoAppliedCount > 0 || result.CashpullAutoApplied;
        return new CashActionResultDto(
            result.Status,
            result.MovementId,
            null,
            anyAutoApplied
                ? new AutoAppliedPurchaseDto(result.AutoAppliedCount, result.CashpullAutoApplied)
                : null,
            result.ClosedWithdrawal);
    }

    /// <summary>
    /// GET /api/cashops/open-withdrawal/{movementId} — read-only kontrola settledu proti
    /// open withdrawalu (supplier-disk mirror). 404 = neznámý id;
    /// Settled = vyúčtování nalezeno; Pending = schvaluje admin (schváleno,
    /// zamítnuto nebo zrušeno = 410). TC si tímto ověří, že snapshot totalAmount je z
    /// master DB (FditemsPUR: externí PC SnapshotTotalAmount = 0).
    /// </summary>
    public async Task<OpenCashWithdrawalSettledDto?> GetOpenWithdrawalSettledAsync(
        Guid movementId,
        CancellationToken ct)
    {
        OpContext operation = await _context.CreateAsync(
            CashFlowOperations.ReadOpenWithdrawalSettled,
            requiresShift: false,
            ct);
        operation.Require(Permission.ViewReports);
        if (!operation.RequiresLocalAuthority)
        {
            return null;
        }

        CashMovement? movement = await _dbContext.CashMovements.AsNoTracking()
            .FirstOrDefaultAsync(entry => entry.Id == movementId, ct);
        // Only authorized withdraw-later movements can be checked; anything else gets the same
        // null as an unknown id.
        if (movement is null
            || movement.Type != CashMovementTypes.WithdrawLater
            || !movement.Authorized)
        {
            return null;
        }

        // A pending approval reports no amount and both flags false.
        if (movement.ApprovalStatus == CashFlowApprovalStatus.Pending.Code)
        {
            return new OpenCashWithdrawalSettledDto(null, false, false);
        }

        if (movement.ApprovalStatus != CashFlowApprovalStatus.Approved.Code
            || movement.OpenWithdrawalAction != CashOpenWithdrawalActions.WithdrawNow)
        {
            return null; // zamítnutý/zrušený withdrawal, rozdaný nebo špatný režim
        }

        // This counts distinct descriptions among authorized settlement entries linked to the
        // withdrawal, not the number of entries, so two legs with the same note count once.
        int overview = await _dbContext.CashMovements.AsNoTracking()
            .Where(entry => entry.LinkedOpenWithdrawalId == movementId
                && entry.Authorized
                && entry.Type == CashMovementTypes.Settlement)
            .GroupBy(entry => entry.Description)
            .CountAsync(ct);

        return new OpenCashWithdrawalSettledDto(
            movement.Amount,
            operation.SettlementIsOverview(overview),
            operation.SettlementIsLegacy(movement.Amount, movement.SnapshotTotalAmount));
    }
}
