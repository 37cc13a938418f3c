using System.Collections.Concurrent;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Contracts.Settings;
using Galvotec.Pos.Contracts.Users;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Domain;
using DemoLine = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoOrderLine;
using MoneyMath = Galvotec.Pos.Core.Common.MoneyMath;

namespace Galvotec.Pos.Desktop.Services.Demo;

public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
            private CalcResult Calc(DemoOrder o)
            {
                var promo = PromoDiscounts(o);
                var subtotal = o.Lines.Sum(l => l.LineTotal);
                var orderDisc = o.OrderDiscount is null
                    ? 0m
                    : o.OrderDiscount.Kind == DiscountKind.Percent
                    ? Money.Round(subtotal * o.OrderDiscount.Value / 100m)
                        : Math.Min(o.OrderDiscount.Value, subtotal);
                // The promo discount is capped at what the order discount leaves of the subtotal,
                // so the combined discount never exceeds the subtotal. Example: subtotal 100,
                // order discount 30, promo 90 gives a discount of 30 + 70 = 100.
                var disc = orderDisc + Math.Min(promo.PosAmount, subtotal - orderDisc);
                // Service is the order's percent of the discounted subtotal, as the server counts it.
                // It is recomputed at each use instead of being captured once, so the adjusted
                // total and the returned result both read the current discount.
                decimal Service() => o.ServiceChargePercent is { } pct ? MoneyMath.Percent(subtotal - disc, pct) : 0m;
                var total = subtotal - disc + Service();

                var paid = o.Payments.Where(p => !p.IsVoided).Sum(p => p.Amount);
                // When payments already exceed the recomputed total and a promo applies, the promo
                // part is pulled back by the overpayment so the balance does not go negative.
                // Example: total 80, paid 90 gives a discount 10 lower and a total of 90.
                if (total < paid && promo.PosAmount > 0)
                {
                    // Clamped at zero, so removing the promo never produces a negative discount.
                    disc = Math.Max(0, disc - (paid - total));
                    total = subtotal - disc + Service();
                }
                return new CalcResult(subtotal, disc, total, paid, Money.Round(total - paid), Service());
            }

            /// <summary>
            /// Ratio of the final total to the subtotal, used to scale selected line amounts to
            /// what the customer actually owes. When the subtotal is zero or negative it falls back
            /// to 1 so the division never runs.
            /// </summary>
            private decimal TaxRateFactor(DemoOrder o)
            {
                var c = Calc(o);
                // Example: subtotal 200 and total 180 give a factor of 0.9.
                return c.Subtotal <= 0 ? 1m : (c.Total / c.Subtotal);
            }

            /// <summary>
            /// Sums each selected line's amount, prorated by the
            /// selected quantity, then scales the sum by the order-level factor and rounds once at
            /// the end.
            /// </summary>
            private decimal ProRataForLines(DemoOrder o, IEnumerable<LineSelectionDto> selected)
            {
                var tax = TaxRateFactor(o);
                decimal sum = 0;
                foreach (var s in selected)
                {
                    var line = o.Lines.FirstOrDefault(l => l.LineId == s.LineId)
                        ?? throw Err("ITEM_NOT_ELIGIBLE", "Kalem bulunamadı.", System.Net.HttpStatusCode.UnprocessableEntity);
                    // Voided lines and lines from a paid-out split cannot be selected. Any such
                    // line aborts the whole selection rather than being skipped.
                    if (line.LineStatus == LineStatus.Voided || line.IsFromPaidOut)
                        throw Err("ITEM_NOT_ELIGIBLE", "Artık ödendi kalemi afiyete/iadeye seçilemez.", System.Net.HttpStatusCode.UnprocessableEntity);
                    var line_net = LineTotal(line).LineTotal;
                    // A null selected quantity means the full line quantity.
                    sum += SplitCalculator.LineShare(line_net, line.Quantity, s.Quantity ?? line.Quantity);
                }
                return Money.Round(sum * tax);
            }

            private OrderDto ToDto(DemoOrder o)
            {
                var c = Calc(o);
                var promo = PromoDiscounts(o);
                var lines = o.Lines.Select((l, i) => new OrderLineDto(
                    l.LineId, i + 1, l.Product.Id, l.Product.Name, l.Portion?.Id, l.Portion?.Name,
                    l.UnitPrice, l.Quantity, l.Product.TaxRatePercent, l.Modifiers.ToList(), l.Note, l.GuestNo, l.KitchenStation,
                    l.LineStatus, l.IsGift, l.CompReason, l.Discount, l.UnitPrice * l.Quantity,
                    promo.ByLine.GetValueOrDefault(l.LineId), l.LineTotal, l.PaidOut, l.AddedBy, l.OrderedAt, l.KitchenSentAt,
                    l.VoidReason, l.VoidedByName, l.VoidedAt)).ToList();

                // Tax lines group non-void lines by the product's tax rate and split each gross
                // line total into net and tax. Void lines are excluded here even though they still
                // appear in the line list above.
                var taxes = o.Lines
                    .Where(l => l.LineStatus != LineStatus.Voided)
                    .GroupBy(l => l.Product.TaxRatePercent)
                    .Select(g => new TaxLineDto(g.Key, g.Sum(l => l.LineTotal),
                        g.Sum(l => MoneyMath.SplitGross(l.LineTotal, l.Product.TaxRatePercent).Net),
                        g.Sum(l => MoneyMath.SplitGross(l.LineTotal, l.Product.TaxRatePercent).Tax)))
                    .ToList();

                return new OrderDto(o.Id, o.DailySeq, o.BusinessDate, o.Type, o.Status, _settings!.CurrencyCode,
                    o.TableId, o.TableName, o.GuestCount, o.CustomerId, o.CustomerName, o.DeliveryAddress, o.Source,
                    o.ExternalReference, o.Note, o.ServerId ?? o.CreatedById, o.ServerName ?? o.CreatedByName,
                    o.CreatedAt, o.UpdatedAt, o.ClosedAt,
                    c.Subtotal, o.OrderDiscount, c.Discount, o.ServiceChargePercent, c.Service, c.Total, c.Paid, c.Balance,
                    o.ReceiptNumber, o.CancelReason, o.MergedIntoOrderId, lines, o.Payments.ToList(), taxes,
                    FiscalRecoveryRequired: o.FiscalRecoveryRequired, FiscalRecoveryNote: o.FiscalError, FiscalRecoveryAt: o.FiscalPendingSince,
                    DocumentType: o.DocumentType, BuyerName: o.BuyerName, FiscalSaleKey: o.FiscalSaleKey);
            }

            private OrderSummaryDto Summary(DemoOrder o)
            {
                var c = Calc(o);
                return new OrderSummaryDto(o.Id, o.DailySeq, o.BusinessDate, o.Type, o.Status, o.TableName,
                    o.CustomerName, o.ServerName ?? o.CreatedByName, o.GuestCount, c.Total, c.Paid,
                    o.CreatedAt, o.ClosedAt, o.FiscalRecoveryRequired, o.Source,
                    o.Status == OrderStatus.Closed ? o.FiscalSaleKey : null,
                    o.Status == OrderStatus.Closed ? FiscalReceipts.From(o.Id, o.Payments, o.ReceiptNumber) : null);
            }

            private DemoLine BuildLine(AddLineRequest r, DemoUser server, OrderType? orderType = null)
            {
                var product = _products.GetValueOrDefault(r.ProductId)
                    ?? throw Err("PRODUCT_NOT_FOUND", "Ürün bulunamadı.", System.Net.HttpStatusCode.NotFound);
                // Channel pricing is applied before the active check, so the check runs on the
                // priced product.
                if (r.UseChannelPrice && orderType is { } channel)
                    product = ProductChannelPricing.Effective(product, channel);
                if (!product.IsActive)
                    throw Err("PRODUCT_INACTIVE", $"{product.Name} satışa kapalı.", System.Net.HttpStatusCode.UnprocessableEntity);
                if (r.Quantity <= 0)
                    throw Err("BAD_QUANTITY", "Miktar sıfırdan büyük olmalı.", System.Net.HttpStatusCode.BadRequest);

                PortionDto? portion = null;
                // An explicit portion must exist on the product. Without one, the portion with the
                // lowest sort order is used, and null only when the product has no portions.
                if (r.PortionId is { } pid)
                    portion = product.Portions.FirstOrDefault(x => x.Id == pid)
                        ?? throw Err("PORTION_NOT_FOUND", "Porsiyon bulunamadı.", System.Net.HttpStatusCode.UnprocessableEntity);
                else if (product.Portions.Count > 0)
                    portion = product.Portions.OrderBy(x => x.SortOrder).First();

                // Open-price products require a price. For other products any supplied open price
                // is passed on to the unit price calculation.
                if (product.IsOpenPrice && r.OpenPrice is null)
                    throw Err("OPEN_PRICE_REQUIRED", "Fiyat girilmeden satılamaz.", System.Net.HttpStatusCode.UnprocessableEntity);

                var groups = product.ModifierGroupIds
                    .Select(g => _modifierGroups.GetValueOrDefault(g))
                    .Where(g => g is not null)
                    .Select(g => g!)
                    .ToList();

                var mods = new List<ModifierDto>();
                foreach (var mid in r.ModifierIds ?? [])
                {
                    // Modifiers are looked up only within groups linked to the product. Missing
                    // group ids are dropped silently above, so their modifiers are rejected here.
                    var m = groups.SelectMany(g => g.Modifiers).FirstOrDefault(x => x.Id == mid)
                        ?? throw Err("MODIFIER_NOT_FOUND", "Seçenek bulunamadı.", System.Net.HttpStatusCode.UnprocessableEntity);
                    mods.Add(m);
                }

                foreach (var g in groups)
                {
                    // Selected modifiers are counted per group. Duplicate ids in the request count
                    // once, because the count runs over the group's modifiers.
                    var selected = g.Modifiers.Count(m => mods.Any(x => x.Id == m.Id));
                    if (selected < g.MinSelect)
                        throw Err("MODIFIER_MIN", $"{g.Name}: en az {g.MinSelect} seçenek gerekli.", System.Net.HttpStatusCode.UnprocessableEntity);
                    // A MaxSelect of zero or less means no upper limit.
                    if (g.MaxSelect > 0 && selected > g.MaxSelect)
                        throw Err("MODIFIER_MAX", $"{g.Name}: en fazla {g.MaxSelect} seçenek.", System.Net.HttpStatusCode.UnprocessableEntity);
                }

                return new DemoLine
                {
                    LineId = Guid.NewGuid(),
                    Product = product,
                    Portion = portion,
                    Quantity = r.Quantity,
                    Note = r.Note,
                    GuestNo = r.GuestNo,
                    UnitPrice = Domain.MenuIndex.UnitPrice(product, portion, mods, r.OpenPrice),
                    Modifiers = mods.Select(m => new OrderLineModifierDto(m.Id, m.Name, m.Kind, m.PriceDelta)).ToList(),
                    LineStatus = LineStatus.Added,
                    KitchenStation = server.KitchenStation,
                    OrderedAt = DateTimeOffset.Now,
                };
            }

            private void EmitTicket(DemoOrder o, IEnumerable<DemoLine> lines, KitchenTicketKind kind = KitchenTicketKind.New)
            {
                var list = lines.ToList();
                if (list.Count == 0) return;
                var now = DateTimeOffset.Now;
                // Only Fire tickets change line status, set the sent time and print. Other kinds
                // only publish events.
                if (kind == KitchenTicketKind.New)
                {
                    foreach (var l in list) { l.LineStatus = LineStatus.SentToKitchen; l.KitchenSentAt = now; }
                    PrintKitchenTicket(o, list, false);
                }
                // One realtime event per product kitchen station, all sharing the same timestamp.
                foreach (var g in list.GroupBy(l => l.Product.KitchenStation))
                {
                    _realtime?.Publish(new KitchenTicketEvent(
                        Guid.NewGuid(), kind, o.Id, o.DailySeq, o.TableName, o.Type, o.ServerUsername, g.Key,
                        g.Select(l => new KitchenTicketLine(
                            l.LineId, l.Product.Name, l.Portion?.Name, l.Quantity,
                            l.Modifiers.Select(m => m.Name).ToList(), l.Note, l.GuestNo, l.VoidReason,
                            l.Modifiers.Select(m => new KitchenModifierDto(m.Name, m.Kind, 1m)).ToList(), false, null)).ToList(),
                        now, null, null, null, null, null, false));
                }

                // The takeaway badge records the order total at the first Fire only. Later fires
                // keep the first amount.
                if (kind == KitchenTicketKind.New && o.Type == OrderType.TakeAway && !_takeawayBadgesByOrder.ContainsKey(o.Id))
                {
                    _takeawayBadgesByOrder[o.Id] = ToDto(o).TotalAmount;
                }
            }
