/*
 * Turns a requested status change into the matching call on a delivery channel adapter and returns
 * that call's task. Statuses with no channel operation produce a non-retryable failed result
 * instead of throwing.
 */
using Galvotec.Pos.Delivery.Model;

namespace Galvotec.Pos.Delivery.Channels;

/// <summary>
/// Kanala iletilecek durum geçişlerini ilgili kanal operasyonlarına yönlendirir.
/// </summary>
public static class ChannelStatusRouter
{
    /// <summary>
    /// Used for acceptance when the command has no preparation time, so a null PreparationMinutes
    /// sends 20.
    /// </summary>
    public const int DefaultPreparationMinutes = 20;

    /// <summary>
    /// Rejection and cancellation fall back to RejectReason.Other when no reason is given, and the
    /// note is passed as is. Any status not listed gets an already completed failed result, and the
    /// adapter is not called.
    /// </summary>
    public static Task<ChannelResult> DispatchAsync(
        IDeliveryChannel channel, ChannelStoreContext ctx, DeliveryOrder order,
        StatusChangeCommand cmd, CancellationToken ct = default)
        => cmd.Status switch
        {
            DeliveryOrderStatus.Accepted           => channel.AcceptAsync(ctx, order, cmd.PreparationMinutes ?? DefaultPreparationMinutes, ct),
            DeliveryOrderStatus.Rejected           => channel.RejectAsync(ctx, order, cmd.Reason ?? RejectReason.Other, cmd.Note, ct),
            DeliveryOrderStatus.Preparing          => channel.MarkPreparingAsync(ctx, order, ct),
            DeliveryOrderStatus.Ready              => channel.MarkReadyAsync(ctx, order, ct),
            DeliveryOrderStatus.OnTheWay           => channel.MarkOnTheWayAsync(ctx, order, ct),
            DeliveryOrderStatus.HandedToCourier    => channel.MarkHandedToCourierAsync(ctx, order, ct),
            DeliveryOrderStatus.Delivered          => channel.MarkDeliveredAsync(ctx, order, ct),
            DeliveryOrderStatus.Cancelled          => channel.CancelAsync(ctx, order, cmd.Reason ?? RejectReason.Other, cmd.Note, ct),
            _ => Task.FromResult(ChannelResult.Fail($"Kanala iletilemeyen durum: {cmd.Status}", retryable: false)),
        };
}
