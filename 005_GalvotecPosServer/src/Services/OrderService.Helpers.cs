/*
 * Builds the localized fiscal sale and return texts from Tr.Get fragments, and offers small string
 * helpers that trim, truncate and hash text into short keys. A few entry points hand off to shared
 * order routines. Reservation transfer and time charges run through MutateAsync with a callback,
 * and opening from a reservation calls OpenOrderAsync with a preset dine-in request. Deposit
 * application holds an order lease, and it saves and publishes only when money was applied in that
 * call.
 */
using System.Security.Cryptography;
using System.Text;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Fiscal;
using Galvotec.Pos.Fiscal.Models;
using Galvotec.Pos.Server.Integration.Fiscal;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Services;

public sealed partial class OrderService
{
    /// <summary>
    /// A completed task with a null result, kept in one shared instance so that code can return "no
    /// kitchen tickets" without creating a new task each time.
    /// </summary>
    private static readonly Task<IReadOnlyList<KitchenTicketEvent>?> NoKitchenTicket =
        Task.FromResult<IReadOnlyList<KitchenTicketEvent>?>(null);

    private static readonly System.Globalization.CultureInfo Invariant =
        System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Puts n between two localized fragments; FinishReturn later strips the closing fragment from
    /// the end of a text.
    /// </summary>
    internal static string FiscalLabel(int n) =>
        $"{Tr.Get("fiscal.disp.return_sale")}{n}{Tr.Get("fiscal.disp.return_sale_close")}";

    /// <summary>
    /// Gives an empty string for a zero or negative amount, so no pay label appears; otherwise the
    /// formatted amount sits between a prefix and a suffix.
    /// </summary>
    internal static string FiscalPayLabel(decimal amount, string currency) =>
        amount <= 0 ? "" : $"{Tr.Get("fiscal.disp.pay_prefix")}{MoneyMath.Format(amount, currency)}{Tr.Get("fiscal.disp.pay_suffix")}";

    /// <summary>
    /// Any state not listed here, including values added to the enum later, falls through to the
    /// queued message.
    /// </summary>
    private static string FiscalAttemptStateMessage(FiscalSaleState state) => state switch
    {
        FiscalSaleState.InProgress => Tr.Get("fiscal.attempt.submitted"),
        FiscalSaleState.Unknown => Tr.Get("fiscal.attempt.unknown"),
        FiscalSaleState.Cancelled => Tr.Get("fiscal.attempt.cancelled"),
        FiscalSaleState.CancelFailed => Tr.Get("fiscal.attempt.failed"),
        FiscalSaleState.Completed => Tr.Get("fiscal.attempt.fiscalized"),
        FiscalSaleState.Abandoned => Tr.Get("fiscal.attempt.abandoned"),
        FiscalSaleState.Suspended => Tr.Get("fiscal.attempt.pending"),
        _ => Tr.Get("fiscal.attempt.queued"),
    };

    /// <summary>
    /// Trims the text and adds the localized sentence ending unless the text is empty or already
    /// ends in '.', '!' or '?'. For example, "  Done " becomes "Done" plus the ending, "Done?" is
    /// kept as it is, and whitespace alone becomes "".
    /// </summary>
    private static string Sentence(string s)
    {
        var t = s.Trim();
        return t.Length == 0 || t.EndsWith('.') || t.EndsWith('!') || t.EndsWith('?')
            ? t
            : t + Tr.Get("fiscal.disp.sentence_end");
    }

    /// <summary>
    /// Both closing fragments are checked in order, so one can be stripped and then the other. Each
    /// strip also drops trailing spaces, semicolons and commas. Sentence runs again because
    /// stripping can leave text with no final punctuation.
    /// </summary>
    internal static string FinishReturn(string s)
    {
        var d = Sentence(s);
        foreach (var stray in new[] { Tr.Get("fiscal.disp.return_sale_close"), Tr.Get("fiscal.disp.return_sale_close2") })
            if (d.EndsWith(stray, StringComparison.Ordinal))
                d = d[..^stray.Length].TrimEnd(' ', ';', ',');
        return Sentence(d);
    }