#region Orders

            public Task<PagedResult<OrderSummaryDto>> GetOrdersAsync(OrderQuery q, CancellationToken ct = default) =>
                Guard(() =>
                {
                    RequireKey();
                    var query = _orders.Values
                        .Where(o =>
                            (!(q.OpenOnly ?? false) || o.Status is OrderStatus.Open or OrderStatus.Open)
                            && (q.Status is null || o.Status == q.Status)
                            && (q.Type is null || o.Type == q.Type)
                            && (q.BusinessDate is null || o.BusinessDate == q.BusinessDate)
                            && (q.TableId is null || o.TableId == q.TableId))
                        .OrderByDescending(o => q.Status == OrderStatus.Closed ? o.ClosedAt ?? o.CreatedAt : o.CreatedAt)
                        .ThenByDescending(o => o.DailySeq)
                        .ToList();

                    var (page, size) = Paging.Normalize(q.Page, q.PageSize);
                    // Paging is applied after the full filter, and the total count is the unpaged
                    // match count.
                    var items = query.Skip((page - 1) * size).Take(size).Select(Summary).ToList();
                    return new PagedResult<OrderSummaryDto>(items, page, size, query.Count);
                });

            public Task<OrderDto> GetOrderAsync(Guid orderId, CancellationToken ct = default) =>
                Guard(() => { RequireKey(); return ToDto(RequireOrder(orderId)); });

            public Task<OrderDto> OpenOrderAsync(OpenOrderRequest r, IdempotencyToken? idem = null, CancellationToken ct = default) => OpenOrderAsync(r, null, idem, ct);

            private Task<OrderDto> OpenOrderCore(OpenOrderRequest r, IdempotencyToken? idem = null, CancellationToken ct = default) =>
                Guard(() =>
                {
                    RequireKey();
                    // A repeated idempotency token returns the order it already opened instead of
                    // creating a new one.
                    if (idem is not null && _openOrderResult.TryGetValue(idem.Key, out var r2))
                        return ToDto(_orders[r2]);

                    var server = CurrentUser();
                    // Both the open permission and the table permission are one right here.
                    GetUser(Permission.OrderCreate);
                    // Dine orders for more than 12 guests are refused.
                    if (r.Type == OrderType.DineIn && r.GuestCount > 12)
                        throw Err("DEPOSIT_RULE_VIOLATION", "12 kişiden büyük masa grupları için masa N'de kapora tutarı girin — kapatılınca iade alırsınız.", System.Net.HttpStatusCode.Conflict);

                    DemoTable? table = null;
                    // A table is looked up only for dine orders. A table id on any other order
                    // type is ignored.
                    if (r.Type == OrderType.DineIn && r.TableId is { } tid)
                    {
                        if (!_tables.TryGetValue(tid, out table)) throw Err("TABLE_NOT_FOUND", "Masa bulunamadı.", System.Net.HttpStatusCode.NotFound);
                        if (table.Status == TableStatus.Reserved) throw Err("TABLE_BLOCKED", $"'{table.Name}' masası dolu, başka bir masa seçin.", System.Net.HttpStatusCode.Conflict);
                    }

                    var order = new DemoOrder
                    {
                        Id = Guid.NewGuid(),
                        DailySeq = ++_lastOrderNumber,
                        BusinessDate = _today,
                        Type = r.Type,
                        TableId = table?.Id,
                        TableName = table?.Name,
                        CustomerId = r.CustomerId,
                        CustomerName = r.CustomerId is { } cid ? _customers.GetValueOrDefault(cid)?.Name : null,
                        GuestCount = r.GuestCount,
                        Status = OrderStatus.Open,
                        CreatedAt = DateTimeOffset.Now,
                        ServerId = server.Id,
                        ServerName = server.Name,
                        ServerUsername = server.Name,
                        CreatedById = server.Id,
                        CreatedByName = server.Name,
                    };
                    // The order screen sends its lines with the open request.
                    order.Lines.AddRange((r.Lines ?? []).Select(l => BuildLine(l, server, r.Type)));
                    // The idempotency token is stored only after the order is added, so a failed
                    // open can be retried with the same token.
                    _orders.Add(order.Id, order);
                    if (idem is not null) _openOrderResult[idem.Key] = order.Id;
                    if (table is not null) table.ActiveOrder = order;
                    if (r.SendToKitchen) EmitTicket(order, order.Lines);
                    return ToDto(order);
                });
#endregion
}
