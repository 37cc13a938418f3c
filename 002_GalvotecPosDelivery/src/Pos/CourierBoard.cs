/*
 * Keeps couriers and their package assignments in memory and moves each courier through shift,
 * delivery and return states. Every read and write of the courier dictionary and the assignment
 * list happens under the single _gate lock, and the private Get helper relies on its callers
 * already holding it. A package goes through Assign, then optionally Unassign before it leaves,
 * then Depart for all of a courier's waiting packages, then MarkDelivered. Depart and
 * MarkDelivered raise StatusChangeRequested after leaving the lock so the order side can advance
 * the order's stage. GetBoard and Settle read the same list to build the live board and the period
 * totals.
 */
using Galvotec.Pos.Delivery.Model;

namespace Galvotec.Pos.Delivery.Pos
{
    /// <summary>
    /// Kurye yaşam döngüsü ve atama — tamamen bellek içi.
    /// </summary>
    public sealed class CourierBoard
    {
        private readonly TimeProvider _time;
        /// <summary>
        /// Keyed by courier Id, so AddOrUpdate replaces any existing entry with the same Id.
        /// </summary>
        private readonly Dictionary<string, Courier> _couriers;
        /// <summary>
        /// Delivered assignments stay in this list so GetBoard and Settle can total them, and only
        /// Unassign removes entries.
        /// </summary>
        private readonly List<CourierAssignment> _assignments;
        private readonly object _gate;

        public CourierBoard(TimeProvider? time = null)
        {
            _time = time ?? TimeProvider.System;
            _couriers = [];
            _assignments = [];
            _gate = new object();
        }

        /// <summary>Paket yola çıkınca / teslim edilince sipariş aşamasını ilerlet.</summary>
        public event Action<Guid, DeliveryOrderStatus>? StatusChangeRequested;

        public void AddOrUpdate(Courier courier)
        {
            lock (_gate)
            {
                _couriers[courier.Id] = courier;
            }
        }

        public void StartShift(string courierId) => SetStatus(courierId, CourierStatus.Available);

        public void EndShift(string courierId)
        {
            lock (_gate)
            {
                // The open-package check and the switch to OffShift happen inside one lock, so an
                // Assign on another thread cannot slip in between them. SetStatus takes _gate
                // again, which Monitor allows on the same thread.
                if (_assignments.Any(a => a.CourierId == courierId && a.IsOpen))
                {
                    throw new InvalidOperationException("Kuryenin teslim edilmemiş siparişi var; vardiya kapatılamaz.");
                }
                SetStatus(courierId, CourierStatus.OffShift);
            }
        }

