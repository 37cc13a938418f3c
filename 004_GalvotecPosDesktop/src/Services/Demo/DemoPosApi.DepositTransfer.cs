using System.Net;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.Services.Demo;

/// <summary>
/// Zaliczki rezerwacji, transfer przedzamówienia, masowa edycja produktów
/// i przenoszenie stacji kuchennych w trybie demo.
/// </summary>
public sealed partial class DemoPosApi
{
    public Task<ReservationPreOrderDto> TakeDepositAsync(
        Guid reservationId, DepositRequest req, CancellationToken ct = default)
        => Get(() =>
        {
            Guard(Permission.OrderCreate);
            var r = _reservations.GetValueOrDefault(reservationId)
                ?? throw Fail(AppStrings.DemoApiNieZnaleziono, AppStrings.DemoApiRezerwacjaNieIstnieje, HttpStatusCode.NotFound);
            // A missing pre-order gets a default with 30 minutes and a start 30 minutes before the
            // reservation time. It is stored only once the deposit is accepted.
            var pre = _preOrders.GetValueOrDefault(reservationId)
                ?? new ReservationPreOrderDto(reservationId, null, null, null, 30,
                    r.StartsAt.AddMinutes(-30), null, null, null, null, null,
                    Array.Empty<PreOrderLineDto>(), 0m, null, false, null, null);
            // A new deposit is allowed only when there is none or the previous one was refunded,
            // and a refunded deposit is replaced.
            if (pre.Deposit is { Refunded: false })
                throw Fail(AppStrings.DemoApiKonflikt, AppStrings.DemoApiKonflictZaliczkaJuzPrzyjeta, HttpStatusCode.Conflict);
            if (req.Amount <= 0)
                throw Fail(AppStrings.DemoApiBladWalidacji, AppStrings.DemoApiZaliczkaDodatnia, HttpStatusCode.UnprocessableEntity);
            var deposit = new PreOrderDepositDto(
                Amount: req.Amount,
                Method: AppStrings.DemoApiTrybGotowka,
                TakenAt: DateTimeOffset.Now, TakenBy: Session().Name,
                Applied: false, Refunded: false,
                RefundedAmount: 0m, Remaining: req.Amount, CanRefund: true, AppliedAmount: 0m);
            var updated = pre with { Deposit = deposit };
            _preOrders[reservationId] = updated;
            return updated;
        });

    public Task<ReservationPreOrderDto> RefundDepositAsync(Guid reservationId, CancellationToken ct = default)
        => Get(() =>
        {
            Guard(Permission.OrderCreate);
            var pre = _preOrders.GetValueOrDefault(reservationId);
            var d = pre?.Deposit;
            // Refund needs a positive Remaining. A deposit fully applied to a bill has Remaining 0
            // and cannot be refunded.
            if (d is null || d.Remaining <= 0)
                throw Fail(AppStrings.DemoApiZwrotNiemozliwy, AppStrings.DemoApiBrakZaliczki, HttpStatusCode.UnprocessableEntity);
            // Refund is refused while the linked order is New or InProgress. A missing order or
            // any other status lets it through.
            if (pre is { OrderId: { } refundOrderId }
                && _orders.GetValueOrDefault(refundOrderId) is { Status: OrderStatus.Open or OrderStatus.Open })
                throw Fail(AppStrings.DemoApiZwrotNiemozliwy, AppStrings.DemoApiZwrotPrzepaczai, HttpStatusCode.UnprocessableEntity);
            var updated = pre with
            {
                Deposit = d with
                {
                    Refunded = true,
                    RefundedAmount = d.RefundedAmount + d.Remaining,
                    Remaining = 0m,
                    CanRefund = false,
                }
            };
            _preOrders[reservationId] = updated;
            return updated;
        });

