namespace Galvotec.Pos.Desktop.Services.Demo;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Desktop.Services.Api;

/// <summary>
/// Offline-demo <see cref="IPosApi"/> + <see cref="IMenuBoardApi"/>: this
/// class implements the interface contract directly over a small in-memory
/// demo database.
/// </summary>
public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    public Task<OrderDto> SplitToOrderAsync(
        Guid orderId, SplitToOrderRequest r, string? approvalPin, CancellationToken ct = default)
        => Mutating(() =>
        {
            Gate(Permission.TakePayment, approvalPin, false);
            var acting = CurrentWaiter();
            var src = GetOrder(orderId);
            Editable(src);

            DemoOrder target;
            if (r.TargetOrderId is { } targetOrderId)
            {
                target = GetOrder(targetOrderId);
                Editable(target);
            }
            else
            {
                // All-new destination: a Quick order, or a Dine order on
                // the requested target table.
                var tgtTable = r.TargetTableId is { } tableId
                    ? _tables[tableId]
                    : null;

                target = new DemoOrder
                {
                    Id = Guid.NewGuid(),
                    OrderNumber = ++_lastOrderNumber,
                    BusinessDay = _today,
                    Type = tgtTable is null ? OrderType.QuickSale : OrderType.DineIn,
                    Status = OrderStatus.Open,
                    TableId = tgtTable?.Id,
                    TableName = tgtTable?.Name,
                    GuestCount = 1,
                    WaiterId = acting.Id,
                    WaiterCode = acting.Code,
                    CreatedAt = DateTimeOffset.Now,
                    UpdatedAt = DateTimeOffset.Now,
                };
                // Registering the new order before lines are moved makes it visible to later
                // lookups within this mutation.
                _orders[target.Id] = target;
            }

            // Lines are resolved one by one against the source, so a LineId listed twice is found
            // as long as part of it stays behind; once the whole line has moved, the repeat throws
            // SplitLineGone.
            foreach (var s in r.Lines)
            {
                var line = src.Lines.FirstOrDefault(x => x.LineId == s.LineId)
                    ?? throw Api(Demo.SplitLineGone, Demo.SplitLineGoneMsg, HttpStatusCode.UnprocessableEntity);

                // Partial move only when a STRICTLY smaller quantity is
                // requested; equal counts as the whole line (and stays a
                // single row, like the server).
                if (s.Quantity is { } qty && qty < line.Quantity)
                {
                    // The clone gets a fresh id so source and target each hold a distinct row;
                    // e.g. moving 2 of 5 leaves 3 on the source and a new row of 2 on the target.
                    var moved = line.Clone(Guid.NewGuid());
                    moved.Quantity = qty;
                    line.Quantity -= qty;
                    target.Lines.Add(moved);
                }
                else
                {
                    // Moving the same instance keeps its LineId, so a whole-line move never
                    // duplicates a row and later lookups by that id find it on the target.
                    src.Lines.Remove(line);
                    target.Lines.Add(line);
                }
            }

            Log(src, Demo.SplitLog);
            Log(target, Demo.SplitLog);
            // Only the source is returned; the caller reloads the target separately if it needs
            // it.
            return Map(src);
        });

    public Task<SplitPreviewResponse> SplitPreviewAsync(
        Guid orderId, SplitPreviewRequest r, CancellationToken ct = default)
        => Mutating(() =>
        {
            // Called only for its side effect of requiring a signed-in waiter; the preview needs
            // no permission gate and changes nothing.
            CurrentWaiter();
            var src = GetOrder(orderId);
            // Equal and Amounts parts are shares of the outstanding balance, not of the line
            // total, so earlier payments are already taken off.
            var balance = Totals(src).Balance;

            // Same movable-line set the split executes against
            // (voided + fully-moved lines don't count).
            var lines = src.Lines
                .Where(l => l.Status != LineStatus.Voided && !l.TransferredOut)
                .ToList();

            var parts = new List<SplitPartDto>();
            switch (r.Mode)
            {
                case SplitMode.Equal:
                {
                    // When Parts is not given, the check is split in two; one part or fewer is
                    // rejected as not a split.
                    var n = r.Parts ?? 2;
                    if (n < 2)
                    {
                        throw Api(Demo.SplitPartsInvalid, Demo.SplitPartsInvalidMsg, HttpStatusCode.BadRequest);
                    }

                    parts.AddRange(
                        Galvotec.Pos.Desktop.Domain.SplitCalculator.Equal(balance, n).Select((a, i) =>
                            new SplitPartDto(i + 1, $"{i + 1} / {n}", a, [])));
                    break;
                }

                case SplitMode.ByGuests:
                {
                    // Lines with no SortOrder sort last, as int.MaxValue, and share one part
                    // labelled with a dash.
                    foreach (var grp in lines.GroupBy(l => l.GuestNo).OrderBy(g => g.Key ?? int.MaxValue))
                    {
                        var selected = grp.Select(l => new LineSelectionDto { LineId = l.LineId }).ToList();
                        parts.Add(new SplitPartDto(
                            parts.Count + 1,
                            grp.Key is { } key ? $"Ürün {key}" : "—",
                            Amount(src, selected), selected));
                    }

                    break;
                }

                case SplitMode.ByItems:
                {
                    // Each item group becomes one person's part, numbered in request order; no
                    // groups gives an empty preview.
                    foreach (var group in r.ItemGroups ?? [])
                    {
                        parts.Add(new SplitPartDto(
                            parts.Count + 1,
                            "Kişi " + (parts.Count + 1),
                            Amount(src, group), group));
                    }

                    break;
                }

                case SplitMode.ByAmounts:
                {
                    var amounts = Galvotec.Pos.Desktop.Domain.SplitCalculator.ByAmounts(
                        balance, r.Amounts ?? [], out var infeasible);

                    // The calculator reports infeasible amounts through the out flag; the preview
                    // then fails as a whole, with no partial parts list.
                    if (infeasible)
                    {
                        throw Api(
                            Demo.SplitAmountsTotal,
                            Demo.SplitAmountsTotalMsg,
                            HttpStatusCode.UnprocessableEntity);
                    }

                    parts.AddRange(
                        amounts.Select((a, i) => new SplitPartDto(i + 1, $"Parça {i + 1}", a, [])));
                    break;
                }
            }

            return new SplitPreviewResponse(balance, parts);
        });

    public Task<OrderDto> ChangeWaiterAsync(
        Guid orderId, ChangeWaiterRequest r, string? approvalPin, CancellationToken ct = default)
        => Mutating(() =>
        {
            Gate(Permission.TakePayment, approvalPin, false);
            var o = GetOrder(orderId);
            Editable(o);

            // The new waiter must exist among the known users; an unknown id gives a 404 and
            // leaves the order unchanged.
            var w = _users.GetValueOrDefault(r.WaiterUserId)
                ?? throw Api(Demo.WaiterPickMissing, Demo.WaiterPickMissingMsg, HttpStatusCode.NotFound);

            o.WaiterId = w.Id;
            o.WaiterCode = w.Code;

            Log(o, Demo.WaiterLog);
            return Map(o);
        });

    public Task<OrderDto> CloseOrderAsync(
        Guid orderId, CancellationToken ct = default)
        => Mutating(() =>
        {
            Gate(Permission.TakePayment, null, false);
            var o = GetOrder(orderId);
            Editable(o);

            if (Totals(o).Balance != 0)
            {
                throw Api(Demo.CloseBalance, Demo.CloseBalanceMsg, HttpStatusCode.UnprocessableEntity);
            }

            if (o.HasReceipt)
            {
                throw Api(
                    Demo.CloseAlreadyClosed,
                    Demo.CloseAlreadyClosedMsg,
                    HttpStatusCode.Conflict);
            }

            // Noop (API path): orders whose lines are all voided and that
            // carry no live payment settle instead of closing — status →
            // closed, no receipt/fiscal work.
            if (NoopSettleIfEligible(o))
            {
                return Map(o);
            }

            // A stray open receipt blocks every real close until it is cleared, but the noop
            // settle above still goes through since it prints nothing.
            if (OrphanReceiptOpen)
            {
                throw Api(Demo.CloseRetry, OrphanReceiptMessage, HttpStatusCode.Conflict);
            }

            // Close-flow failure mapping: Busy / Failed / legacy bool keep the order open.
            if (FiscalScenario == DemoFiscalScenario.Busy)
            {
                throw Api(Demo.CloseFiscalFailed, Demo.CloseFiscalBusyMsg, HttpStatusCode.Conflict);
            }

            // SimulateFiscalFailure and the Failed scenario give the same retryable 502, and
            // either leaves the order open with no receipt.
            if (SimulateFiscalFailure || FiscalScenario == DemoFiscalScenario.Failed)
            {
                throw Api(
                    Demo.Retryable,
                    "Fiscal printing failed. Try again or contact support.",
                    HttpStatusCode.BadGateway);
            }

            CloseOrderDemo(o, null);
            Log(o, Demo.CloseLog);
            return Map(o);
        });

    private bool NoopSettleIfEligible(DemoOrder o)
    {
        // An order with no lines at all is not eligible, because All-style logic over an empty
        // list would otherwise treat it as fully voided.
        if (o.Lines.Count == 0
            || o.Lines.Any(l => l.Status != LineStatus.Voided)
            || o.Payments.Any(p => !p.IsVoided))
        {
            return false;
        }

        o.Status = OrderStatus.Closed;
        o.ClosedAt = DateTimeOffset.Now;
        o.BillRequested = false;
        Log(o, Demo.SettleLog);
        return true;
    }

    public bool? LastBillRequestPrint
    {
        get => _lastBillRequestPrint;
        private set => _lastBillRequestPrint = value;
    }

    public Task<OrderDto> RequestBillAsync(
        Guid orderId, bool print, CancellationToken ct = default)
    {
        // Records which overload ran: true or false for an explicit print choice, null when the
        // caller gave none.
        LastBillRequestPrint = print;

        return BillCore(orderId);
    }

    public Task<OrderDto> RequestBillAsync(
        Guid orderId, CancellationToken ct = default)
    {
        LastBillRequestPrint = null;

        return BillCore(orderId);
    }

    private Task<OrderDto> BillCore(Guid orderId)
        => Mutating(() =>
        {
            CurrentWaiter();
            var o = GetOrder(orderId);
            Editable(o);

            // All is true for an empty line list, so an order with no lines is rejected here too.
            if (o.Lines.All(l => l.Status == LineStatus.Voided))
            {
                throw Api(Demo.BillEmpty, Demo.BillEmptyMsg, HttpStatusCode.UnprocessableEntity);
            }

            o.BillRequested = true;

            Log(o, Demo.BillLog);
            return Map(o);
        });
}
