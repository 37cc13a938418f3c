/*
 * Turns order lines into kitchen tickets, adds menu lines to an order, and supplies the small
 * predicates and calculators used by payment reversal and return handling. Kitchen tickets are
 * built per station group, and each line is converted with its modifiers, void reason and station
 * list. AddRequestedLinesAsync loads every product, modifier group, category and tax rate it needs
 * in a few queries, then builds each line through LineBuilder.Build. The remaining helpers are
 * static matchers and arithmetic used by reversal and return calculations.
 */
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Loyalty;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Fiscal.Models;
using Galvotec.Pos.Server.Menu;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Services;

public sealed partial class OrderService
{
    /// <summary>One ticket per kitchen station, holding that station's lines.</summary>
    private static IReadOnlyList<KitchenTicketEvent> KitchenTickets(Order order, IReadOnlyList<OrderLine> lines, KitchenTicketKind kind)
        => lines.GroupBy(l => l.KitchenStation ?? string.Empty).Select(g => BuildKitchenTicket(order, kind, g)).ToList();

    /// <summary>The line's modifiers with their kind, for the kitchen; null when it has none.</summary>
    internal static IReadOnlyList<KitchenModifierDto>? KitchenModifiers(OrderLine line)
        => line.Modifiers.Count == 0 ? null : line.Modifiers.Select(m => new KitchenModifierDto(m.Name, m.Kind)).ToList();

    private static KitchenTicketEvent BuildKitchenTicket(Order order, KitchenTicketKind kind, IGrouping<string, OrderLine> group)
    {
        // Lines without a station share the empty-string group key, so they land on one ticket; an
        // empty waiter id and a guest count of zero or less are sent as null, and the final flag
        // is always false here.
        return new KitchenTicketEvent(
            Ids.New(),
            kind,
            order.Id,
            order.OrderNo,
            order.TableName,
            order.Type,
            order.WaiterName,
            group.Key,
            group.Select(l => BuildKitchenTicketLine(l, kind)).ToList(),
            DateTimeOffset.Now,
            order.Note,
            order.WaiterUserId == Guid.Empty ? null : order.WaiterUserId,
            order.GuestCount > 0 ? order.GuestCount : null,
            order.CustomerName,
            order.ChannelName,
            false);
    }

    private static KitchenTicketLine BuildKitchenTicketLine(OrderLine line, KitchenTicketKind kind)
    {
        // The void reason travels only on Void tickets, so a line voided earlier does not carry
        // its reason onto a later ticket of another kind; modifiers go out both as plain names and
        // with their kind.
        return new KitchenTicketLine(
            line.Id,
            line.ProductName,
            line.PortionName,
            line.Quantity,
            line.Modifiers.Select(m => m.Name).ToList(),
            line.Note,
            line.GuestNo,
            kind == KitchenTicketKind.Void ? line.VoidReason : null,
            KitchenModifiers(line),
            line.IsComplimentary,
            StationList.Parse(line.ExtraStations, line.KitchenStation));
    }

    private static bool IsOutsideOpenSessions(Payment payment, List<Guid> openSessionIds)
    {
        // A payment with no session id is treated as outside the open sessions.
        if (payment.CashRegisterSessionId is Guid sessionId)
        {
            return !openSessionIds.Contains(sessionId);
        }
        return true;
    }

    private static string DescribeReversal(Payment payment, IReadOnlyList<FiscalSalePayment> reversals, string reason, ref bool hasRefund)
    {
        (string suffix, bool refunded) = DescribePaymentReversal(payment, reversals);
        // The compound OR keeps hasRefund true once any earlier call set it, so one ref flag
        // accumulates across several payments.
        hasRefund |= refunded;
        // The result joins the text from aua.ezu.aCN(), the given reason and the suffix from
        // DescribePaymentReversal, in that order.
        return aua.ezu.aCN() + reason + suffix;
    }

    private static bool IsForPayment(LoyaltyTransaction transaction, Guid paymentId) => transaction.PaymentId == paymentId;

    private static bool IsReversed(FiscalSalePayment payment, List<FiscalSalePayment> reversals)
    {
        // A reversal linked to a payment id matches only that id; an unlinked reversal falls back
        // to type and amount, so an unlinked card reversal of 25.00 matches any card payment of
        // 25.00.
        return reversals.Any(r =>
            (r.RelatedPaymentId.HasValue && r.RelatedPaymentId == payment.PaymentId)
            || (!r.RelatedPaymentId.HasValue && r.Type == payment.Type && r.Amount == payment.Amount));
    }

    private static bool IsMatchingFiscalPayment(FiscalSalePayment fiscalPayment, Payment payment)
    {
        // Only card entries qualify, matched on exact amount alone.
        return fiscalPayment.Type == FiscalPaymentType.Card && fiscalPayment.Amount == payment.Amount;
    }

    private static ReturnableLineDto BuildReturnableLine(OrderLine line, Dictionary<Guid, (decimal, decimal)> returned, IReadOnlyDictionary<Guid, decimal> effective)
    {
        (decimal returnedQuantity, decimal returnedAmount) = returned.GetValueOrDefault(line.Id);
        // A line never returned gets (0, 0) from GetValueOrDefault, and an effective amount, when
        // present, replaces the line's TotalAmount.
        return new ReturnableLineDto(
            line.Id,
            LineName(line),
            line.Quantity,
            effective.TryGetValue(line.Id, out decimal amount) ? amount : line.TotalAmount,
            returnedQuantity,
            returnedAmount);
    }

