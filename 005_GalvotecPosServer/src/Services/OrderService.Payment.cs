/*
 * Takes a payment on an order and decides whether the order then closes directly, hands off to a
 * fiscal job, or stays open. CloseOrderAsync holds an order lease, refreshes time charges, applies
 * reservation deposits and finds a cash session. It then records a full or part payment and saves
 * it before choosing the next step. When a fiscal job starts, the caller waits for it, and a job
 * that does not finish yields an Accepted result with a pending response. Otherwise the order
 * change is published and the response carries any fiscal error from the close check.
 */
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Fiscal;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Services;

public sealed partial class OrderService
{
    /// <summary>Brings the order's time-based charges up to the payment moment, so the amount paid
    /// is the amount owed now.</summary>
    private Task ApplyCalculationsAsync(Order order, OpContext ctx, CancellationToken ct)
    {
        order.RefreshTimeCharges(ctx.Now);
        return Task.CompletedTask;
    }

    public async Task<FiscalCallResult<PaymentResponse>> CloseOrderAsync(
        Guid id, AddPaymentRequest request, Func<Task<bool>>? clientKnowsDeposits = null, CancellationToken ct = default)
    {
        var op = await contexts.CreateAsync("orders.pay", false, ct);
        var restaurant = await settings.GetAsync(db, ct);
        var reference = request.Reference;
        // The reference is trimmed and compared case-insensitively, so " void " is rejected as
        // well.
        if (reference != null && string.Equals(reference.Trim(), "VOID", StringComparison.OrdinalIgnoreCase))
            throw new RequestValidationException(new Dictionary<string, string[]>
            {
                ["reference"] = ["Системната сторнираща отметка не може да се въвежда ръчно"],
            });
        // The lease is disposed when the method returns and is also handed to jobs.StartAsync for
        // the fiscal job.
        await using var lease = await jobs.AcquireOrderAsync(id, ct);

        var order = await LoadOrderAsync(id, ct, true);
        // The callback is only asked when one is supplied and pending deposits exceed zero, and
        // this throws only if it answers false.
        if (clientKnowsDeposits is not null &&
            await DepositPendingAsync(order.Id, order.Balance, ct) > 0 &&
            !await clientKnowsDeposits())
        {
            throw new DomainException(
                "По поръчката има държани депозити. Те автоматично ще преизчислен на останалата от Страна с депозити да се приложат авт.");
        }

        // Charges are refreshed before deposits and payment are applied, so the balance they see
        // is the balance at op.Now.
        await ApplyCalculationsAsync(order, op, ct);

        // With the setting on, a session may be auto-opened. Otherwise the session may be null and
        // the payment is recorded without a session id.
        var session = restaurant.RequireOpenCashSessionForPayment
            ? await cash.FindOrAutoOpenForPaymentAsync(op, ct)
            : await cash.FindOpenSessionForPaymentAsync(op.DeviceId, ct);
        if (session == null && restaurant.RequireOpenCashSessionForPayment)
            throw new DomainException(
                "Не е отворена каса на устройството. Отворете смяна преди плащане.");

        var autoDeposits = await ApplyReservationDepositsAsync(order, op, ct);
        if (autoDeposits.AppliedNow > 0)
            await db.SaveChangesAsync(ct);

        // For example, a 50 deposit applied to a 50 balance leaves 0 and counts as covered, while
        // one that leaves 20 owing does not.
        var depositCovered = autoDeposits.AppliedNow > 0 && order.Balance == 0;
        var cashToReturn = 0m;
        // For a non-cash tender on a fully covered order, the "paid" change is published and the
        // call then throws with the applied deposit amount.
        if (depositCovered && request.Type != PaymentType.Cash)
        {
            await PublishOrderChangedAsync(order, "paid", op, null, null, CancellationToken.None);
            throw new DomainException(
                "Автоматично прилаган прима той от сч: {0}. Това може да отнемира",
                MoneyMath.Format(autoDeposits.AppliedNow, order.Currency));
        }

        Payment payment;
        if (depositCovered)
        {
            // Nothing remains owed, so the latest active deposit payment stands in as the result
            // and the whole tendered amount, rounded, is reported as cash to return.
            payment = order.ActivePayments.Last(p => p.IsDeposit);
            cashToReturn = MoneyMath.Round(request.Amount);
        }
        else
        {
            var draft =
                new PaymentDraft(
                    request.Type,
                    request.Amount,
                    (MealCardType?)request.MealCardType,
                    request.CustomerId,
                    request.Reference,
                    null,
                    null);

            // In this branch the fiscal document is applied before the payment is recorded. The
            // deposit-covered path applies it after, further below.
            if (request.Document is { } document)
                ApplyFiscalDocument(order, document, op);

            var selectedLines = request.Lines
                ?.Select(l => Mapping.ToCore(l))
                .ToList();
            // The final argument is true only when this is not a trial settlement, the order's
            // fiscal link is not closed and the gateway splits parts into separate receipts.
            payment = request.PartReceipt
                ? order.AddPartPayment(draft, selectedLines, request.PartAmount, session?.Id, op,
                    !IsTrialSettlement && !IsFiscalLinkClosedFor(order) && fiscalGateway.SplitPartsAsSeparateReceipts)
                : order.AddPayment(draft, selectedLines, session?.Id, op);
            if (fiscalRuntime?.EffectiveMode == Galvotec.Pos.Contracts.Connections.FiscalMode.Device)
                order.BindToFiscalDevice();
            if (request.Type == PaymentType.OnAccount)
            {
                // A missing customer throws before the save below, so this payment is not
                // persisted by this call.
                var customer = await db.Customers.FirstOrDefaultAsync(c => c.Id == payment.CustomerId, ct)
                    ?? throw new NotFoundException("Customer", payment.CustomerId);
                customer.ChargeAccount(payment.Amount);
            }
        }

        if (depositCovered && request.Document is { } postDocument)
            ApplyFiscalDocument(order, postDocument, op);

        await db.SaveChangesAsync(ct);

        DomainException? fiscalError = null;
        var reason = "paid";
        Table? freedTable = null;
        // A pending part receipt always starts a fiscal job. Otherwise a close is attempted only
        // when the request asks for it and the balance is zero.
        var startFiscalJob = payment.IsPartReceiptPending;
        if (!startFiscalJob && request.CloseWhenPaid && order.Balance == 0)
        {
            // A total of zero or less closes the order and frees its table without any fiscal job.
            if (order.TotalAmount <= 0)
            {
                freedTable = await CloseAndReleaseTableAsync(order, op, ct);
                reason = "closed";
            }
            else
            {
                // Only fiscal error codes are caught and returned in the response, and any other
                // DomainException propagates.
                try
                {
                    order.EnsureCanClose(op);
                }
                catch (DomainException ex) when (OrderFiscalizer.IsFiscalError(ex.Code))
                {
                    fiscalError = ex;
                    if (ex.Code == "FISCAL_DEVICE_OFFLINE")
                        reason = "fiscal-offline";
                }

                startFiscalJob = fiscalError is null;
            }
        }

        if (startFiscalJob)
        {
            var job = await jobs.StartAsync(
                new FiscalJobRequest(id, FiscalJobKind.Payment, op, payment.Id), order, lease);
            var pending = new PaymentResponse(
                Mapping.ToDto(order),
                Mapping.ToDto(payment),
                null,
                null,
                job.ToDto(clock.Now, null),
                autoDeposits.AppliedNow,
                cashToReturn);
            // The job id and pending response are recorded against the current HTTP request before
            // the change is published and the wait begins.
            await IdempotencyFilter.MarkFiscalPendingAsync(http.HttpContext!, job.Id, pending);
            await PublishOrderChangedAsync(order, "paid", op, null, null, CancellationToken.None);
            if (!await WaitForJobAsync(job))
                return FiscalCallResult.Accepted(id, pending);

            var completion = job.Completion.Result;
            // When the completion holds no PaymentResponse, one is rebuilt from stored state. This
            // call's deposit and cash-to-return values then overwrite the returned ones.
            var response = completion.Value as PaymentResponse
                ?? await PaymentResponseAfterFiscalAsync(id, payment.Id, completion);
            return FiscalCallResult.Ok(id, response with
            {
                DepositApplied = autoDeposits.AppliedNow,
                CashToReturn = cashToReturn,
            });
        }

        // Here the reason is "paid", "closed" or "fiscal-offline", and freedTable is set only on
        // the closed path.
        await PublishOrderChangedAsync(order, reason, op, freedTable, null, CancellationToken.None);
        return FiscalCallResult.Ok(id, new PaymentResponse(
            Mapping.ToDto(order),
            Mapping.ToDto(payment),
            fiscalError?.Code,
            fiscalError?.Message,
            null,
            autoDeposits.AppliedNow,
            cashToReturn));
    }
}
