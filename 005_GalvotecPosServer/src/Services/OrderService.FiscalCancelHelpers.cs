/*
 * Supports fiscal cancellation of orders. ResolveFiscalCancelTarget picks one fiscal sale from the
 * order's documents. CheckFiscalCancelAsync runs that sale through CheckCancelAsync and the active
 * cancel policy to build a pre-check answer. AbortFiscalPaymentAsync stops a device payment that
 * has already started and audits the request. The remaining static helpers match receipt numbers
 * typed as proof and map reversals and stored cancellations to DTOs and summary text.
 */
using System.Text.Json;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Fiscal.Models;
using Galvotec.Pos.Server.Integration.Fiscal;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Services;

public sealed partial class OrderService
{
    /// <summary>
    /// Falls back to a freshly built default policy when no fiscal runtime or record is loaded, so
    /// each read may return a new instance.
    /// </summary>
    private FiscalCancelPolicy CancelPolicy => fiscalRuntime?.Record?.CancelPolicy ?? new();

    private static IReadOnlyList<KitchenTicketEvent> KitchenTickets(Order order, IReadOnlyList<OrderLine> lines)
        => KitchenTickets(order, lines, KitchenTicketKind.New);

    /// <summary>
    /// Only lines with SentAt set reached the kitchen, so only those get a void ticket.
    /// </summary>
    private static IReadOnlyList<KitchenTicketEvent> CancelledKitchenTickets(Order order, IReadOnlyList<OrderLine> lines)
        => KitchenTickets(order, lines.Where(l => l.SentAt.HasValue).ToList(), KitchenTicketKind.Void);

    public Task<OrderDto> SetCustomerLabelAsync(Guid id, Galvotec.Pos.Contracts.Printing.SetCustomerLabelRequest request, CancellationToken ct)
        => MutateAsync(id, OrderPermissions.Edit, OrderAudit.TableOrderEdited, (order, ctx) =>
        {
            order.SetCustomerLabelName(request.Name, ctx);
            // A label change emits no kitchen ticket.
            return NoKitchenTicket;
        }, false, false, ct);

    internal static ReturnableSale? ResolveFiscalCancelTarget(Order order, Guid? paymentId = null, string? saleKey = null)
    {
        var documents = order.FiscalDocuments();
        // A payment id takes priority: the document holding that payment wins. Otherwise the
        // explicit sale key, or failing that the order's own sale key, selects the document.
        var document = paymentId is { } pid
            ? documents.FirstOrDefault(doc => doc.Item2.Any(p => p.Id == pid))
            : documents.FirstOrDefault(doc => doc.Item1 == (saleKey ?? order.FiscalSaleKey));
        // FirstOrDefault on tuples yields a default tuple with a null key when nothing matched, so
        // a null key means no target.
        if (document.Item1 is null)
            return null;

        // A closed order with a single document that is its own sale is treated as a whole-order
        // cancel, using every active payment and the order total rather than per-document sums.
        if (documents.Count == 1 && order.Status == OrderStatus.Closed && document.Item1 == order.FiscalSaleKey)
            return new ReturnableSale(document.Item1, order.ActivePayments.ToList(), order.TotalAmount, order.FiscalReceiptNo, true, order.ClosedAt);

        // For a partial document the amount is the sum of its payments, and the receipt number is
        // the first non-null one on them, else the order's. The time is the latest payment, or
        // ClosedAt when the list is empty, which avoids Max on an empty sequence.
        return new ReturnableSale(
            document.Item1,
            document.Item2,
            document.Item2.Sum(p => p.Amount),
            document.Item2.Select(p => p.FiscalReceiptNo).FirstOrDefault(n => n != null) ?? order.FiscalReceiptNo,
            false,
            document.Item2.Count == 0 ? order.ClosedAt : document.Item2.Max(p => p.CreatedAt));
    }

