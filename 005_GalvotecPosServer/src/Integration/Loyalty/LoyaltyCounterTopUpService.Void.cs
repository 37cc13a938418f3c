/*
 * Reads, reprints, voids and abandons single counter top-up rows. A void is confirmed by the cloud
 * first. Only after that are the local void, the cash Out movement and the security event written
 * in one save, and then the receipt is printed. If the cloud refuses, the row stays Completed and
 * only a failure event is saved. Abandon closes a still-Requested row locally as failed without
 * any cloud call. Reprint and void both print through PrintAsync, and a reprint is flagged as a
 * copy.
 */
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Loyalty;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;
using Microsoft.EntityFrameworkCore;
using CounterTopUpMethod = Galvotec.Pos.Core.Loyalty.CounterTopUpMethod;
using CounterTopUpStatus = Galvotec.Pos.Core.Loyalty.CounterTopUpStatus;

using Galvotec.Pos.Server.Localization;

namespace Galvotec.Pos.Server.Integration.Loyalty;

public sealed partial class LoyaltyCounterTopUpService
{
    /// <summary>
    /// The lookup is read-only and untracked. An unknown id raises NotFoundException.
    /// </summary>
    public async Task<LoyaltyCounterTopUpDto> GetAsync(Guid id, CancellationToken ct)
    {
        var ctx = await _contexts.CreateAsync("top_up_get", false, ct);
        ctx.Require(Permission.TakePayment);

        var row = await _db.LoyaltyCounterTopUps.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct)
                  ?? throw new NotFoundException(ServerText.LoyNotFound, id);
        return ToDto(row);
    }

    /// <summary>
    /// The row is loaded tracked so that PrintAsync's RegisterPrint and save can update this row's
    /// print count.
    /// </summary>
    public async Task<LoyaltyCounterTopUpDto> ReprintAsync(Guid id, CancellationToken ct)
    {
        var ctx = await _contexts.CreateAsync("top_up_reprint", false, ct);
        ctx.Require(Permission.TakePayment);

        var row = await _db.LoyaltyCounterTopUps.FirstOrDefaultAsync(x => x.Id == id, ct)
                  ?? throw new NotFoundException(ServerText.LoyNotFound, id);
        // Only Completed or Voided rows can be reprinted. A Voided row prints as a void receipt
        // because PrintAsync derives IsVoid from the status.
        if (row.Status is not (CounterTopUpStatus.Completed or CounterTopUpStatus.Voided))
            throw new DomainException(ServerText.LoyTopUpNotVoidable, [ServerText.LoyTopUpNotCompleted]);
        await PrintAsync(row, isCopy: true, ct);
        return ToDto(row);
    }

    /// <summary>
    /// Requires the loyalty module to be enabled and the RefundPayment permission. An already
    /// Voided row returns its DTO unchanged, so a repeated void call gives the same result without
    /// contacting the cloud again.
    /// </summary>
    public async Task<LoyaltyCounterTopUpDto> VoidAsync(
        Guid id, LoyaltyCounterTopUpVoidRequest request, CancellationToken ct)
    {
        RequireEnabled();
        var ctx = await _contexts.CreateAsync("top_up_void", false, ct);
        ctx.Require(Permission.RefundPayment); // iptal yönetici yetkisi ister

        var row = await _db.LoyaltyCounterTopUps.FirstOrDefaultAsync(x => x.Id == id, ct)
                  ?? throw new NotFoundException(ServerText.LoyNotFound, id);

        // İptal önce bulutta onaylanır; yerel iptal ve nakit ters hareketi ancak ondan sonra yazılır.
        if (row.Status == CounterTopUpStatus.Voided)
            return ToDto(row);
        // A void needs a Completed row that carries a cloud top-up id. Any other status, or a
        // missing cloud id, is refused.
        if (row.Status != CounterTopUpStatus.Completed || row.CloudTopUpId is null)
            throw new DomainException(ServerText.LoyTopUpNotVoidable, [ServerText.LoyTopUpNotCompleted]);

        var reason = request.Reason.Trim();
        // When no separate approver is on the context, the acting user is recorded as the
        // approver.
        var approvedByName = ctx.Approver?.UserName ?? ctx.UserName;

        // Nakit top-up iadesi için bu cihazın açık kasa oturumu gerekir.
        CashRegisterSession? openCashSession = null;
        // Only cash top-ups need a drawer session. It is looked up by device with
        // FindOpenSessionForPaymentAsync, whereas CreateAsync uses FindOrAutoOpenForPaymentAsync.
        // It is loaded with Movements so the reversal movement can be added to it later.
        if (row.Method == CounterTopUpMethod.Cash)
        {
            var open = await _cash.FindOpenSessionForPaymentAsync(ctx.DeviceId, ct);
            if (open is null)
                throw new DomainException(ServerText.CashNeedsShift);

            openCashSession = await _db.CashRegisterSessions
                .Include(s => s.Movements)
                .FirstAsync(s => s.Id == open.Id, ct);
        }

        // The key is derived from the local row id under a void-specific scope, so every retry for
        // the same row sends the same key. The trimmed manager PIN is passed to the cloud, and
        // this method does not check it locally.
        var cloud = await _client.VoidCounterTopUpAsync(
            row.CloudTopUpId.Value, reason, $"tu{ctx.UserId:N}", ctx.UserName,
            approvedByName, request.ManagerPin.Trim(),
            IdempotencyKey(LoyaltyApiCodes.EntCounterTopUp + "_void", row.Id), ct);
        // The failure event is saved before throwing, so the refused attempt is recorded while the
        // row itself stays Completed.
        if (!cloud.Success)
        {
            _db.AddSecurityEvent("top_up_void_failed", ServerText.LoyTopUpEntity, row.Id.ToString(), new
            {
                row.ReceiptNo,
                code = cloud.ErrorCode,
            });
            await _db.SaveChangesAsync(ct);
            // isVoid is passed on so that codes not handled in MapTopUpError reach
            // LoyaltyService.MapError with the void context.
            throw MapTopUpError(cloud.ErrorCode, cloud.Detail, cloud.IsNetworkError, cloud.Available, isVoid: true);
        }

        Guid? cashMovementId = null;
        if (openCashSession is not null)
        {
            // The reversal is an Out movement for the full top-up amount, linked to the row id. It
            // goes into the session that is open now, which need not be the session that took the
            // cash.
            var cashMovement = openCashSession.AddLoyaltyTopUpMovement(
                CashMovementType.Out, row.Amount,
                $"{ServerText.LoyTopUpVoidMovementNote}{row.ReceiptNo}", row.Id, ctx);
            cashMovementId = cashMovement.Id;
        }

        // The void state, the cash movement and the security event are all persisted by the single
        // SaveChangesAsync below.
        row.Void(reason, ctx.UserName, approvedByName, cashMovementId, ctx.Now);
        _db.AddSecurityEvent("top_up_void", ServerText.LoyTopUpEntity, row.Id.ToString(), new
        {
            row.ReceiptNo,
            row.Amount,
            method = row.Method.ToString(),
            reason,
            approvedByName,
        });
        await _db.SaveChangesAsync(ct);
        // Printing runs after the save. A printer error is only logged inside PrintAsync and does
        // not undo the void.
        await PrintAsync(row, isCopy: false, ct);

        return ToDto(row);
    }

    /// <summary>
    /// Tamamlanmamış bir top-up'ı yerelde başarısız olarak kapatır (yönetici yetkisi ve
    /// en az 5 karakterlik gerekçe gerekir); bulut çağrılmaz.
    /// </summary>
    public async Task<LoyaltyCounterTopUpDto> AbandonAsync(Guid id, string reason, CancellationToken ct)
    {
        // Unlike VoidAsync, this method never calls RequireEnabled or the cloud, so it works even
        // when the loyalty connection is down.
        var ctx = await _contexts.CreateAsync("top_up_abandon_request", false, ct);
        ctx.Require(Permission.RefundPayment);

        var row = await _db.LoyaltyCounterTopUps.FirstOrDefaultAsync(x => x.Id == id, ct)
                  ?? throw new NotFoundException(ServerText.LoyNotFound, id);
        // Only a row still in Requested can be abandoned. Every other status is refused.
        if (row.Status != CounterTopUpStatus.Requested)
            throw new DomainException(ServerText.LoyTopUpNotVoidable, [ServerText.LoyAbandonRequired]);

        // The reason is trimmed before its length is checked. For example, "  ok  " becomes "ok",
        // which has 2 characters and is refused. A null or whitespace-only reason is refused too.
        reason = !string.IsNullOrWhiteSpace(reason) && reason.Trim().Length >= 5
            ? reason.Trim()
            : throw new DomainException(ServerText.LoyAbandonReasonTooShort);

        // A Requested row has no cash movement, because CreateAsync writes movements only after
        // cloud success, so there is nothing to reverse here.
        row.Fail(LoyaltyApiCodes.Abandoned, ctx.Now);
        _db.AddSecurityEvent("top_up_abandon", ServerText.LoyTopUpEntity, row.Id.ToString(), new
        {
            row.ReceiptNo,
            row.Amount,
            method = row.Method.ToString(),
            reason,
            approvedByName = ctx.Approver?.UserName ?? ctx.UserName,
        });
        await _db.SaveChangesAsync(ct);
        return ToDto(row);
    }
}
