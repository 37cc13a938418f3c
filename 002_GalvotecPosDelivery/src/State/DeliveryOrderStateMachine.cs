/*
 * Validates and applies status changes for delivery orders against a fixed table of allowed
 * successor statuses plus extra rules based on fulfillment type and who reports the change. Check
 * decides a transition without touching the order. Apply calls Check and, only on a real success,
 * appends a history entry and then updates the order's status.
 */
using Galvotec.Pos.Delivery.Model;

namespace Galvotec.Pos.Delivery.State;

/// <summary>
/// NoOp is true only together with Succeeded, meaning the target equals the current status; Error
/// is set only by Fail.
/// </summary>
public readonly record struct TransitionResult(bool Succeeded, bool NoOp, string? Error)
{
    public static TransitionResult Ok() => new(true, false, null);
    public static TransitionResult Same() => new(true, true, null);
    public static TransitionResult Fail(string error) => new(false, false, error);
}

public static class DeliveryOrderStateMachine
{
    /// <summary>
    /// Delivered, Rejected and Cancelled map to empty arrays, so they are terminal. A status
    /// missing from this table makes NextStates and Check throw KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<DeliveryOrderStatus, DeliveryOrderStatus[]> Allowed = new()
    {
        [DeliveryOrderStatus.Received] = new[] { DeliveryOrderStatus.Accepted, DeliveryOrderStatus.Rejected, DeliveryOrderStatus.Cancelled },
        [DeliveryOrderStatus.Accepted] = new[] { DeliveryOrderStatus.Preparing, DeliveryOrderStatus.Ready, DeliveryOrderStatus.Cancelled },
        [DeliveryOrderStatus.Preparing] = new[] { DeliveryOrderStatus.Ready, DeliveryOrderStatus.Cancelled },
        [DeliveryOrderStatus.Ready] = new[] { DeliveryOrderStatus.OnTheWay, DeliveryOrderStatus.HandedToCourier, DeliveryOrderStatus.Cancelled },
        [DeliveryOrderStatus.OnTheWay] = new[] { DeliveryOrderStatus.Delivered, DeliveryOrderStatus.Cancelled },
        [DeliveryOrderStatus.HandedToCourier] = new[] { DeliveryOrderStatus.Delivered, DeliveryOrderStatus.Cancelled },
        [DeliveryOrderStatus.Delivered] = Array.Empty<DeliveryOrderStatus>(),
        [DeliveryOrderStatus.Rejected] = Array.Empty<DeliveryOrderStatus>(),
        [DeliveryOrderStatus.Cancelled] = Array.Empty<DeliveryOrderStatus>(),
    };

    public static IReadOnlyList<DeliveryOrderStatus> NextStates(DeliveryOrderStatus from)
        => Allowed[from];

    public static TransitionResult Check(DeliveryOrder order, DeliveryOrderStatus to, StatusSource source)
        => Check(order.Status, to, order.Fulfillment, source);

    public static TransitionResult Check(
        DeliveryOrderStatus from,
        DeliveryOrderStatus to,
        FulfillmentType fulfillment,
        StatusSource source)
    {
        // This runs before the table lookup, so Delivered to Delivered reports a successful no-op
        // even though Delivered has no successors.
        if (from == to)
            return TransitionResult.Same();

        if (!Allowed[from].Contains(to))
            return TransitionResult.Fail($"Geçersiz durum geçişi: {from} → {to}.");

        // These rules only narrow what the table allows. For example, Ready to OnTheWay passes the
        // table but fails here for a non-RestaurantCourier order.
        switch (to)
        {
            case DeliveryOrderStatus.OnTheWay when fulfillment != FulfillmentType.RestaurantCourier:
                return TransitionResult.Fail("'Yolda' yalnız restoran kuryesi siparişlerinde kullanılır.");
            case DeliveryOrderStatus.HandedToCourier when fulfillment == FulfillmentType.RestaurantCourier:
                return TransitionResult.Fail("Restoran kuryesi siparişinde 'kuryeye teslim' yerine 'yolda' kullanılır.");
            // A POS-reported delivery is refused only for a ChannelCourier order coming from
            // HandedToCourier. A Channel-reported delivery of the same order passes.
            case DeliveryOrderStatus.Delivered when from == DeliveryOrderStatus.HandedToCourier
                                                   && fulfillment == FulfillmentType.ChannelCourier
                                                   && source == StatusSource.Pos:
                return TransitionResult.Fail("Kanal kuryesinin teslimini yalnız kanal bildirir.");
            case DeliveryOrderStatus.Cancelled when from == DeliveryOrderStatus.HandedToCourier
                                                    && source == StatusSource.Pos:
                return TransitionResult.Fail("Kuryeye teslim edilmiş sipariş POS'tan iptal edilemez; kanal destek hattı kullanılmalı.");
            // A Channel-sourced rejection is refused, and the message directs such closures to
            // Cancelled instead.
            case DeliveryOrderStatus.Rejected when source == StatusSource.Channel:
                return TransitionResult.Fail("Ret restoran kararıdır; kanal kaynaklı kapanış 'iptal' olarak işlenir.");
        }

        return TransitionResult.Ok();
    }

    /// <summary>Geçişi kontrol eder, tarihçeyi ve durumu günceller.</summary>
    public static TransitionResult Apply(
        DeliveryOrder order,
        DeliveryOrderStatus to,
        StatusSource source,
        DateTimeOffset at,
        string? note = null)
    {
        // Failures and no-ops return before any mutation, so they leave no history entry.
        var result = Check(order, to, source);
        if (!result.Succeeded || result.NoOp)
            return result;

        // The entry is added before Status is overwritten so that From records the old status.
        order.History.Add(new StatusHistoryEntry
        {
            From = order.Status,
            To = to,
            Source = source,
            At = at,
            Note = note,
        });
        order.Status = to;
        return result;
    }
}