    public async Task<FiscalCancelCheckDto> CheckFiscalCancelAsync(Guid id, Guid? paymentId, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(OrderPermissions.ViewFiscal, false, ct);
        // Viewing the fiscal check is not enough; the caller must also hold refund rights.
        ctx.Require(Permission.RefundPayment);
        var order = await LoadOrderAsync(id, ct, false);
        var target = ResolveFiscalCancelTarget(order, paymentId);
        var verify = await CheckCancelAsync(order, ctx, ct, reconciliation: false, target: target);
        // Read once so every policy field in the result comes from the same instance.
        var policy = CancelPolicy;
        // With no resolved target, amount, payments, document and sale key fall back to
        // whole-order values.
        return new FiscalCancelCheckDto(
            order.Id,
            Allowed: verify.Block is null,
            BlockCode: verify.Block?.Code,
            BlockReason: verify.Block?.Message,
            Amount: target?.Amount ?? order.TotalAmount,
            Payments: (target?.Payments ?? order.ActivePayments.ToList()).Select(Mapping.ToDto).ToList(),
            RequiresReceiptProof: policy.RequireReceiptProof,
            CanCancelWithoutReceipt: ctx.Has(Permission.FiscalCancelWithoutReceipt),
            RequiresOwnerApproval: verify.OwnerReasons.Count > 0,
            OwnerApprovalReason: verify.OwnerReasons.Count > 0 ? string.Join("; ", verify.OwnerReasons) : null,
            ExpectedMaxSeconds: fiscalGateway.CancelExpectedMaxSeconds,
            DocumentNo: target?.DocumentNo ?? order.FiscalReceiptNo,
            SaleKey: target?.SaleKey ?? order.FiscalSaleKey,
            Policy: policy.ToDto());
    }

    public async Task<FiscalAbortResultDto> AbortFiscalPaymentAsync(Guid id, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(OrderPermissions.ViewOperational, false, ct);
        ctx.Require(Permission.RefundPayment);
        var handle = jobs.Running(id);
        // Aborting is only meaningful once a running job has actually started the device.
        if (handle is null || !handle.DeviceStarted)
            return new FiscalAbortResultDto(false, "Devam eden aktif fiş ödemesi yok.");

        var order = await LoadOrderAsync(id, ct, false);
        var saleKey = order.CurrentFiscalSaleKey;
        // Uses CancellationToken.None here and on save, so a cancelled request cannot interrupt
        // the device abort or drop its audit record.
        var result = await fiscalGateway.AbortCurrentPaymentAsync(saleKey, CancellationToken.None);
        db.AddSecurityEvent(OrderAudit.PaymentAborted, aua.ezu.Fg(), id.ToString(),
            new
            {
                order.OrderNo,
                saleKey,
                result.Requested,
            });
        await db.SaveChangesAsync(CancellationToken.None);
        return new FiscalAbortResultDto(result.Requested, result.Message);
    }

    /// <summary>
    /// Returns false both for an unknown user and for a user without a role, since
    /// FirstOrDefaultAsync yields default(bool).
    /// </summary>
    private Task<bool> IsSystemUserAsync(Guid userId, CancellationToken ct)
        => db.Users.AsNoTracking()
            .Where(u => u.Id == userId)
            .Select(u => u.Role != null && u.Role.IsSystem)
            .FirstOrDefaultAsync(ct);