    public Task<ReservationDto> TransferPreOrderAsync(
        Guid reservationId, Guid? orderId, bool confirmOtherTable = false, CancellationToken ct = default)
        => Get(() =>
        {
            Guard(Permission.OrderCreate);
            var r = _reservations.GetValueOrDefault(reservationId)
                ?? throw Fail(AppStrings.DemoApiNieZnaleziono, AppStrings.DemoApiRezerwacjaNieIstnieje, HttpStatusCode.NotFound);
            // Only a fulfilled reservation can have its pre-order transferred.
            if (r.Status != ReservationStatus.Arrived)
                throw Fail(AppStrings.DemoApiKonflikt, AppStrings.DemoApiRezerwacjaNieAktywna, HttpStatusCode.Conflict);
            var pre = _preOrders.GetValueOrDefault(reservationId)
                      ?? throw Fail(AppStrings.DemoApiBladWalidacji, AppStrings.DemoApiBrakPrzedZamowienia, HttpStatusCode.UnprocessableEntity);
            if (pre.TransferredAt is not null)
                throw Fail(AppStrings.DemoApiKonflikt, AppStrings.DemoApiPrzedZamowienieJuzPrzenies, HttpStatusCode.Conflict);
            if (orderId is not { } oid)
                throw Fail(AppStrings.DemoApiBladWalidacji, AppStrings.DemoApiBrakZamowienia, HttpStatusCode.UnprocessableEntity);
            if (_orders.GetValueOrDefault(oid) is not { } order)
                throw Fail(AppStrings.DemoApiNieZnaleziono, AppStrings.DemoApiZamowienieNieIstnieje, HttpStatusCode.NotFound);
            // An order on a different table needs confirmOtherTable. The message shows the order
            // number and its table.
            if (order.TableId != r.TableId && !confirmOtherTable)
            {
                throw Fail(AppStrings.DemoApiBladWalidacji,
                    $"{AppStrings.DemoApiZamowienieInnyStolik} (#{order.Number} → {order.TableName}).",
                    HttpStatusCode.UnprocessableEntity);
            }
            // Setting TransferredAt makes a second transfer fail the check above.
            _preOrders[reservationId] = pre with
            {
                TransferredAt = DateTimeOffset.Now,
                OrderId = oid,
                CanTransfer = false,
            };
            // The stored reservation is not changed; only the returned copy carries OrderId.
            return DoDto(r) with { OrderId = oid };
        });

    public Task<OrderDepositDto?> ApplyOrderDepositAsync(Guid orderId, CancellationToken ct = default)
        => Get(() =>
        {
            Session();
            var o = GetOrder(orderId);

            var applied = FirstDepositReservation(o);
            if (applied is null)
                return null;
            var (preId, d, pending) = applied.Value;
            return new OrderDepositDto(Order: ToDto(o), ReservationId: preId,
                DepositAmount: d.Amount, AppliedAmount: d.AppliedAmount, AppliedNow: pending,
                Remaining: d.Remaining);
        });

    public Task<ReservationSummaryDto> GetReservationSummaryAsync(
        DateOnly from, DateOnly to, CancellationToken ct = default)
        => Get(() =>
        {
            Session();
            var rows = _reservations.Values
                .Where(r =>
                {
                    // The day comes from local time, and both ends of the range are inclusive.
                    var day = DateOnly.FromDateTime(r.StartsAt.LocalDateTime);
                    return day >= from && day <= to;
                })
                .ToList();
            int fulfilled = rows.Count(r => r.Status == ReservationStatus.Arrived);
            int expired = rows.Count(r => r.Status == ReservationStatus.NoShow);
            // Reservations without a pre-order are left out of the pre-order figures.
            var pres = rows.Select(r => _preOrders.GetValueOrDefault(r.Id))
                .Where(p => p is not null).Select(p => p!).ToList();
            return new ReservationSummaryDto(
                From: from, To: to,
                Total: rows.Count, Arrived: fulfilled, NoShow: expired,
                Cancelled: rows.Count(r => r.Status == ReservationStatus.Cancelled),
                Pending: rows.Count(r => r.Status == ReservationStatus.Booked),
                NoShowRate: fulfilled + expired == 0
                    ? 0m : Math.Round((decimal)expired / (fulfilled + expired), 4),
                PreOrderCount: pres.Count(p => p.Lines.Count > 0),
                PreOrderRevenue: pres.Where(p =>
                        rows.First(r => r.Id == p.ReservationId).Status ==
                        ReservationStatus.Arrived)
                    .Sum(p => p.EstimatedTotal),
                DepositTotal: pres.Where(p => p.Deposit is { Refunded: false })
                    .Sum(p => p.Deposit!.Amount));
        });

