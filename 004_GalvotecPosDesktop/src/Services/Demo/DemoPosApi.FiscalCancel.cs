using System.Net;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;
using ManagerSession = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoUser;

namespace Galvotec.Pos.Desktop.Services.Demo;

public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi {
    private Task<OrderFiscalCancelResponse> CancelOrderFiscal(Guid orderId, OrderFiscalCancelRequest request, string? approvalPin) {
        return Run(() => {
            ManagerSession? cashier = CurrentStaff();
            ManagerSession? manager = RequirePermission(Permission.RefundPayment, approvalPin, true);
            string? reason = request.Reason?.Trim();
            // Reasons are trimmed first, so whitespace padding cannot satisfy the three-character
            // minimum.
            if (reason == null || reason.Length < 3)
                throw ApiError(baa.gaz.BLC(), baa.gaz.BQL(), HttpStatusCode.BadRequest);
            DemoOrder order = FindOrder(orderId);
            PaymentDto? payment = request.PaymentId is { } paymentId ? FindRefundablePayment(order, paymentId) : null;
            if (request.PaymentId != null && payment == null)
                throw ApiError(baa.gaz.aIm(), "Ödeme bulunamadı.", HttpStatusCode.NotFound);
            if (payment != null) {
                // Single payment refund.
                var (block, text) = PaymentRefundBlock(order);
                if (block != null) throw ApiError(block, text, HttpStatusCode.UnprocessableEntity);
                // A receipt proof counts only when it matches this payment's own receipt number or
                // sale key, not the order's.
                bool ownProof = MatchesReceiptProof(request.ReceiptProof, new[] { payment.FiscalReceiptNo, payment.FiscalSaleKey });
                if (_fiscalCancelPolicy.RequireReceiptProof && !ownProof && !request.WithoutReceipt)
                    throw ApiError(baa.gaz.BQl(), baa.gaz.BQM(), HttpStatusCode.UnprocessableEntity);
                if (_fiscalCancelPolicy.RequireReceiptProof && !ownProof && !_roles[manager!.RoleId].Permissions.Contains(Permission.FiscalCancelWithoutReceipt))
                    throw ApiError(baa.gaz.QO(), baa.gaz.BQo(), HttpStatusCode.Forbidden);
                // The without-receipt flag is recorded only when the receipt was actually missing,
                // so a matching proof never logs as a receiptless refund.
                var refund = RecordFiscalCancellation(order, reason, cashier, manager, ownProof, request.WithoutReceipt && !ownProof,
                    FiscalCancelSource.Pos, false, payment.Id);
                return new OrderFiscalCancelResponse(ToDto(order), refund,
                    $"{baa.gaz.BQm()}{refund.DocumentNo}{baa.gaz.BQN()}{refund.PaymentSummary}{baa.gaz.BQn()}", false, 0m, 0m);
            }
            // Whole order refund.
            var (blockCode, blockText) = FiscalCancelBlock(order);
            if (blockCode != null)
                throw ApiError(blockCode, blockText, blockCode == baa.gaz.BNO() ? HttpStatusCode.Conflict : HttpStatusCode.UnprocessableEntity);
            bool ownReceipt = MatchesReceiptProof(request.ReceiptProof, new[] { order.FiscalReceiptNo, order.FiscalSaleKey });
            if (_fiscalCancelPolicy.RequireReceiptProof && !ownReceipt) {
                // Cancelling without a receipt needs the dedicated permission of the approver.
                if (!request.WithoutReceipt)
                    throw ApiError(baa.gaz.BQl(), baa.gaz.BQO(), HttpStatusCode.UnprocessableEntity);
                // The manager is non-null here because RequirePermission was called with approval
                // required; the extra permission is checked on the approver, not the cashier.
                if (!_roles[manager!.RoleId].Permissions.Contains(Permission.FiscalCancelWithoutReceipt))
                    throw ApiError(baa.gaz.QO(), baa.gaz.BQo(), HttpStatusCode.Forbidden);
            }
            // Customer/point reversals are refused unless the approver holds the right role.
            List<string> reversals = PendingCustomerReversals(order, cashier);
            // Any pending customer reversal needs the approver's role to match exactly, even when
            // the approver holds FiscalCancel.
            if (reversals.Count > 0 && _roles[manager!.RoleId].Name != baa.gaz.aPq())
                throw ApiError(baa.gaz.BQP(), baa.gaz.BQp() + string.Join(baa.gaz.UL(), reversals), HttpStatusCode.Forbidden);
            DemoPavoScenario scenario = PavoScenario;
            // The scenario is consumed before it is checked, so a simulated device outcome applies
            // to exactly one whole-order cancellation attempt, including attempts that then throw.
            PavoScenario = DemoPavoScenario.None;
            if (scenario == DemoPavoScenario.ReturnRequired)
                throw ApiError(baa.gaz.BQQ(), baa.gaz.BQq(), HttpStatusCode.Conflict);
            if (scenario == DemoPavoScenario.Failed)
                throw ApiError(baa.gaz.BQR(), baa.gaz.BQr(), HttpStatusCode.BadGateway);
            // A partial outcome leaves the order fiscally pending and throws; FiscalCancelBlock
            // then refuses further cancellations until a device query clears the pending flag.
            if (scenario == DemoPavoScenario.Partial) {
                order.FiscalPending = true;
                order.FiscalPendingNote = baa.gaz.BQS();
                order.FiscalPendingSince = DateTimeOffset.Now;
                AddOrderEvent(order, baa.gaz.atK());
                throw ApiError(baa.gaz.ZJ(), baa.gaz.atu() + order.FiscalPendingNote, HttpStatusCode.Conflict);
            }
            // Loyalty payments are captured before RecordFiscalCancellation runs, so the reversal
            // sees the payments as they stood at cancellation time.
            var loyaltyPayments = (from p in order.Payments where !p.IsVoided && p.Type == PaymentType.AppBalance select (p.Id, p.Amount)).ToList();
            FiscalCancellationDto cancellation = RecordFiscalCancellation(order, reason, cashier, manager, ownReceipt, request.WithoutReceipt && !ownReceipt,
                FiscalCancelSource.Pos, scenario == DemoPavoScenario.CardRefund, null);
            (decimal reversed, decimal kept) = ResolveLoyaltyReversals(loyaltyPayments, request.LoyaltyManagerPin);
            bool stationReversal = cancellation.Reversals.Any(r => r.Kind == FiscalCancelReversalKind.Other);
            return new OrderFiscalCancelResponse(ToDto(order), cancellation,
                $"{baa.gaz.BQs()}{cancellation.DocumentNo}{baa.gaz.BQT()}{cancellation.PaymentSummary}{baa.gaz.BQt()}"
                    + (stationReversal ? baa.gaz.BQU() : string.Empty)
                    + (reversed > 0 ? $"{baa.gaz.BQu()}{Money.Format(reversed, baa.gaz.TM())}{baa.gaz.awl()}" : string.Empty)
                    + (kept > 0 ? $"{baa.gaz.BQV()}{Money.Format(kept, baa.gaz.TM())}{baa.gaz.BQv()}" : string.Empty)
                    + baa.gaz.BQW(),
                stationReversal, reversed, kept);
        });
    }
    // Manager PIN approval of loyalty point reversals: approved stamps are cancelled,
    // rejected ones keep their status and get an error code.
    private (decimal one, decimal two) ResolveLoyaltyReversals(IReadOnlyList<(Guid paymentId, decimal amount)> payments, string? managerPin) {
        decimal reversed = 0, kept = 0;
        foreach ((Guid paymentId, decimal amount) in payments) {
            // Only stamped transactions are reversible; a payment with no stamped transaction
            // still counts toward kept.
            var transaction = _loyaltyTransactions.Values.FirstOrDefault(t => t.PaymentId == paymentId && t.Status == LoyaltyTransactionStatus.Paid);
            // Approval is all or nothing per call: one PIN decides every loyalty payment of the
            // order.
            if (transaction != null && managerPin == baa.gaz.atR()) {
                _loyaltyTransactions[transaction.Id] = transaction with { Status = LoyaltyTransactionStatus.Voided, ErrorCode = null,
                    UpdatedAt = DateTimeOffset.Now };
                reversed += amount;
            } else {
                if (transaction != null)
                    _loyaltyTransactions[transaction.Id] = transaction with { ErrorCode = baa.gaz.atr(), UpdatedAt = DateTimeOffset.Now };
                kept += amount;
            }
        }
        return (reversed, kept);
    }
    // No payment in flight: false; the status text says so.
    public Task<FiscalAbortResultDto> AbortFiscalPaymentAsync(Guid orderId, CancellationToken ct = default)
        => Run(() => TryAbortFiscalPayment(orderId)
            ? new FiscalAbortResultDto(true, baa.gaz.BQX())
            : new FiscalAbortResultDto(false, baa.gaz.BQw()));
    public Task<FiscalDeviceQueryResultDto> QueryFiscalDeviceAsync(Guid orderId, FiscalDeviceQueryRequest request, string? approvalPin, CancellationToken ct = default)
        => Run(() => {
            ManagerSession? cashier = CurrentStaff();
            ManagerSession? manager = RequirePermission(Permission.RefundPayment, approvalPin, true);
            DemoOrder order = FindOrder(orderId);
            // A query is only meaningful for an order left pending by a partial device outcome.
            if (!order.FiscalPending)
                throw ApiError(baa.gaz.Qj(), baa.gaz.BQx(), HttpStatusCode.UnprocessableEntity);
            // A closed order that was pending is treated as cancelled on the device, so the
            // cancellation is recorded now to match it.
            if (order.Status == OrderStatus.Closed) {
                order.FiscalPending = false;
                RecordFiscalCancellation(order, request.Note.Trim(), cashier, manager, false, false, FiscalCancelSource.Pos, false, null);
                return new FiscalDeviceQueryResultDto(ToDto(order), baa.gaz.aet(), true,
                    baa.gaz.BQY());
            }
            // An open order is treated as not fiscalised: the sale key is cleared so the order can
            // be fiscalised again.
            order.FiscalPending = false;
            order.FiscalPendingNote = $"{baa.gaz.BQy()}{request.Note.Trim()}{baa.gaz.RP()}";
            SetFiscalSaleKey(order, null);
            AddOrderEvent(order, baa.gaz.BnA());
            return new FiscalDeviceQueryResultDto(ToDto(order), baa.gaz.iu(), true,
                $"{baa.gaz.BQZ()}{order.FiscalReceiptNo}{baa.gaz.BQz()}");
        });
    // Append-only cancellation audit log, filtered by business day.
    public Task<IReadOnlyList<FiscalCancellationDto>> GetFiscalCancellationsAsync(DateOnly? businessDate = null, CancellationToken ct = default)
        => Run<IReadOnlyList<FiscalCancellationDto>>(() => {
            RequirePermission(Permission.ViewReports, null, false);
            // Without a date, the current business day is used.
            DateOnly day = businessDate ?? _today;
            return _fiscalCancellations.Where(c => c.BusinessDate == day).ToList();
        });
    public Task<FiscalReconciliationRunDto> RunFiscalReconciliationAsync(CancellationToken ct = default)
        => Run(RunReconciliation);
    public Task<FiscalReconciliationRunDto?> GetLatestFiscalReconciliationAsync(DateOnly? businessDate = null, CancellationToken ct = default)
        => Run(() => {
            RequirePermission(Permission.ViewReports, null, false);
            // Runs are picked by start time, newest first; null is returned when no run matches.
            return _reconciliationRuns
                .Where(r => !businessDate.HasValue || r.BusinessDate == businessDate.Value)
                .OrderByDescending(r => r.StartedAt)
                .FirstOrDefault();
        });
    // Manager-approved writeback of a reconciliation decision. When the item is to be
    // cancelled on the device, the order is fiscally cancelled through the normal path;
    // either way the item resolution record is the audit trail.
    public Task<FiscalReconciliationResolveResultDto> ResolveFiscalReconciliationItemAsync(Guid itemId, ResolveFiscalReconciliationItemRequest request, string? approvalPin, CancellationToken ct = default)
        => Run(() => {
            ManagerSession? cashier = CurrentStaff();
            ManagerSession? manager = RequirePermission(Permission.RefundPayment, approvalPin, true);
            // The item is searched across all runs; the default tuple has a null item, which the
            // check below turns into NotFound.
            var found = _reconciliationRuns.SelectMany(r => r.Items.Select(i => (run: r, item: i)))
                .FirstOrDefault(x => x.item.Id == itemId);
            FiscalReconciliationRunDto run = found.run;
            FiscalReconciliationItemDto? item = found.item;
            if (item == null)
                throw ApiError(baa.gaz.aIm(), baa.gaz.BqA(), HttpStatusCode.NotFound);
            if (item.Resolved)
                throw ApiError(baa.gaz.Qj(), baa.gaz.Bqa(), HttpStatusCode.UnprocessableEntity);
            string note = request.Note.Trim();
            FiscalCancellationDto? cancellation = null;
            OrderDto? order = null;
            if (request.CancelInLokmo) {
                // Only this class of item may be cancelled on the device through reconciliation.
                if (item.Class != FiscalReconciliationClass.CancelledOnDevice)
                    throw ApiError(baa.gaz.atS(), baa.gaz.BqB(), HttpStatusCode.UnprocessableEntity);
                DemoOrder demoOrder = FindOrder(item.OrderId);
                cancellation = RecordFiscalCancellation(demoOrder, $"{baa.gaz.Bqb()}{note}", cashier, manager, false, false,
                    FiscalCancelSource.Reconciliation, false, null);
                // The order is dropped from this map once reconciliation cancels it.
                _pavoCancelledOrders.Remove(demoOrder.Id);
                order = ToDto(demoOrder);
            }
            // ResolvedBy uses the current cashier, not the approving manager.
            var resolved = item with {
                Resolved = true, ResolvedBy = cashier!.UserName, ResolvedAt = DateTimeOffset.Now,
                ResolutionNote = request.CancelInLokmo
                    ? $"{baa.gaz.Bqc()}{note}" : $"{baa.gaz.BqC()}{note}",
                CancellationId = cancellation?.Id
            };
            // The count is clamped at zero so a stale run cannot go negative.
            var updated = run with {
                Items = run.Items.Select(i => i.Id == itemId ? resolved : i).ToList(),
                UnresolvedCount = Math.Max(0, run.UnresolvedCount - 1)
            };
            // Keep the demo store consistent: later "latest" reads see the
            // written-back status and the remaining unresolved count.
            _reconciliationRuns[_reconciliationRuns.IndexOf(run)] = updated;
            return new FiscalReconciliationResolveResultDto(resolved, order, cancellation,
                request.CancelInLokmo
                    ? baa.gaz.Bqd()
                    : baa.gaz.BqD());
        });
    // Resolves an order's recorded fiscal state into the block reason and text
    // the server uses; both are null when the cancellation may proceed.
    private (string block, string text) FiscalCancelBlock(DemoOrder order) {
        // Checks run in order and the first hit wins; the not-closed and missing-sale-key checks
        // come before pending, so their codes take precedence.
        if (!DemoPavo) return (baa.gaz.atS(), baa.gaz.ats());
        if (order.Status != OrderStatus.Closed) return (baa.gaz.atT(), baa.gaz.att());
        if (order.FiscalSaleKey == null)
            return (baa.gaz.atS(), baa.gaz.atU());
        if (order.FiscalPending)
            return (baa.gaz.ZJ(), $"{baa.gaz.atu()}{order.FiscalPendingNote}");
        // A business day that appears in this collection blocks cancellation of any order from
        // that day.
        if (_businessDays.Any(d => d.Date == order.BusinessDate))
            return (baa.gaz.atV(), baa.gaz.atv());
        // With same-day-only set, orders closed at or before the cutoff instant are refused.
        if (_fiscalCancelPolicy.SameDayOnly && order.ClosedAt is { } closedAt && closedAt <= _lastZReportAt)
            return (baa.gaz.atW(), baa.gaz.atw());
        // Null for both means the cancellation may proceed; callers test only the code.
        return (null!, null!);
    }
    // A fiscal payment the cancellation may reverse: it carries a fiscal receipt and
    // sale key, and is its own receipt or belongs to an order settled by one.
    private static PaymentDto? FindRefundablePayment(DemoOrder order, Guid paymentId) {
        // A payment without its own receipt qualifies only while the order is open or when some
        // other payment of the order carries its own fiscal receipt.
        return order.Payments.FirstOrDefault(p => p.Id == paymentId && p is { IsVoided: false }
            && p.FiscalReceiptNo != null && p.FiscalSaleKey != null
            && (p.OwnReceipt || order.Status != OrderStatus.Closed
                || order.Payments.Any(x => x is { OwnReceipt: true, FiscalReceiptNo: not null })));
    }
    // Payments one fiscal document covers: those sharing the same sale key.
    private static List<PaymentDto> PaymentsOfDocument(DemoOrder order, PaymentDto first) {
        // Payments with a null sale key match each other, so a first payment without a key groups
        // all unkeyed payments.
        return order.Payments.Where(p => !p.IsVoided && p.FiscalSaleKey == first.FiscalSaleKey).ToList();
    }
    /// <summary>
    /// Payment refunds skip the closed-order, sale-key and same-day checks that whole-order
    /// cancellation applies.
    /// </summary>
    private (string block, string text) PaymentRefundBlock(DemoOrder order) {
        if (!DemoPavo) return (baa.gaz.atS(), baa.gaz.ats());
        if (order.FiscalPending) return (baa.gaz.ZJ(), $"{baa.gaz.atu()}{order.FiscalPendingNote}");
        if (_businessDays.Any(d => d.Date == order.BusinessDate)) return (baa.gaz.atV(), baa.gaz.atv());
        return (null!, null!);
    }
}