        private void SetStatus(string courierId, CourierStatus status)
        {
            lock (_gate) { Get(courierId).Status = status; }
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown Id. It takes no lock of its own, so call it
        /// only while holding _gate.
        /// </summary>
        private Courier Get(string id) =>
            _couriers.TryGetValue(id, out var c) ? c : throw new KeyNotFoundException("Kurye bulunamadı: " + id);

        public CourierAssignment Assign(DeliveryOrder order, string courierId)
        {
            // These checks read only the order and none of the board's state, so they run before
            // the lock is taken.
            if (order.Fulfillment != FulfillmentType.RestaurantCourier)
            {
                throw new InvalidOperationException("Yalnız restoran kuryesi siparişleri atanabilir.");
            }
            if (order.Status is not (DeliveryOrderStatus.Accepted
                or DeliveryOrderStatus.Preparing
                or DeliveryOrderStatus.Ready))
            {
                throw new InvalidOperationException($"Bu durumdaki sipariş atanamaz: {order.Status}.");
            }

            lock (_gate)
            {
                var courier = Get(courierId);
                if (courier.Status == CourierStatus.OffShift)
                {
                    throw new InvalidOperationException("Kurye vardiyada değil.");
                }
                if (_assignments.Any(a => a.OrderId == order.Id && a.IsOpen))
                {
                    throw new InvalidOperationException("Sipariş zaten bir kuryeye atanmış.");
                }
                // Capacity counts only this courier's open assignments: with MaxConcurrentOrders
                // of 3 and three open packages, a fourth Assign throws.
                if (_assignments.Count(a => a.CourierId == courierId && a.IsOpen) >= courier.MaxConcurrentOrders)
                {
                    throw new InvalidOperationException("Kurye en fazla paket sayısına ulaştı.");
                }

                // Online-paid orders owe nothing at the door. For a cash order with
                // CollectOnDelivery of 250, CashToCollect becomes 250 and CardToCollect 0. Card
                // and meal-voucher orders put the same 250 into CardToCollect instead, and Settle
                // later splits that field by PaymentKind.
                var due = order.Payment.Kind == PaymentKind.OnlinePaid ? 0m : order.Totals.CollectOnDelivery;
                var assignment = new CourierAssignment
                {
                    OrderId = order.Id,
                    CourierId = courierId,
                    DisplayCode = order.DisplayCode,
                    AddressSummary = order.Address?.ToSingleLine(),
                    AssignedAt = _time.GetUtcNow(),
                    PaymentKind = order.Payment.Kind,
                    CashToCollect = order.Payment.Kind == PaymentKind.CashOnDelivery ? due : 0m,
                    CardToCollect = order.Payment.Kind is PaymentKind.CardOnDelivery or PaymentKind.MealVoucherOnDelivery
                        ? due
                        : 0m,
                };
                _assignments.Add(assignment);
                return assignment;
            }
        }

        public void Unassign(Guid orderId)
        {
            lock (_gate)
            {
                var a = _assignments.FirstOrDefault(x => x.OrderId == orderId && x.IsOpen)
                        ?? throw new InvalidOperationException("Açık atama yok.");
                if (a.DepartedAt is not null)
                {
                    throw new InvalidOperationException("Yola çıkmış sipariş geri alınamaz.");
                }
                // The record is removed outright rather than closed, so an unassigned order adds
                // nothing to the board or to settlement totals.
                _assignments.Remove(a);
            }
        }

        public void Depart(string courierId)
        {
            // Order ids are copied out here so the events can be raised after the lock is
            // released, and handlers never run while _gate is held.
            List<Guid> departed;
            lock (_gate)
            {
                var now = _time.GetUtcNow();
                var waiting = _assignments
                    .Where(a => a.CourierId == courierId && a.IsOpen && a.DepartedAt is null)
                    .ToList();
                if (waiting.Count == 0)
                {
                    throw new InvalidOperationException("Kuryenin yola çıkacak paketi yok.");
                }
                // All of the courier's waiting packages get the same departure timestamp.
                foreach (var a in waiting)
                {
                    a.DepartedAt = now;
                }
                Get(courierId).Status = CourierStatus.OnDelivery;
                departed = waiting.Select(a => a.OrderId).ToList();
            }
            foreach (var id in departed)
            {
                StatusChangeRequested?.Invoke(id, DeliveryOrderStatus.OnTheWay);
            }
        }

        public void MarkDelivered(Guid orderId)
        {
            lock (_gate)
            {
                var a = _assignments.FirstOrDefault(x => x.OrderId == orderId && x.IsOpen)
                        ?? throw new InvalidOperationException("Açık atama yok.");
                if (a.DepartedAt is null)
                {
                    throw new InvalidOperationException("Sipariş henüz yola çıkmadı.");
                }
                // Stamping the delivery time closes the assignment (IsOpen turns false).
                a.DeliveredAt = _time.GetUtcNow();
                // The courier is marked Returning once no open assignment is left for them, and
                // MarkReturned later makes them Available again.
                if (!_assignments.Any(x => x.CourierId == a.CourierId && x.IsOpen))
                {
                    Get(a.CourierId).Status = CourierStatus.Returning;
                }
            }
            // Raised outside the lock, for the same reason as in Depart.
            StatusChangeRequested?.Invoke(orderId, DeliveryOrderStatus.Delivered);
        }

        public void MarkReturned(string courierId) => SetStatus(courierId, CourierStatus.Available);

        /// <summary>Kurye tablosu: vardiyadaki ya da elinde açık paket olan kuryeler,
        /// en uzun süredir açık paketi olan en üstte.</summary>
        public IReadOnlyList<CourierBoardRow> GetBoard()
        {
            lock (_gate)
            {
                var now = _time.GetUtcNow();
                // Today means the UTC calendar date, so the daily cash total and delivery count
                // reset at UTC midnight rather than local midnight.
                var today = now.UtcDateTime.Date;

                // Off-shift couriers still appear while they hold an open package. Couriers with
                // no open package sort as zero age and so sink to the bottom.
                return _couriers.Values
                    .Where(c => c.Status != CourierStatus.OffShift
                                || _assignments.Any(a => a.CourierId == c.Id && a.IsOpen))
                    .Select(c =>
                    {
                        var open = _assignments.Where(a => a.CourierId == c.Id && a.IsOpen).ToList();
                        // Age counts from departure if the package has left, otherwise from
                        // assignment. A package assigned 50 minutes ago and departed 40 minutes
                        // ago counts as 40 minutes.
                        TimeSpan? oldest = open.Count == 0 ? null : now - open.Min(a => a.DepartedAt ?? a.AssignedAt);
                        var cashToday = _assignments
                            .Where(a => a.CourierId == c.Id && a.DeliveredAt is { } d && d.UtcDateTime.Date == today)
                            .Sum(a => a.CashToCollect);
                        var deliveredToday = _assignments.Count(a => a.CourierId == c.Id
                            && a.DeliveredAt is { } d && d.UtcDateTime.Date == today);
                        return new CourierBoardRow(c, open, oldest, cashToday, deliveredToday);
                    })
                    .OrderByDescending(r => r.LongestOpenFor ?? TimeSpan.Zero)
                    .ToList();
            }
        }

        /// <summary>Kapanış hesabı. Aralık [from, to); kriter teslim zamanıdır.</summary>
        public CourierSettlement Settle(string courierId, DateTimeOffset from, DateTimeOffset to)
        {
            lock (_gate)
            {
                var courier = Get(courierId);
                // The window is half-open, so a delivery stamped exactly at to falls into the next
                // period and back-to-back settlements never count it twice.
                var delivered = _assignments
                    .Where(a => a.CourierId == courierId
                                && a.DeliveredAt is { } d && d >= from && d < to)
                    .ToList();
                // Each total is summed first and then rounded through MoneyMath.Round. Card and
                // voucher amounts both come from CardToCollect and are told apart only by
                // PaymentKind.
                return new CourierSettlement(
                    courierId,
                    courier.Name,
                    delivered.Count,
                    MoneyMath.Round(delivered.Sum(a => a.CashToCollect)),
                    MoneyMath.Round(delivered.Where(a => a.PaymentKind == PaymentKind.CardOnDelivery)
                                  .Sum(a => a.CardToCollect)),
                    MoneyMath.Round(delivered.Where(a => a.PaymentKind == PaymentKind.MealVoucherOnDelivery)
                                  .Sum(a => a.CardToCollect)));
            }
        }
    }
}
