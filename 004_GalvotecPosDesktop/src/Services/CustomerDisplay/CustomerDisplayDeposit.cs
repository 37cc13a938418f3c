using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.ViewModels;

namespace Galvotec.Pos.Desktop.Services.CustomerDisplay;

/// <summary>
/// The total remaining pre-order deposit behind a table order. Booked deposit payments may have been
/// partially spent by normal pre-order consumption, so only the persisted remaining amount belongs on
/// the customer display and exit notice.
/// </summary>
public readonly record struct DepositLookup(decimal Remaining, bool Linked);

public static class CustomerDisplayDeposit
{
    public static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(2);
    private const int CacheCapacity = 32;
    /// <summary>
    /// Every cache read and write goes through this lock, because lookups can run concurrently.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly Dictionary<(Guid Order, decimal Deposits, DateTimeOffset OrderUpdatedAt), (DepositLookup Lookup, DateTime At)> Cache = new();

    /// <summary>
    /// Remaining persisted deposit amount linked to a table order. Only seated reservations with a positive
    /// deposit count; negative remaining amounts clamp to no deposit.
    /// </summary>
    public static async Task<decimal> RemainingAsync(IPosApi api, OrderDto order, CancellationToken ct = default)
        => (await LookupAsync(api, order, ct)).Remaining;

    /// <summary>
    /// Remaining deposit amount plus whether a real reservation link was found. Only seated
    /// reservations contribute; negative remaining amounts clamp to no remaining deposit.
    /// A found deposit link may be complete, so UI must distinguish "do not fetch" from
    /// "real linked deposit with nothing left".
    /// </summary>
    public static async Task<DepositLookup> LookupAsync(IPosApi api, OrderDto order, CancellationToken ct = default)
    {
        // Only non-voided deposit payments count. The sum and UpdatedAt are part of the key, so a
        // new payment or order change misses the cache.
        var bookedDeposits = order.Payments.Where(p => p.IsDeposit && !p.IsVoided).Sum(p => p.Amount);
        // A reservation can span midnight, so both the order's business date and today's are searched;
        // the link itself is matched by order id.
        var key = (order.Id, bookedDeposits, order.UpdatedAt);
        lock (Gate)
            if (Cache.TryGetValue(key, out var v) && DateTime.UtcNow - v.At < CacheTtl) return v.Lookup;
        try
        {
            decimal total = 0m;
            bool linked = false;
            // The same reservation can appear under both dates and must be counted once.
            var seen = new HashSet<Guid>();
            // Distinct avoids fetching the same day twice when the business date is today.
            foreach (var date in new[] { order.BusinessDate, DateOnly.FromDateTime(DateTime.Now) }.Distinct())
            foreach (var reservation in await api.GetReservationsAsync(date, ct))
            {
                // Zero/negative deposit amounts mean no held deposit and may not attach one.
                if (reservation.DepositAmount is not > 0m || reservation.Status != ReservationStatus.Arrived
                    || !seen.Add(reservation.Id)) continue;

                var preOrder = await api.GetPreOrderAsync(reservation.Id, ct);
                if (preOrder?.OrderId is not { } attachedOrderId) continue;
                // Only a pre-order attached to this order with a deposit record sets linked, even
                // if its remaining amount is zero.
                if (preOrder.Deposit is null || attachedOrderId != order.Id) continue;

                linked = true;
                total += Math.Max(0m, preOrder.Deposit.Remaining);
            }
            var found = new DepositLookup(total, linked);
            // Reaching capacity clears the whole cache rather than evicting single entries, which
            // keeps the size bound simple.
            lock (Gate) { if (Cache.Count >= CacheCapacity) Cache.Clear(); Cache[key] = (found, DateTime.UtcNow); }
            return found;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { /* deposit noted as a footnote — the math stands without it */ }
        // A failed lookup reports no link and is not cached, so the next call tries again.
        return new DepositLookup(0m, false);
    }

    // Drop only this order's entries on an explicit refresh.
    public static void Invalidate(Guid orderId) { lock (Gate) foreach (var k in Cache.Keys.Where(k => k.Order == orderId).ToList()) Cache.Remove(k); }

    // Sign-out / base-URL switch: drop ALL cached data — it is keyed by order id (never by tenant/base
    // URL), so a new credential set against the same base URL could otherwise read the previous
    // credential set's deposit lookups within the TTL.
    internal static void Reset() { lock (Gate) Cache.Clear(); }
}