    private static string LineName(OrderLine line)
    {
        var portion = line.PortionName;
        var name = !string.IsNullOrEmpty(portion)
            ? line.ProductName + Tr.Get("order.line.portion_separator") + portion
            : line.ProductName;
        // Keeps only the first 40 characters, so a long portion name can be cut off or lost
        // entirely.
        return name.Length <= 40 ? name : name.Substring(0, 40);
    }

    internal static string HashedKey(string prefix, Guid id, string text)
    {
        // SHA-256 over the UTF-8 bytes of the formatted id, a joiner and the trimmed text. Only
        // the first 6 uppercase hex characters (24 bits) are kept. The same id and text always
        // give the same key, but different inputs can collide.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{id.ToString(Tr.Get("order.key.id_format"))}{Tr.Get("order.key.join")}{text.Trim()}"))).Substring(0, 6);
        return prefix + Tr.Get("order.key.separator") + hash;
    }

    private static OrderFiscalReturnResponse ReturnResponse(Order order, FiscalReturn fiscalReturn, bool alreadyReturned)
    {
        // Cash goes either to the till part, when cash is above 0 and no cash-out is pending, or
        // to the owner part, when a cash-out is pending. The card line appears when card plus meal
        // card is above 0.
        var message =
            Tr.Get("fiscal.return.adisyon_recorded")
            + $"{fiscalReturn.DocumentNo ?? fiscalReturn.ReturnKey}{Tr.Get("fiscal.return.for_prefix")}{MoneyMath.Format(fiscalReturn.Amount, order.Currency)}{Tr.Get("fiscal.return.for_suffix")}{fiscalReturn.PaymentSummary()}{Tr.Get("fiscal.disp.sentence_end")}"
            + $"{(fiscalReturn.CashAmount > 0 && !fiscalReturn.CashOutPending ? Tr.Get("fiscal.return.till_src_open") + MoneyMath.Format(fiscalReturn.CashAmount, order.Currency) + Tr.Get("fiscal.return.till_src_close") : string.Empty)}"
            + $"{(fiscalReturn.CashOutPending ? Tr.Get("fiscal.return.from_owner_open") + MoneyMath.Format(fiscalReturn.CashAmount, order.Currency) + Tr.Get("fiscal.return.from_owner_close") : string.Empty)}"
            + $"{(fiscalReturn.CardAmount + fiscalReturn.MealCardAmount > 0 ? Tr.Get("fiscal.card.to_tender_line") : string.Empty)}"
            + $"{(alreadyReturned ? Tr.Get("fiscal.return.already_recorded") : string.Empty)}";

        return new OrderFiscalReturnResponse(
            Mapping.ToDto(order),
            ToReturnDto(fiscalReturn),
            message,
            fiscalReturn.CashOutPending ? 0m : fiscalReturn.CashAmount,
            fiscalReturn.CardAmount + fiscalReturn.MealCardAmount > 0,
            fiscalReturn.DocumentNo);
    }

    internal static FiscalReturnDto ToReturnDto(FiscalReturn r) => new(
        r.Id, r.OrderId, r.OrderNo, r.BusinessDate, r.TableName,
        r.SaleKey, r.ReturnKey, r.DocumentNo,
        r.Amount, r.CashAmount, r.CardAmount, r.MealCardAmount,
        r.Lines().Select(l => new FiscalReturnLineDto(l.LineId, l.Name, l.Quantity, l.Amount)).ToList(),
        r.Reason, r.RequestedByName, r.ApprovedByName, r.ReceiptProofMatched, r.WithoutReceipt, r.CashOutPending, r.At);

    /// <summary>
    /// When there is no document number, the judgement-tender fragment stands in its place.
    /// </summary>
    internal static string DamageCashOutReason(int recordNo, string? documentNo) =>
        $"{Tr.Get("fiscal.return.off_order_open")}{recordNo}{Tr.Get("fiscal.return.off_order_doc")}{documentNo ?? Tr.Get("fiscal.return.judgement_tender")}{Tr.Get("fiscal.return.off_order_close")}";

    internal Task<OrderDto> OpenOrderFromReservationAsync(
        Guid orderId, Guid tableId, int guestCount, CancellationToken ct)
        => OpenOrderAsync(new OpenOrderRequest
        {
            Type = OrderType.DineIn,
            TableId = tableId,
            GuestCount = guestCount,
        }, ct, orderId);