    /// <summary>
    /// Returns true when the confirmation exactly equals a candidate, or contains a candidate of
    /// six or more characters. For example, "fs 0012345" becomes "FS0012345" and matches candidate
    /// "0012345", while a four-character candidate must match exactly.
    /// </summary>
    internal static bool ReceiptNoMatches(string? confirmation, params string?[] candidates)
    {
        var normalized = NormalizeReceiptNo(confirmation);
        // An empty or blank confirmation never matches, even against empty candidates.
        if (normalized.Length == 0)
            return false;

        foreach (var candidate in candidates)
        {
            var normalizedCandidate = NormalizeReceiptNo(candidate);
            // Blank candidates are skipped, so missing receipt numbers cannot produce a match.
            if (normalizedCandidate.Length == 0)
                continue;
            if (normalized == normalizedCandidate
                || normalizedCandidate.Length >= 6 && normalized.Contains(normalizedCandidate, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    private static string NormalizeReceiptNo(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;
        // Removes all whitespace and upper-cases with the invariant culture so comparison is
        // layout- and case-insensitive.
        return new string(value.Where(ch => !char.IsWhiteSpace(ch)).ToArray()).ToUpperInvariant();
    }

    private static (string Text, bool CardRefund) DescribePaymentReversal(Payment payment, IReadOnlyList<FiscalSalePayment> reversals)
    {
        switch (payment.Type)
        {
            case PaymentType.Cash:
                return (aua.ezu.HF(), false);
            case PaymentType.CreditCard:
                // Prefers a card reversal with the same amount as the payment, then any card
                // reversal. When none exists, the non-refund text is returned with false.
                var reversal = reversals.FirstOrDefault(x => x.Type == FiscalPaymentType.Card && x.Amount == payment.Amount)
                    ?? reversals.FirstOrDefault(x => x.Type == FiscalPaymentType.Card);
                return reversal?.ReversalKind == FiscalReversalKind.Refund
                    ? (aua.ezu.HG(), true)
                    : (aua.ezu.Hf(), false);
            // Payment types other than cash and card get no description.
            default:
                return (string.Empty, false);
        }
    }

    private static FiscalCancelReversalDto ToReversalDto(FiscalSalePayment reversal)
    {
        var kind = reversal.Type switch
        {
            FiscalPaymentType.Cash => FiscalCancelReversalKind.Cash,
            FiscalPaymentType.Card => reversal.ReversalKind == FiscalReversalKind.Refund
                ? FiscalCancelReversalKind.CardRefund
                : FiscalCancelReversalKind.CardVoid,
            _ => FiscalCancelReversalKind.Other,
        };
        return new FiscalCancelReversalDto(kind, reversal.Amount, reversal.Completed, reversal.MaskedPan, reversal.BankName);
    }

    internal static FiscalCancellationDto ToCancellationDto(FiscalCancellation cancellation)
    {
        IReadOnlyList<FiscalCancelReversalDto> reversals;
        try
        {
            // A JSON null literal also yields an empty list.
            reversals = JsonSerializer.Deserialize<List<FiscalCancelReversalDto>>(cancellation.ReversalsJson, PosJson.Options)
                ?? new List<FiscalCancelReversalDto>();
        }
        catch (JsonException)
        {
            // Malformed stored JSON degrades to no reversals instead of failing the whole mapping.
            reversals = Array.Empty<FiscalCancelReversalDto>();
        }
        // The Source cast converts by numeric value, so both enums must keep identical underlying
        // values.
        return new FiscalCancellationDto(
            cancellation.Id,
            cancellation.OrderId,
            cancellation.OrderNo,
            cancellation.BusinessDate,
            cancellation.TableName,
            cancellation.SaleKey,
            cancellation.DocumentNo,
            cancellation.Amount,
            cancellation.CashAmount,
            cancellation.PaymentSummary,
            cancellation.Reason,
            cancellation.RequestedByName,
            cancellation.ApprovedByName,
            cancellation.ReceiptProofMatched,
            cancellation.WithoutReceipt,
            (Galvotec.Pos.Contracts.Fiscal.FiscalCancelSource)cancellation.Source,
            reversals,
            cancellation.VerifiedStatus,
            cancellation.At);
    }

    /// <summary>The loyalty refund still owed to the customer, as a sentence; empty when none is pending.</summary>
    private static string LoyaltyRefundNote(decimal pending, string currency)
        => pending > decimal.Zero ? $" Sadakat iadesi bekliyor: {MoneyMath.Format(pending, currency)}." : string.Empty;

    /// <summary>
    /// Uses the document number, or the sale key when there is none. Card-refund and
    /// loyalty-refunded segments are added only when present or positive, and any still-pending
    /// loyalty refund is appended via LoyaltyRefundNote.
    /// </summary>
    private static string BuildCancelSummary(CancellationOutcome outcome, string currency)
        => string.Concat(
            $"{aua.ezu.Hg()}{outcome.Record.DocumentNo ?? outcome.Record.SaleKey}{aua.ezu.HH()}{outcome.Record.PaymentSummary}{aua.ezu.Hh()}",
            outcome.HasCardRefund ? aua.ezu.HI() : string.Empty,
            outcome.LoyaltyRefunded > decimal.Zero
                ? aua.ezu.Hi() + MoneyMath.Format(outcome.LoyaltyRefunded, currency) + aua.ezu.HJ()
                : string.Empty,
            LoyaltyRefundNote(outcome.LoyaltyRefundPending, currency),
            aua.ezu.Hj());
}