    private static decimal SumPaymentsOfType(IEnumerable<Payment> payments, PaymentType type)
    {
        return payments.Where(p => p.Type == type).Sum(p => p.Amount);
    }

    private static decimal TakeFromRemaining(decimal available, ref decimal remaining)
    {
        // The amount taken is clamped between zero and both limits: with 30 available and 50
        // remaining it takes 30 and leaves 20; with 80 available it takes 50 and leaves 0; a
        // negative remaining takes 0.
        decimal taken = Math.Max(decimal.Zero, Math.Min(available, remaining));
        remaining -= taken;
        return taken;
    }

    private static bool IsSelectedLine(ReturnableLineDto line, LineSelectionDto selection) => line.LineId == selection.LineId;

    private static bool IsRecordForLine(FiscalReturnLineRecord record, ReturnableLineDto line) => record.LineId == line.LineId;

    private static bool IsOrderLineFor(OrderLine orderLine, ReturnableLineDto line) => orderLine.Id == line.LineId;

    private async Task<IReadOnlyList<KitchenTicketEvent>?> ApplyReservationLinesAsync(Order order, OpContext ctx, Guid reservationId, CancellationToken ct)
    {
        // Permission is checked before editability, so a caller without OrderCreate gets the
        // permission error even on a closed order.
        ctx.Require(Permission.OrderCreate);
        if (!order.IsEditable)
        {
            throw new DomainException(aua.ezu.aCU());
        }
        (IReadOnlyList<OrderLine> lines, bool applied) = await TransferPreOrderAsync(reservationId, order, ctx, ct);
        // Null, not an empty list, signals that nothing was transferred.
        return applied && lines.Count > 0 ? KitchenTickets(order, lines) : null;
    }

    /// <summary>
    /// Adds the requested lines from the menu through <see cref="LineBuilder.Build"/>: a product
    /// marked sold out for the business day is refused before it reaches the builder.
    /// </summary>
    private async Task AddRequestedLinesAsync(Order order, IReadOnlyList<AddLineRequest> lines, OpContext ctx, CancellationToken ct)
    {
        // Ids are de-duplicated so that repeated products cost one query row each.
        var productIds = lines.Select(l => l.ProductId).Distinct().ToList();
        var products = await db.Products.AsNoTracking().Include(p => p.Portions).Include(p => p.ModifierGroups).Include(p => p.ChannelPrices)
            .Where(p => productIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);
        var groupIds = products.Values.SelectMany(p => p.ModifierGroups.Select(g => g.ModifierGroupId)).Distinct().ToList();
        var groups = await db.ModifierGroups.AsNoTracking().Include(g => g.Modifiers).Where(g => groupIds.Contains(g.Id)).ToListAsync(ct);
        var categoryIds = products.Values.Select(p => p.CategoryId).Distinct().ToList();
        var categories = await db.Categories.AsNoTracking().Where(c => categoryIds.Contains(c.Id)).ToDictionaryAsync(c => c.Id, ct);
        // All tax rates are loaded, keyed by id, because each product looks up its own rate.
        var taxRates = await db.TaxRates.AsNoTracking().ToDictionaryAsync(t => t.Id, t => t.RatePercent, ct);
        var dateAt = await clock.BusinessDateAtAsync(db, ct);
        var today = await clock.GetBusinessDateAsync(db, ct);

        // Lines are added one at a time, so when a later request throws, the lines before it are
        // already on the order.
        foreach (var request in lines)
        {
            // A product id that the query did not return throws NotFoundException.
            var product = products.GetValueOrDefault(request.ProductId)
                ?? throw new NotFoundException(nameof(Product), request.ProductId);
            // Sold-out checks pass true for autoReopen, using both the business-date function and
            // today's business date.
            if (IsSoldOut(product, true, dateAt, today))
                throw new DomainException(ErrorCodes.ProductInactive, product.Name);
            // A missing category or tax rate falls back to the dictionary default, null modifier
            // ids become an empty list, only groups linked to this product are offered, and the
            // order type is passed only when a channel price is requested.
            order.AddLine(LineBuilder.Build(
                product, categories.GetValueOrDefault(product.CategoryId), taxRates.GetValueOrDefault(product.TaxRateId),
                request.Quantity, request.PortionId, request.ModifierIds ?? [],
                groups.Where(g => IsLinkedToProduct(g, product)).ToList(),
                request.Note, request.GuestNo, request.OpenPrice, request.UseChannelPrice ? order.Type : null), ctx);
        }
    }

    private static bool IsLinkedToProduct(ModifierGroup group, Product product)
    {
        return product.ModifierGroups.Any(x => x.ModifierGroupId == group.Id);
    }

    private static AddLineRequest WithTableNote(AddLineRequest line, int index, string note)
    {
        // Only the first request (index 0) gets the table note, so it prints once rather than on
        // every line.
        if (index != 0)
        {
            return line;
        }
        // The note is appended after the text from aua.ezu.aCn() rather than replacing the line's
        // own note.
        return line with { Note = AppendNote(line.Note, aua.ezu.aCn() + note) };
    }

    private static bool IsSoldOut(Product product, bool autoReopen, Func<DateTimeOffset, DateOnly> dateAt, DateOnly today)
    {
        return ProductAvailabilityRules.IsEffectivelySoldOut(product.SoldOutAt, autoReopen, dateAt, today);
    }
}