    /// <summary>Zaliczka rezerwacji powiązanej z zamówieniem; pozostała kwota
    /// trafia na rachunek jako płatność.</summary>
    private (Guid PreOrderId, PreOrderDepositDto Deposit, decimal Pending)? FirstDepositReservation(DemoOrder o)
    {
        // When no pre-order is linked to this order, FirstOrDefault yields a default tuple with a
        // null Pre, so the check below returns null.
        var match = _preOrders.Select(x => (Id: x.Key, Pre: x.Value))
            .FirstOrDefault(x => x.Pre.OrderId == o.Id && x.Pre.Deposit is not null);
        var (preId, pre) = match;
        if (pre?.Deposit is not { } d)
            return null;

        decimal pending = 0m;
        bool orderKonto = o.Status is OrderStatus.Open or OrderStatus.Open;
        // The deposit goes onto the bill only while something remains, the order is New or
        // InProgress and its balance is positive. Otherwise the deposit comes back unchanged with
        // Pending 0.
        if (d.Remaining > 0 && orderKonto && Totals(o).Balance > 0)
        {
            // The cash session is checked before the payment is added, so a closed session throws
            // with the bill and deposit untouched.
            if (_activeCashSession?.Status != CashSessionStatus.Open)
                throw Fail(AppStrings.DemoApiKonflikt, AppStrings.DemoApiZaliczkaBezKasy, HttpStatusCode.Conflict);
            pending = Galvotec.Pos.Contracts.Floor.DepositMath.PendingOnBill(d.Remaining, Totals(o).Balance);
            o.Payments.Add(new PaymentDto(Guid.NewGuid(), PaymentType.Cash, null,
                pending, pending, 0m,
                null, AppStrings.DemoApiZaliczkaUzytaJakoPlatnosc, Session().Name,
                DateTimeOffset.Now, false, null,
                null, null,
                null, null, null, null, null,
                true, false,
                null, null));
            // Example: Remaining 50 and pending 30 give AppliedAmount +30 and Remaining 20.
            d = d with
            {
                Applied = true,
                AppliedAmount = d.AppliedAmount + pending,
                Remaining = d.Remaining - pending,
            };
            // Only the stored copy has CanRefund cleared. The tuple returned below keeps the flag
            // it had before.
            _preOrders[preId] = pre with { Deposit = d with { CanRefund = false } };
        }

        return (preId, d, pending);
    }

    public Task<ProductBulkResultDto> PreviewProductBulkAsync(ProductBulkRequest r, CancellationToken ct = default)
        => Get(() =>
        {
            Guard(Permission.ManageMenu);
            // The preview stores nothing, and the list of updated products is discarded.
            var (items, mismatched, _) = ApplyBulk(r);
            return new ProductBulkResultDto(items.Count, mismatched, items, []);
        });

    public Task<ProductBulkResultDto> ApplyProductBulkAsync(
        ProductBulkRequest r, IdempotencyToken? idem = null,
        CancellationToken ct = default)
        => Get(() =>
        {
            Guard(Permission.ManageMenu);
            Write();
            return Idem(idem, () =>
            {
                var (items, mismatched, updated) = ApplyBulk(r);
                var snap = new List<ProductBulkSnapshot>();
                foreach (var p in updated)
                {
                    // Snap reads the stored product before the next line overwrites it, which
                    // makes it the Before half of the snapshot. Swapping these two lines would
                    // make Before equal After.
                    snap.Add(SnapshotOf(_products[p.Id]) with { After = SnapshotOf(p) });
                    _products[p.Id] = p;
                }

                // Aggregators are invalidated only when at least one product changed.
                if (updated.Count > 0) InvalidateAggregators();
                return new ProductBulkResultDto(items.Count, mismatched, items, snap);
            });
        });

    public Task<ProductBulkResultDto> UndoProductBulkAsync(
        ProductBulkUndoRequest r, IdempotencyToken? idem = null,
        CancellationToken ct = default)
        => Get(() =>
        {
            Guard(Permission.ManageMenu);
            Write();
            return Idem(idem, () =>
            {
                // A snapshot of a product deleted since is skipped. With a Kind only that kind of
                // field comes back (ApplyUndo, null when nothing would change); without one the
                // whole snapshot is restored.
                int undone = 0;
                foreach (var s in r.Items)
                {
                    if (!_products.TryGetValue(s.ProductId, out var p)) continue;
                    var restored = r.Kind is { } kind ? ApplyUndo(p, s, kind) : Restore(p, s);
                    if (restored is null) continue;
                    _products[p.Id] = restored;
                    undone++;
                }
                if (undone > 0) InvalidateAggregators();
                return new ProductBulkResultDto(undone, r.Items.Count - undone, [], []);
            });
        });

