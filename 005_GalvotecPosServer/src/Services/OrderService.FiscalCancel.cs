/*
 * Cancels a paid order's sale on the fiscal device after checking the caller, the approver, the
 * reason, the target sale and the receipt proof. A security event is saved before the device is
 * called, so the attempt is on record even if that call never returns. The gateway result then
 * leads to one of four outcomes: a success response built from CancelFiscalSaleAsync, a demanded
 * return, an unknown outcome that marks the order for fiscal recovery and notifies listeners, or a
 * plain failure. Each outcome other than success saves a security event and throws.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Galvotec.Pos.Server.Integration.Fiscal;
using Galvotec.Pos.Fiscal;
using Galvotec.Pos.Fiscal.Models;
using Galvotec.Pos.Fiscal.Vendors.Pavo;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;

using FiscalCancelSource = Galvotec.Pos.Core.Orders.FiscalCancelSource;

namespace Galvotec.Pos.Server.Services;

public sealed partial class OrderService
{
    /// <summary>
    /// Ödemeli siparişin fişli (ÖKC) iptali. Önce izin ve gerekçe denetlenir, sipariş kilitlenir,
    /// fiş kanıtı doğrulanır ve fiş iptali cihaz üzerinden yapılır. Sonuç belirsizse sipariş
    /// kurtarma kuyruğuna alınır ve bildirim gönderilir; her adım güvenlik kaydına yazılır.
    /// </summary>
    /// <summary>Device text as shown to the user: control characters dropped, at most 200 characters.</summary>
    private static string SanitizeDeviceMessage(string text)
    {
        // Control characters are removed before trimming, so "\tOK\r\n " becomes "OK". The result
        // is cut to at most 200 characters.
        var clean = new string(text.Where(c => !char.IsControl(c)).ToArray()).Trim();
        return clean.Length <= 200 ? clean : clean[..200];
    }

    public async Task<OrderFiscalCancelResponse> FiscalCancelAsync(Guid id, OrderFiscalCancelRequest request, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(Strings.OrderFiscalCancelOperation, false, ct);
        ctx.Require(Permission.RefundPayment);
        // The approver is checked separately from the caller, and both must hold RefundPayment.
        var approver = ctx.Approver ?? throw new DomainException(Strings.ApproverRequired, Strings.OrderApprover);
        if (!approver.Permissions.Contains(Permission.RefundPayment))
            throw new PermissionDeniedException(Permission.RefundPayment);
        var cancelReason = request.Reason?.Trim();
        // A null reason, or one shorter than 3 characters after trimming, is rejected. For
        // example, "  ab " trims to "ab" and fails.
        if (cancelReason is not { Length: >= 3 })
            throw new DomainException(Strings.OrderIptalGerekceGerekli);
        // Reasons longer than 200 characters are shortened rather than rejected.
        if (cancelReason.Length > 200) cancelReason = cancelReason[..200];
        // The lease is disposed when the method exits, including when it throws. The order is
        // loaded only after the lease is acquired.
        await using var lease = await jobs.AcquireOrderAsync(id, ct);
        var order = await LoadOrderAsync(id, ct, true);
        var policy = CancelPolicy;
        // Passing request.PaymentId lets the target be a single payment. In that case
        // info.WholeOrder is false, and info.Amount can be below the order total.
        var info = ResolveFiscalCancelTarget(order, request.PaymentId, null);
        var check = await CheckCancelAsync(order, ctx, ct, false, info);
        if (check.Block is not null) await AuditAndThrowAsync(order, check.Block, cancelReason);
        var saleKey = info.SaleKey;
        
        // The proof is first matched against the locally known document number and sale key. The
        // gateway is asked only when that match fails and the user actually supplied a proof.
        var receiptProofVerified = ReceiptNoMatches(request.ReceiptProof, info.DocumentNo, saleKey);
        if (!receiptProofVerified && !string.IsNullOrWhiteSpace(request.ReceiptProof))
        {
            try
            {
                // CancellationToken.None means this lookup does not stop when the request token is
                // cancelled.
                var resolved = await fiscalGateway.GetSaleAsync(saleKey, CancellationToken.None);
                receiptProofVerified = ReceiptNoMatches(request.ReceiptProof, resolved.DocumentNo, resolved.DeviceSaleNumber);
            }
            catch (Exception ex) when (ex is FiscalException or NotSupportedException or OperationCanceledException)
            {
                logger.LogInformation(Strings.OrderCancelSaleResolveFailed, order.OrderNo, ex.Message);
            }
        }
        // This flag is true only when the proof is unverified and the user asked to proceed
        // without a receipt. A verified proof clears it even if it was requested.
        var withoutReceipt = !receiptProofVerified && request.WithoutReceipt;
        // When the policy requires proof and none was verified, the request is rejected unless
        // WithoutReceipt was asked for. Even then, the approver must also hold ManageSettings.
        if (policy.RequireReceiptProof && !receiptProofVerified)
        {
            if (!request.WithoutReceipt) await AuditAndThrowAsync(order, new DomainException(Strings.OrderReceiptNumberRequired), cancelReason);
            if (!approver.Permissions.Contains(Permission.ManageSettings)) await AuditAndThrowAsync(order, new PermissionDeniedException(Permission.ManageSettings), cancelReason);
        }
        // Any owner reasons from the cancel check require a system user as approver. The reasons
        // are joined into the error message.
        if (check.OwnerReasons.Count > 0 && !await IsSystemUserAsync(approver.UserId, ct)) await AuditAndThrowAsync(order, new DomainException(Strings.StokUretimOwnerPinForReason,
                string.Join(Strings.CommaSeparator, check.OwnerReasons)), cancelReason);
        db.AddSecurityEvent(Strings.OrderIptalFisRefundRequired, Strings.SecurityEventWarning, order.Id.ToString(), new { Order = order.OrderNo, Sale = saleKey, Amount = order.TotalAmount, Payment = info.Amount, Partial = !info.WholeOrder, Reason = cancelReason, ReceiptProof = receiptProofVerified, WithoutReceipt = withoutReceipt, approver.UserId });
        // This event is saved before the device call, so the attempt is recorded whatever the
        // device does.
        await db.SaveChangesAsync(CancellationToken.None);
        // ExpectedTotal is the targeted payment amount, not order.TotalAmount, which matters for
        // partial cancels.
        var result = await fiscalGateway.CancelSaleAsync(new Fiscal.Models.FiscalCancelRequest
        {
            SaleKey = saleKey,
            Reason = cancelReason,
            ExpectedTotal = info.Amount
        }, CancellationToken.None);
        if (result.Success)
        {
            // The device's reversals and verified state are passed on, so the local cancellation
            // records what the device reported.
            var cancelled = await CancelFiscalSaleAsync(order, FiscalCancelSource.RefundRule, saleKey, receiptProofVerified, withoutReceipt, cancelReason,
                    result.Reversals, result.Verified, ctx, request.LoyaltyManagerPin, CancellationToken.None);
            return new OrderFiscalCancelResponse(
                global::Galvotec.Pos.Server.Services.Mapping.ToDto(order),
                ToCancellationDto(cancelled.Record),
                BuildCancelSummary(cancelled, order.Currency) + PavoProtocol.CancelDocumentNote(result.Verified?.RawStatus) + (string.IsNullOrWhiteSpace(result.Warning) ? string.Empty : Strings.OrderIptalCihazEkSeparator + result.Warning.Trim()), cancelled.HasCardRefund,
                cancelled.LoyaltyRefunded, cancelled.LoyaltyRefundPending);
        }
        // When the device demands a return, the attempt is logged and no local cancellation is
        // recorded before the throw.
        if (result.ReturnRequired)
        {
            db.AddSecurityEvent(Strings.OrderIptalFisDemanded, Strings.SecurityEventWarning, order.Id.ToString(), new { Order = order.OrderNo, Sale = saleKey, result.ErrorMessage });
            await db.SaveChangesAsync(CancellationToken.None);
            throw new DomainException(Strings.OrderIptalFisManuelHidden);
        }
        // This branch handles an unknown outcome on an order that is not yet Cancelled. The
        // recovery reason embeds the sale key.
        if (result.ErrorCode == FiscalErrorCode.Unknown && order.Status != OrderStatus.Cancelled)
        {
            var reason = Strings.KarayIadeKayitSipariste + saleKey + Strings.KarayIadeKayitSorgu + result.ErrorMessage;
            order.MarkFiscalRecoveryRequired(reason, null, ctx, null);
            db.AddSecurityEvent(Strings.OrderIptalFisRecoveryRequired, Strings.SecurityEventWarning, order.Id.ToString(), new { Order = order.OrderNo, Sale = saleKey, result.ErrorMessage, Card = result.Verified?.State.ToString(), result.Reversals.Count });
            await db.SaveChangesAsync(CancellationToken.None);
            await events.FiscalRecoveryRequired(new FiscalRecoveryEvent(order.Id, order.OrderNo, order.TableName, reason, null, null, ctx.Now));
            await PublishOrderChangedAsync(order, Strings.OrderRecoveryRequIndicator, ctx, null, null, CancellationToken.None);
            throw new DomainException(Strings.OrderIptalBelirsizAciklama, reason);
        }
        // This is the same unknown outcome on an order already Cancelled. Here the reason omits
        // the sale key, and the recovery mark takes three arguments.
        if (result.ErrorCode == FiscalErrorCode.Unknown)
        {
            var reason = Strings.KarayIadeKayitFisBasarisiz + result.ErrorMessage;
            order.MarkFiscalRecoveryRequired(reason, null, ctx);
            db.AddSecurityEvent(Strings.OrderIptalFisRecoveryRequired, Strings.SecurityEventWarning, order.Id.ToString(), new { Order = order.OrderNo, Sale = saleKey, result.ErrorMessage, Card = result.Verified?.State.ToString(), result.Reversals.Count });
            await db.SaveChangesAsync(CancellationToken.None);
            await events.FiscalRecoveryRequired(new FiscalRecoveryEvent(order.Id, order.OrderNo, order.TableName, reason, null, null, ctx.Now));
            await PublishOrderChangedAsync(order, Strings.OrderRecoveryRequIndicator, ctx, null, null, CancellationToken.None);
            throw new DomainException(Strings.OrderIptalBelirsizAciklama, reason);
        }
        // Any other error code ends here. The device message is sanitised before it is shown, with
        // the error code name used when no message exists.
        db.AddSecurityEvent(Strings.OrderIptalFisReverseFailed, Strings.SecurityEventWarning, order.Id.ToString(), new { Order = order.OrderNo, Sale = saleKey, ErrorCode = result.ErrorCode.ToString(), result.ErrorMessage });
        await db.SaveChangesAsync(CancellationToken.None);
        throw new DomainException(Strings.SatisIptalTersKayitHidden, SanitizeDeviceMessage(result.ErrorMessage ?? result.ErrorCode.ToString()));
    }
}
