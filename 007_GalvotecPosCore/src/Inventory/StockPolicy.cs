/*
 * Works out what stock an order line should consume and remembers what it last consumed.
 * StockConsumptionRules.Desired turns the line's void, send, complimentary and order-closed flags
 * into a consumption kind and quantity. StockLineState stores the last applied kind and quantity,
 * and Matches lets a caller compare that stored state with Desired's result. MovementType maps a
 * kind other than None to the movement type to post.
 */
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;

namespace Galvotec.Pos.Core.Inventory;

/// <summary>Bir adisyon satırının stok tüketimindeki son durumu; satır her zaman
/// tükettiğiyle eşleşir.</summary>
public sealed class StockLineState
{
    /// <summary>EF Core.</summary>
    private StockLineState() { }

    public StockLineState(Guid orderLineId, Guid orderId, ConsumptionKind kind,
        decimal quantity, DateTimeOffset at)
    {
        OrderLineId = orderLineId;
        OrderId = orderId;
        // Goes through Set so the constructor applies the same None-means-zero and rounding rules
        // as later updates.
        Set(kind, quantity, at);
    }

    public Guid OrderLineId { get; private set; }
    public Guid OrderId { get; private set; }
    public ConsumptionKind Kind { get; private set; }
    public decimal Quantity { get; private set; }
    public DateTimeOffset UpdatedAt { get; private set; }

    public void Set(ConsumptionKind kind, decimal quantity, DateTimeOffset at)
    {
        Kind = kind;
        // None always stores 0, whatever quantity is passed. The same RoundQuantity is used here
        // and in Matches, so equal values are not made to differ by rounding.
        Quantity = kind == ConsumptionKind.None ? 0m : MoneyMath.RoundQuantity(quantity);
        UpdatedAt = at;
    }

    /// <summary>
    /// For None the quantity is ignored, so a None state matches a None request with any quantity.
    /// </summary>
    public bool Matches(ConsumptionKind kind, decimal quantity)
        => Kind == kind && (kind == ConsumptionKind.None
                            || Quantity == MoneyMath.RoundQuantity(quantity));
}

/// <summary>Satır stok etkisi politikası — saf mantık, kimlik/DB gerektirmez.</summary>
public static class StockConsumptionRules
{
    /// <summary>Fiili duruma göre olması gereken tüketim durumu.</summary>
    public static (ConsumptionKind Kind, decimal Quantity) Desired(
        bool isVoided, bool wasSent, bool isSentNow, bool isComplimentary,
        bool orderClosed, decimal quantity)
    {
        // A voided line consumes only if it had already been sent, and then the stock counts as
        // waste. For example, a line of quantity 2 voided after sending gives (VoidWaste, 2),
        // while an unsent voided line gives (None, 0).
        if (isVoided)
            return wasSent
                ? (ConsumptionKind.VoidWaste, quantity)
                : (ConsumptionKind.None, 0m);
        // A live line consumes once it is sent or its order is closed. A complimentary line gives
        // Comp and any other line gives Sale, always for the full quantity.
        if (isSentNow || orderClosed)
            return (isComplimentary ? ConsumptionKind.Comp : ConsumptionKind.Sale, quantity);
        return (ConsumptionKind.None, 0m);
    }

    /// <summary>Adisyon kapanışı ve satır değişikliklerinin ortak giriş noktası.</summary>
    public static (ConsumptionKind Kind, decimal Quantity) Desired(
        OrderLine line, OrderStatus orderStatus)
        => Desired(line.IsVoided, line.SentAt.HasValue, line.IsSent,
                   line.IsComplimentary, orderStatus == OrderStatus.Closed, line.Quantity);

    /// <summary>Tüketim hareket türü (<see cref="ConsumptionKind.None"/> hareket doğurmaz).</summary>
    public static StockMovementType MovementType(ConsumptionKind kind) => kind switch
    {
        ConsumptionKind.Sale => StockMovementType.Sale,
        ConsumptionKind.Comp => StockMovementType.Comp,
        ConsumptionKind.VoidWaste => StockMovementType.VoidWaste,
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };
}