    /// <summary>
    /// The product as the snapshot holds it: category, tax (the current percent when the rate is
    /// gone), stations (no extras stored as null), price, portion prices and channel prices (none
    /// stored as null).
    /// </summary>
    private ProductDto Restore(ProductDto p, ProductBulkSnapshot s)
    {
        var old = s.Portions.ToDictionary(x => x.PortionId, x => x.Price);
        return p with
        {
            CategoryId = s.CategoryId,
            TaxRateId = s.TaxRateId,
            TaxRatePercent = _taxRates.TryGetValue(s.TaxRateId, out var rate) ? rate.RatePercent : p.TaxRatePercent,
            KitchenStation = s.KitchenStation,
            ExtraStations = s.ExtraStations is { Count: > 0 } ? s.ExtraStations : null,
            Price = s.Price,
            Portions = p.Portions.Select(x => x with { Price = old.TryGetValue(x.Id, out var v) ? v : x.Price }).ToList(),
            ChannelPrices = s.ChannelPrices.Count != 0
                ? s.ChannelPrices.Select(c => new ProductChannelPriceDto(c.PortionId, c.Channel, c.Price)).ToList()
                : null,
        };
    }
#if false // written against another ProductBulkSnapshot (Id, Before, UpdatedAt, AppliedAt); the undo above works on the real record
        => Get(() =>
        {
            Guard(Permission.ManageMenu);
            return Idem(idem, () =>
            {
                var now = DateTimeOffset.UtcNow;
                // A confirmation counts only if its own AppliedAt parses and is still inside the
                // undo window. Null or empty Confirm leaves no confirmed ids.
                var confirmedIds = r.Confirm is { Count: > 0 }
                    ? r.Confirm.Where(c => DateTimeOffset.TryParse(c.AppliedAt, out var a)
                                           && now <= a + MenuBulk.UndoWindow)
                        .Select(c => c.Id).ToHashSet()
                    : null;
                bool ExpiredOk(ProductBulkSnapshot s) =>
                    confirmedIds is not null && confirmedIds.Contains(s.Id);

                // A snapshot is undone only if the product still exists and its UpdatedAt still
                // matches the snapshot, so a later edit blocks the undo. It must also fall within
                // the undo window, be confirmed, or have an AppliedAt that does not parse.
                var undos = r.Items
                    .Select(s => _products.TryGetValue(s.Id, out var p)
                                 && p.UpdatedAt == s.UpdatedAt
                                 && (ExpiredOk(s)
                                     || !DateTimeOffset.TryParse(s.AppliedAt, out var a)
                                     || now <= a + MenuBulk.UndoWindow)
                        ? p with
                        {
                            BasePrice = s.Before.BasePrice,
                            TaxRate = s.Before.TaxRate,
                            TaxIncluded = s.Before.TaxIncluded,
                            Direction = s.Before.Direction,
                            LocationId = s.Before.LocationId,
                            KitchenStation = s.Before.KitchenStation,
                            ExtraStations = s.Before.ExtraStations,
                            IsActive = s.Before.IsActive,
                        }
                        : null)
                    .Where(p => p is not null).Select(p => p!).ToList();
                foreach (var u in undos) _products[u.Id] = u;
                if (undos.Count > 0) InvalidateAggregators();
                // The mismatched count is always 0 and the items list is empty. The snapshots show
                // the restored state.
                return new ProductBulkResultDto(undos.Count, 0, [],
                    undos.Select(u => Snap(_products[u.Id])).ToList());
            });
        });
#endif

    public Task<StationMoveResultDto> MoveStationsAsync(
        StationMoveRequest r, IdempotencyToken? idem = null,
        CancellationToken ct = default)
        => Get(() =>
        {
            Guard(Permission.ManageSettings);
            Write();
            return Idem(idem, () =>
            {
                // Station names match case-insensitively. A blank target becomes null, which
                // removes the moved stations.
                var from = r.From.ToHashSet(StringComparer.OrdinalIgnoreCase);
                string? to = string.IsNullOrWhiteSpace(r.To) ? null : r.To.Trim();
                List<string>? Migrate(string? primary, IReadOnlyList<string>? extra)
                {
                    var all = new List<string>();
                    if (!string.IsNullOrWhiteSpace(primary)) all.Add(primary);
                    if (extra is { Count: > 0 }) all.AddRange(extra);
                    // Returns null when no station matches, so the loops below neither rewrite nor
                    // count that entry.
                    if (!all.Any(s => from.Contains(s))) return null;
                    // Matching stations are replaced by the target, or dropped when the target is
                    // null. Duplicates collapse case-insensitively. Example: "Grill" +
                    // ["Bar","grill"] moved from {grill} to "Pizza" gives ["Pizza","Bar"].
                    return all.Select(s => from.Contains(s) ? to : s.Trim())
                              .Where(s => s is not null).Select(s => s!)
                              .Distinct(StringComparer.OrdinalIgnoreCase)
                              .ToList();
                }

                int products = 0, category = 0;
                // Iterates over a copy because the dictionary is written inside the loop.
                foreach (var p in _products.Values.ToList())
                {
                    var all = Migrate(p.KitchenStation, p.ExtraStations);
                    if (all is null) continue;
                    _products[p.Id] = p with
                    {
                        KitchenStation = all.FirstOrDefault(),
                        ExtraStations = all.Count > 1 ? all.Skip(1).ToList() : null,
                    };
                    products++;
                }
                foreach (var c in _categories.Values.ToList())
                {
                    var all = Migrate(c.KitchenStation, c.ExtraStations);
                    if (all is null) continue;
                    _categories[c.Id] = c with
                    {
                        KitchenStation = all.FirstOrDefault(),
                        ExtraStations = all.Count > 1 ? all.Skip(1).ToList() : null,
                    };
                    category++;
                }
                // Runs even when nothing moved.
                InvalidateAggregators();
                return new StationMoveResultDto(products, category);
            });
        });
}
