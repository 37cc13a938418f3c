/*
 * Moves a delivery-channel order to a new status once the delivery state machine allows it, then
 * applies the POS-side effects. Acceptance sends lines to the kitchen; rejection or cancellation
 * voids channel payments and may cancel the POS order; delivery may trigger a fiscal close. The
 * status change is saved before tickets are published or printed. A fiscal close reloads both
 * entities, so callers must use the returned pair rather than the objects they passed in.
 */
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Delivery;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Delivery.Model;
using Galvotec.Pos.Delivery.State;
using Galvotec.Pos.Server.Integration.Fiscal;
using Galvotec.Pos.Server.Integration.Printing;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.Integration.Delivery;

public sealed partial class DeliveryOrderService
{
    /// <summary>
    /// Kanal siparişini durum makinesiyle yeni duruma taşır: onayda mutfağa bilet, red/iptalde POS siparişi iptal,
    /// teslimde (ayar açıksa ve bakiye sıfırsa) mali kapanış. Güncel kanal siparişi ve POS siparişi döner.
    /// </summary>
    private async Task<(ChannelOrder Channel, Order Order)> TransitionAsync(
        ChannelOrder co, Order order, ChannelOrderStatus to, StatusSource source, OpContext ctx,
        RejectReason? reason, string? note, int? preparationMinutes, bool autoAccepted, CancellationToken ct)
    {
        // UnDelivered is the core's own terminal status, unknown to the delivery library's state
        // machine, so nothing moves from it.
        if (!Enum.IsDefined((DeliveryOrderStatus)co.Status))
            throw new DomainException(aua.ezu.Ua(), new object[] { aua.ezu.fV() });
        // The check uses the current status, the target, the fulfillment type and the source. A
        // failure throws with the state machine's error, or with a fallback message when that
        // error is null.
        var check = DeliveryOrderStateMachine.Check((DeliveryOrderStatus)co.Status, (DeliveryOrderStatus)to, (FulfillmentType)co.Fulfillment, source);
        if (!check.Succeeded)
            throw new DomainException(aua.ezu.Ua(), new object[] { check.Error ?? aua.ezu.fV() });
        // On a no-op nothing is saved, printed or published, and the inputs come back unchanged.
        if (check.NoOp)
            return (co, order);

        // Captured before SetStatus, because the cancel branch needs the status the order had
        // before this call.
        var previous = co.Status;
        IReadOnlyList<KitchenTicketEvent> tickets = Array.Empty<KitchenTicketEvent>();
        var changeReason = aua.ezu.aMx();

        switch (to)
        {
            case ChannelOrderStatus.Accepted:
                // Test orders and non-editable orders skip the kitchen, so tickets stay empty but
                // the status still changes.
                if (!co.IsTest && order.IsEditable)
                {
                    var sent = order.SendToKitchen(ctx);
                    // Mutfağa gitmeyen hatlar doğrudan tamamlandı sayılır.
                    foreach (var line in sent.Where(IsKitchenExempt))
                        order.SetLineKitchenStatus(line.Id, LineStatus.Served, ctx);
                    // Only lines that really go to the kitchen get a New ticket.
                    tickets = BuildKitchenTickets(order, sent.Where(l => !IsKitchenExempt(l)).ToList(), KitchenTicketKind.New);
                    changeReason = aua.ezu.gP();
                }
                break;

            case ChannelOrderStatus.Rejected:
            case ChannelOrderStatus.Cancelled:
                if (order.IsEditable)
                {
                    var systemCtx = IntegrationContext.Delivery(ctx.Now);
                    // Captured before Cancel so that the Void ticket lists the lines the kitchen
                    // had already received.
                    var sentLines = order.ActiveLines.Where(l => l.IsSent && !IsKitchenExempt(l)).ToList();
                    // ToList takes a snapshot because VoidPayment changes ActivePayments while the
                    // loop runs.
                    foreach (var payment in order.ActivePayments.Where(p => p.Type == PaymentType.ChannelPayment).ToList())
                        order.VoidPayment(payment.Id, to == ChannelOrderStatus.Rejected ? aua.ezu.aMy() : aua.ezu.aMY(), systemCtx, false);

                    // If any other payment is still active, the POS order is not cancelled and no
                    // Void ticket is built. Only the channel status changes.
                    if (!order.ActivePayments.Any())
                    {
                        // A POS-initiated cancel made after the order left Received is attributed
                        // to the operator's context. Every other case uses the delivery system
                        // context.
                        var cancelCtx = source == StatusSource.Pos && previous != ChannelOrderStatus.Received ? ctx : systemCtx;
                        var prefix = to == ChannelOrderStatus.Rejected ? aua.ezu.aMz() : aua.ezu.aMZ();
                        // The reason takes precedence over the note, and the result is capped at
                        // 200 characters.
                        var cancelReason = Truncate(prefix + aua.ezu.dm() + (reason?.ToString() ?? note ?? aua.ezu.fV()), 200);
                        order.Cancel(cancelReason, cancelCtx);
                        tickets = BuildKitchenTickets(order, sentLines, KitchenTicketKind.Void);
                        changeReason = aua.ezu.HC();
                    }
                }
                break;
        }

        // Here the note wins over the reason, which is the opposite order from the cancel text.
        co.SetStatus(to, ctx.Now, note ?? reason?.ToString(), preparationMinutes, autoAccepted);
        await _db.SaveChangesAsync(ct);

        foreach (var t in tickets)
        {
            await _events.KitchenTicket(t);
            // Printing uses CancellationToken.None, so a cancelled request does not stop a print
            // after the commit.
            await RunSafelyAsync(() => _print.PrintKitchenTicketAsync(t, CancellationToken.None));
        }

        var labelLines = CupLabelService.NewLineIds(tickets);
        // The pattern skips both a null result and an empty list.
        if (labelLines is { Count: > 0 })
            await RunSafelyAsync(() => _print.PrintCupLabelsAsync(order.Id, labelLines, CancellationToken.None));

        if (to == ChannelOrderStatus.Accepted && !co.IsTest)
            await RunSafelyAsync(() => PrintAcceptedOrderAsync(co, order, ct));

        // All of these must hold: CloseOnDelivered read at call time, an editable order, and a
        // balance of exactly zero.
        if (to == ChannelOrderStatus.Delivered && _options.CurrentValue.CloseOnDelivered && order.IsEditable && order.Balance == 0m)
        {
            DomainException? fiscalError = null;
            try
            {
                var fiscalCtx = ctx.UserId == IntegrationContext.DeliveryUserId ? ctx : IntegrationContext.Delivery(ctx.Now);
                // If a fiscal job already exists for the order, the code attaches to it instead of
                // starting a second one. The lease is disposed before Completion is awaited.
                var (lease, existing) = await _fiscalJobs.AcquireOrAttachAsync(order.Id, CancellationToken.None);
                FiscalJobHandle handle;
                await using (lease)
                {
                    handle = existing ?? await _fiscalJobs.StartAsync(
                        new FiscalJobRequest(order.Id, FiscalJobKind.DeliveryClose, fiscalCtx, null), order, lease);
                }
                var result = await handle.Completion;
                fiscalError = result.Error;
            }
            catch (DomainException ex) when (OrderFiscalizer.IsFiscalError(ex.Code) || ex.Code == aua.ezu.tF())
            {
                // Only fiscal error codes and one extra code are caught here. Any other exception
                // propagates after the status has already been saved.
                fiscalError = ex;
            }

            // Mali iş kendi kapsamında yazdı; izlenen varlıklar bayat, yeniden okunur.
            _db.ChangeTracker.Clear();
            (co, order) = await LoadAsync(co.Id, CancellationToken.None);

            // The close reason is used only if the reloaded order is actually Closed.
            if (fiscalError is null && order.Status == OrderStatus.Closed)
            {
                changeReason = aua.ezu.aCs();
            }
            else if (fiscalError is not null)
            {
                _log.LogWarning(aua.ezu.amA(), order.OrderNo, fiscalError.Message);
                // The fiscal failure is stored on the channel order as a relay error, and the
                // status stays Delivered.
                co.SetRelayError(aua.ezu.alk() + fiscalError.Message, ctx.Now);
                await _db.SaveChangesAsync(CancellationToken.None);
            }
        }

        // Only changes started at the POS are pushed to the relay.
        if (source == StatusSource.Pos)
            await PushStatusToRelayAsync(co, to, preparationMinutes, reason, note, ct);

        await PublishOrderChangedAsync(order, changeReason, ctx);
        // The event label depends on whether the change came from the POS.
        await _events.DeliveryOrderChanged(ToEvent(co, order, source == StatusSource.Pos ? aua.ezu.aMh() : aua.ezu.YT()));

        return (co, order);
    }
}