    public Task<OrderDto> TransferPreOrderToOrderAsync(
        Guid reservationId, Guid orderId, CancellationToken ct) =>
        MutateAsync(orderId, "reservation.transfer", Tr.Get("event.reservation_transfer"),
            (order, ctx) => ApplyReservationLinesAsync(order, ctx, reservationId, ct), false, false, ct);

    public async Task<OrderDepositDto?> ApplyDepositAsync(
        Guid orderId, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync("order.deposit.apply", false, ct);
        // The permission is checked before the order lease is taken or the order is loaded.
        ctx.Require(Permission.OrderCreate);
        // The lease is disposed only when the method returns, so it is held across the save and
        // the publish.
        await using var lease = await jobs.AcquireOrderAsync(orderId, ct);
        var order = await LoadOrderAsync(orderId, ct, true);

        var result = await ApplyReservationDepositsAsync(order, ctx, ct);
        // With no linked reservation, the caller gets null rather than an order.
        if (!result.Linked)
            return null;
        // The save and the publish happen only when this call applied money. A repeat call that
        // applies nothing still returns the DTO, but writes nothing.
        if (result.AppliedNow > decimal.Zero)
        {
            await db.SaveChangesAsync(ct);
            await PublishOrderChangedAsync(order, Tr.Get("floor.deposit_applied"), ctx, null, null, ct);
        }

        return new OrderDepositDto(Mapping.ToDto(order), result.ReservationId, result.DepositAmount, result.AppliedAmount, result.AppliedNow, result.Remaining);
    }

    public async Task<bool> MarkBillRequestedFromQrAsync(Guid tableId, CancellationToken ct)
    {
        return await RequestBillAsync(tableId, ct);
    }

    private static string AppendNote(string? existing, string addition)
    {
        // The cap cuts from the end, so when the note is full the newest addition is truncated
        // first.
        var note = string.IsNullOrWhiteSpace(existing)
            ? addition
            : existing.Trim() + Tr.Get("order.note.separator") + addition;
        return note.Length <= 200 ? note : note.Substring(0, 200);
    }

    internal static string HeaderTag(string? header)
    {
        // The part before the first '/' is kept, then up to 20 ASCII letters, lowercased. For
        // example, "Client-App/2" gives "clientapp". The none fragment is filtered the same way,
        // and an empty result maps to unknown.
        var head = string.IsNullOrEmpty(header)
            ? Tr.Get("order.source.none")
            : header.Split('/')[0];
        var tag = new string(head.Where(char.IsAsciiLetter).Take(20).ToArray());
        return tag.Length > 0 ? tag.ToLowerInvariant() : Tr.Get("order.source.unknown");
    }

    public Task<OrderDto> TimeChargeAsync(Guid id, TimeChargeRequest request, CancellationToken ct) =>
        MutateAsync(id, "order.time_charge", Tr.Get("event.time_charge"),
            (order, ctx) => ApplyTimeChargeAsync(order, request, ctx, ct), false, false, ct);

    private static Guid TimeChargeLineId(Order order, Guid? lineId, bool openOnly = true)
    {
        // An explicit id is returned without checking that it belongs to this order or is a time
        // charge.
        if (lineId is { } id)
            return id;

        // Voided lines are skipped. Open charges rank before closed ones even when openOnly is
        // false, and ties go to the highest LineNo. No match throws time_charge.not_found.
        var line = order.Lines
            .Where(l => l.IsTimeCharge && !l.IsVoided && (!openOnly || l.HasOpenTimeCharge))
            .OrderByDescending(l => l.HasOpenTimeCharge)
            .ThenByDescending(l => l.LineNo)
            .FirstOrDefault()
            ?? throw new DomainException("time_charge.not_found");
        return line.Id;
    }

    /// <summary>
    /// Pairs the exception that blocks a return with the owner reasons listed alongside it.
    /// </summary>
    private sealed record ReturnBlock(DomainException Block, IReadOnlyList<string> OwnerReasons);

    internal sealed partial record ReturnableSale(
        string SaleKey,
        IReadOnlyList<Payment> Payments,
        decimal Amount,
        string? DocumentNo,
        bool WholeOrder,
        DateTimeOffset? At);
}
