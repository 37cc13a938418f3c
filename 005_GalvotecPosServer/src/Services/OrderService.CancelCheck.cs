/*
 * Decides whether a fiscally registered order may be cancelled, producing at most one blocking
 * error plus any number of advisory warnings. CheckCancelAsync runs an ordered chain of checks
 * against the fiscal gateway, the order's recovery and part-payment state, the business day and
 * the last daily Z report, earlier fiscal returns, the table's current order and the cash register
 * sessions. Once one check sets the block, the later blocking checks are skipped. Warnings for the
 * owner-approval threshold and the per-user daily cash cancel limit are gathered independently of
 * the block. CanBeCancelled calls it in reconciliation mode and returns only the block.
 */
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Fiscal.Models;
using Galvotec.Pos.Server.Integration.Fiscal;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Galvotec.Pos.Server.Realtime;

namespace Galvotec.Pos.Server.Services
{
    /// <summary>
    /// Order commands: create, lines, pricing, send to kitchen, payments, void.
    /// </summary>
    public sealed partial class OrderService
    {
        /// <summary>
        /// Proverava može li se otkazati prijavljeni račun: fiskalni uređaj, oporavak, delimična uplata,
        /// poslovni dan, dnevni izveštaj, ranije povraćaje, sto i otvorenu sesiju kase. Vraća razlog
        /// blokade (ako postoji) i upozorenja za odobrenje vlasnika i dnevni limit otkazivanja.
        /// </summary>
        private async Task<ReturnBlock> CheckCancelAsync(Order order, OpContext ctx, CancellationToken ct, bool reconciliation, ReturnableSale? target)
        {
            List<string> warn = [];
            // Holds the first blocking reason found; null at the end means the cancel may proceed.
            DomainException? block = null;
            var policy = CancelPolicy;

            if (!fiscalGateway.SupportsSaleRegistry)
            {
                block = new DomainException(LocalizationKeys.Server.E.FiscalCancelNoDevice, LocalizationKeys.Server.E.FiscalCancelNoDeviceTitle);
            }
            else if (target == null && order.Type != OrderType.Delivery)
            {
                // Reached only when the device keeps a sale registry but no returnable sale was
                // resolved; non-delivery orders land here, while delivery orders fall through to
                // the next branch with a different message.
                block = new DomainException(LocalizationKeys.Server.E.FiscalCancelRecoverPrintFirst);
            }
            else if (target == null)
            {
                block = new DomainException(LocalizationKeys.Server.E.FiscalCancelNoDevice, LocalizationKeys.Server.E.FiscalCancelNoDeviceNoFiscal);
            }
            else if (order.FiscalRecoveryRequired && !reconciliation)
            {
                // Reconciliation mode skips this recovery check, the part-payment and daily report
                // checks below, and the duplicate-return lookup.
                var note = order.FiscalRecoveryNote ?? LocalizationKeys.Server.E.FiscalCancelRecoveryGeneric;
                block = new DomainException(LocalizationKeys.Server.E.FiscalCancelRecoveryRequired, note);
            }
            else if (!reconciliation && order.PendingPartPayment != null)
            {
                block = new DomainException(LocalizationKeys.Server.E.FiscalCancelPartPaymentPending);
            }
            else if (await IsRecordedPastDayAsync(order.BusinessDate, ct))
            {
                block = BusinessDayClosedError(order);
            }
            else if (!reconciliation && policy.SameDayOnly &&
                     await GetLastFiscalZReportTakenAtAsync(ct) is { } lastReportAt &&
                     target.At is { } saleAt && saleAt <= lastReportAt)
            {
                // Prodaja koja je već ušla u dnevni izveštaj ne otkazuje se.
                block = new DomainException(LocalizationKeys.Server.E.FiscalCancelAfterDailyReport);
            }

            if (block == null && !reconciliation && target != null)
            {
                // Matches on both order and sale key, so a second return of the same sale is
                // blocked while a different sale of the same order is not.
                var alreadyProcessed = await db.FiscalReturns
                    .AsNoTracking()
                    .AnyAsync(r => r.OrderId == order.Id && r.SaleKey == target.SaleKey, ct);
                if (alreadyProcessed)
                {
                    block = DomainException.WithMessage(LocalizationKeys.Server.E.FiscalCancelNoDevice, LocalizationKeys.Server.E.FiscalCancelNoDevicePurged);
                }
            }

            // Ako je za sto računa već vezan drugi račun, ovaj se ne otkazuje.
            if (block == null && order.TableId is { } ordersTableId)
            {
                // FirstOrDefaultAsync yields null when the table row is missing or has no current
                // order, and both cases let the cancel continue.
                var currentOrderId = await db.Tables.AsNoTracking()
                    .Where(t => t.Id == ordersTableId)
                    .Select(t => t.CurrentOrderId)
                    .FirstOrDefaultAsync(ct);
                if (currentOrderId is { } tableOrderId && tableOrderId != order.Id)
                {
                    block = new DomainException(LocalizationKeys.Server.E.FiscalCancelNoDesk);
                }
            }

            // Payments come from the resolved sale when there is one, otherwise from the order's
            // active payments; voided payments are dropped in both cases.
            var payments = (target?.Payments ?? order.ActivePayments.ToList()).Where(p => !p.IsVoided).ToList();
            if (block == null && payments.Count > 0)
            {
                // Uplata iz sesije koja više nije otvorena dozvoljava se samo ako uređaj trenutno ima otvorenu sesiju.
                var paymentIds = payments
                    .Where(p => p.CashRegisterSessionId is not null)
                    .Select(p => (Guid)p.CashRegisterSessionId!).Distinct().ToList();
                var openIds = await db.CashRegisterSessions.AsNoTracking()
                    .Where(s => paymentIds.Contains(s.Id) && s.Status == CashSessionStatus.Open)
                    .Select(s => s.Id).ToListAsync(ct);
                // Blocks only when some payment has no session or a session that is no longer
                // open, and the requesting device also has no open session of its own.
                if (payments.Any(p => p.CashRegisterSessionId is not { } mid || !openIds.Contains(mid)) &&
                    await cash.FindOpenSessionForPaymentAsync(ctx.DeviceId, ct) == null)
                {
                    block = new DomainException(LocalizationKeys.Server.E.FiscalCancelCashSessionClosed);
                }
            }

            // Warnings are added even when a block is already set. Uses the sale amount when a
            // target exists, else the order total; the comparison is strict, so an amount equal to
            // the threshold gives no warning.
            if ((target?.Amount ?? order.TotalAmount) > policy.OwnerApprovalAbove)
            {
                warn.Add(MoneyMath.Format(policy.OwnerApprovalAbove, order.Currency) + DomainMessages.Format(LocalizationKeys.Server.E.FiscalCancelOwnerApprovalSuffix));
            }

            if (payments.Count > 0)
            {
                var day = await clock.GetBusinessDateAsync(db, ct);
                var count = await CountCashReversalsAsync(day, ctx.UserId, ct);
                // Warns once the user's reversal count for the current business date reaches the
                // limit, e.g. with a limit of 3 a count of 3 already warns.
                if (count >= policy.DailyCashCancelLimitPerUser)
                {
                    warn.Add(DomainMessages.Format(LocalizationKeys.Server.E.FiscalCancelByYou, policy.DailyCashCancelLimitPerUser));
                }
            }

            return new ReturnBlock(block, warn);
        }

        /// <summary>
        /// Return helper for <see cref="CheckCancelAsync"/>.
        /// </summary>
        public async Task<DomainException?> CanBeCancelled(Order order, OpContext ctx, CancellationToken ct, string? saleKey = null)
        {
            // Passes reconciliation as true, so the recovery, part-payment, daily report and
            // duplicate-return checks cannot block here; the warnings are discarded.
            return (await CheckCancelAsync(order, ctx, ct, true, ResolveFiscalCancelTarget(order, null, saleKey))).Block;
        }
    }
}
