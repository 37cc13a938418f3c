/*
 * Reconciles an order that is waiting on fiscal recovery with the sale state the fiscal device
 * reports. It checks permission, an approver and sale-lookup support, takes a per-order lease and
 * reloads the order. It then queries the device once per fiscal document when the order has part
 * receipts, or once for the single relevant sale key. A device total that differs from the order's
 * payments returns unresolved with only a security event recorded; otherwise the reported state
 * decides whether recovery is cleared, the order is stamped, card payments are voided or the
 * cancellation is finalized.
 */
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Fiscal;
using Galvotec.Pos.Fiscal.Models;
using Galvotec.Pos.Fiscal.Vendors;
using Galvotec.Pos.Server.Integration.Fiscal;
using Microsoft.EntityFrameworkCore;

using FiscalCancelSource = Galvotec.Pos.Core.Orders.FiscalCancelSource;

namespace Galvotec.Pos.Server.Services;

public sealed partial class OrderService
{
    /// <summary>Spør kasseterminalen om salget til en ordre som venter på fiskal gjenoppretting,
    /// og fullfører, annullerer eller lar ordren stå ut fra det terminalen svarer.</summary>
    public async Task<FiscalDeviceQueryResultDto> QueryFiscalDeviceAsync(
        Guid id, FiscalDeviceQueryRequest request, CancellationToken ct)
    {
        var op = await contexts.CreateAsync("", false, ct);
        op.Require(Permission.TakePayment);
        if (op.Approver == null)
            throw new DomainException("", "");
        // The device queries below call GetSaleAsync, so a gateway without a sale registry is
        // rejected before any lease is taken.
        if (!fiscalGateway.SupportsSaleRegistry)
            throw new DomainException("", "");

        var note = request.Note.Trim();
        // The lease is disposed when the method returns or throws, and the order is loaded only
        // after acquiring it, so the state read here is not changed by another job on the same
        // order mid-way.
        await using var lease = await jobs.AcquireOrderAsync(id, ct);

        var order = await LoadOrderAsync(id, ct, true);
        if (!order.FiscalRecoveryRequired)
            throw new DomainException("");
        // A cancelled order selects the original FiscalSaleKey and the cancel target's amount
        // further down, and routes the outcome through the cancel branch.
        var cancel = order.Status == OrderStatus.Cancelled;

        if (order.HasPartReceipts)
        {
            var allCompleted = true;
            // Each fiscal document is checked with only its own payments, so totals are compared
            // per receipt rather than for the whole order.
            foreach (var (documentKey, documentPayments) in order.FiscalDocuments())
            {
                FiscalSaleInfo documentSale;
                try
                {
                    // CancellationToken.None keeps a caller cancellation from interrupting a
                    // device round-trip while the lease is held; the same applies to the saves and
                    // publishes below.
                    documentSale = await fiscalGateway.GetSaleAsync(documentKey, CancellationToken.None);
                }
                catch (Exception ex) when (ex is FiscalException or NotSupportedException or OperationCanceledException)
                {
                    // Device failures surface as a domain error, with NotConnected given a
                    // separate code from other failures; nothing has been saved at this point.
                    throw new DomainException(
                        ex is FiscalException { Code: FiscalErrorCode.NotConnected } ? "" : "", ex.Message);
                }

                db.AddSecurityEvent("", "", order.Id.ToString(), new
                {
                    order.OrderNo,
                    SaleKey = documentKey,
                    State = documentSale.State.ToString(),
                    documentSale.RawStatus,
                    Cancel = cancel,
                    Note = note,
                    PartReceipt = true,
                });

                // A mismatch on any document stops the loop and saves only the security event just
                // added, leaving the order untouched and unresolved.
                var documentMismatch = PavoFiscalAdapter.TotalMismatch(documentSale, documentPayments.Sum(p => p.Amount));
                if (documentMismatch != null)
                {
                    await db.SaveChangesAsync(CancellationToken.None);
                    return new FiscalDeviceQueryResultDto(
                        Mapping.ToDto(order), documentSale.State.ToString(), false, documentMismatch);
                }

                // A cancelled sale that carries reversal payments is finalized as a recovery
                // cancellation using only those reversals, and the method returns without querying
                // the remaining documents.
                if (documentSale.State == FiscalSaleState.Cancelled && documentSale.Payments.Any(p => p.IsReversal))
                {
                    var outcome = await CancelFiscalSaleAsync(
                        order, FiscalCancelSource.Recovery, documentKey, false, false, note,
                        documentSale.Payments.Where(p => p.IsReversal).ToList(), documentSale, op, null, CancellationToken.None);
                    return new FiscalDeviceQueryResultDto(
                        Mapping.ToDto(order), documentSale.State.ToString(), true,
                        "" + LoyaltyRefundNote(outcome.LoyaltyRefundPending, order.Currency));
                }

                // Stays true only while every document is Completed; for example, Completed,
                // Completed, InProgress gives false. With no documents at all it stays true.
                allCompleted &= documentSale.State == FiscalSaleState.Completed;
            }

            // Cancelled orders and orders with a pending part payment skip this summary and fall
            // through to the single-sale query below.
            if (!cancel && order.PendingPartPayment == null)
            {
                string summary;
                if (allCompleted)
                {
                    // Recovery is cleared only when all documents completed; otherwise the order
                    // stays in recovery and the result reports Unknown as not resolved.
                    order.ClearFiscalRecovery("" + note + "", op);
                    summary = "";
                }
                else
                {
                    summary = "";
                }

                await db.SaveChangesAsync(CancellationToken.None);
                await PublishOrderChangedAsync(order, allCompleted ? "" : "", op, null, null, CancellationToken.None);
                return new FiscalDeviceQueryResultDto(
                    Mapping.ToDto(order),
                    (allCompleted ? FiscalSaleState.Completed : FiscalSaleState.Unknown).ToString(),
                    allCompleted, summary);
            }
        }

        // Cancellation is checked against the original sale key, which must exist; otherwise the
        // current attempt's key is used.
        var saleKey = cancel
            ? order.FiscalSaleKey ?? throw new DomainException("")
            : order.CurrentFiscalSaleKey;

        FiscalSaleInfo sale;
        try
        {
            sale = await fiscalGateway.GetSaleAsync(saleKey, CancellationToken.None);
        }
        catch (Exception ex) when (ex is FiscalException or NotSupportedException or OperationCanceledException)
        {
            throw new DomainException(
                ex is FiscalException { Code: FiscalErrorCode.NotConnected } ? "" : "", ex.Message);
        }

        // For a cancel, the expected amount comes from the cancel target resolved for this key and
        // can be null; otherwise it is the sum of the receipt payments.
        decimal? expected = cancel
            ? ResolveFiscalCancelTarget(order, null, saleKey)?.Amount
            : order.ReceiptPayments().Sum(p => p.Amount);
        var mismatch = PavoFiscalAdapter.TotalMismatch(sale, expected);
        if (mismatch != null)
        {
            // The mismatch event records both the device and expected totals; no order state
            // changes on this path.
            db.AddSecurityEvent("", "", order.Id.ToString(), new
            {
                order.OrderNo,
                SaleKey = saleKey,
                State = sale.State.ToString(),
                DeviceTotal = sale.Total,
                ExpectedTotal = expected,
                Cancel = cancel,
                Note = note,
            });
            await db.SaveChangesAsync(CancellationToken.None);
            return new FiscalDeviceQueryResultDto(Mapping.ToDto(order), sale.State.ToString(), false, mismatch);
        }

        string? resumeNote = null;
        string? resumeError = null;
        // Only a non-cancel sale left Suspended gets a resume attempt; an unsupported resume is
        // ignored and the sale stays Suspended, while a device error is kept for the message.
        if (!cancel && sale.State == FiscalSaleState.Suspended)
        {
            try
            {
                // The resumed result replaces the queried sale, so the logging and state switch
                // below use the post-resume state.
                sale = await fiscalGateway.ResumeSuspendedSaleAsync(order, CancellationToken.None);
                resumeNote = sale.State == FiscalSaleState.Completed ? "" : null;
            }
            catch (NotSupportedException)
            {
            }
            catch (Exception ex) when (ex is FiscalException or OperationCanceledException)
            {
                resumeError = ex.Message;
            }
        }

        // Logged after the resume attempt, so the recorded state is the one the decision is based
        // on.
        db.AddSecurityEvent("", "", order.Id.ToString(), new
        {
            order.OrderNo,
            SaleKey = saleKey,
            State = sale.State.ToString(),
            sale.RawStatus,
            Cancel = cancel,
            Note = note,
            Resumed = resumeNote != null,
            ResumeError = resumeError,
        });

        var resolved = false;
        Table? table = null;
        string message;
        if (cancel)
        {
            // A completed sale on a cancelled order clears recovery with no further changes to the
            // order.
            if (sale.State == FiscalSaleState.Completed)
            {
                order.ClearFiscalRecovery("" + note + "", op);
                message = "";
                resolved = true;
            }
            else if (sale.State == FiscalSaleState.Cancelled && sale.Payments.Any(p => p.IsReversal))
            {
                var outcome = await CancelFiscalSaleAsync(
                        order, FiscalCancelSource.Recovery, saleKey, false, false, note,
                        sale.Payments.Where(p => p.IsReversal).ToList(), sale, op, null, CancellationToken.None);
                return new FiscalDeviceQueryResultDto(
                    Mapping.ToDto(order), sale.State.ToString(), true,
                    "" + LoyaltyRefundNote(outcome.LoyaltyRefundPending, order.Currency));
            }
            else
            {
                // Any other state leaves the cancelled order in recovery, reporting the device
                // state.
                message = "" + FiscalAttemptStateMessage(sale.State) + "";
            }
        }
        else
        {
            switch (sale.State)
            {
                case FiscalSaleState.Completed:
                {
                    // Only completed, non-reversal card payments become card stamps; the last one
                    // is used as the stamp's primary card.
                    var cards = sale.Payments
                        .Where(p => !p.IsReversal && p.Completed && p.Type == FiscalPaymentType.Card)
                        .Select(p => new CardStamp(p.AuthCode, p.MaskedPan, p.BankName, null))
                        .ToList();
                    // The receipt number falls back from the document number to the device sale
                    // number, then to the sale key itself.
                    var receiptNo = sale.DocumentNo ?? sale.DeviceSaleNumber ?? saleKey;
                    order.ClearFiscalRecovery("" + note + "", op);
                    // Read before the stamp is applied; when a part payment was pending, the
                    // fiscal sale attempt is advanced after stamping.
                    var partial = order.PendingPartPayment != null;
                    order.ApplyFiscalStamp(
                        new FiscalStamp(receiptNo, null, null, cards.LastOrDefault(), cards, saleKey, sale.DeviceSaleNumber),
                        op);
                    if (partial)
                        order.AdvanceFiscalSaleAttempt(op);
                    // The table is loaded only for table orders; ReleaseIfFinished receives null
                    // otherwise, and the same table is passed to the publish at the end.
                    if (order.TableId is Guid tableId)
                        table = await db.Tables.FirstOrDefaultAsync(t => t.Id == tableId, CancellationToken.None);
                    TableOperations.ReleaseIfFinished(order, table);
                    message = partial ? "" + receiptNo + "" : "" + receiptNo + "";
                    resolved = true;
                    break;
                }
                // The device holds no completed sale, so recovery is cleared, unreceipted card
                // payments are voided, their deposit applications reversed, and the fiscal sale
                // attempt advanced.
                case FiscalSaleState.NotFound:
                case FiscalSaleState.Cancelled:
                case FiscalSaleState.CancelFailed:
                {
                    order.ClearFiscalRecovery("" + note + "", op);
                    var reason = "" + note + "";
                    // Materialized before any void, so both loops below work on the same set of
                    // payments.
                    var voided = order.ActivePayments
                                 .Where(p => p.Type == PaymentType.CreditCard && p.FiscalReceiptNo == null)
                                 .ToList();
                    foreach (var payment in voided)
                        order.VoidPayment(payment.Id, reason.Length > 200 ? reason.Substring(0, 200) : reason, op, false);
                    // Deposit reversals run only after every payment has been voided.
                    foreach (var payment in voided)
                        await ReverseDepositApplicationAsync(order, payment, op, CancellationToken.None);
                    order.AdvanceFiscalSaleAttempt(op);
                    message = "";
                    resolved = true;
                    break;
                }
                // A suspended sale stays unresolved; a failed resume's error becomes the message.
                case FiscalSaleState.Suspended:
                    message = resumeError ?? "";
                    break;
                case FiscalSaleState.InProgress:
                    message = "";
                    break;
                default:
                    message = "" + FiscalAttemptStateMessage(sale.State) + "";
                    break;
            }
        }

        // The resume note is prefixed only when the order was resolved.
        if (resolved && resumeNote != null)
            message = resumeNote + message;

        // One save commits the stamp, voids and security event together before the change is
        // published.
        await db.SaveChangesAsync(CancellationToken.None);
        await PublishOrderChangedAsync(order, resolved ? "" : "", op, table, null, CancellationToken.None);
        return new FiscalDeviceQueryResultDto(Mapping.ToDto(order), sale.State.ToString(), resolved, message);
    }
}
