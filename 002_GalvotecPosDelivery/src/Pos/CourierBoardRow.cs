namespace Galvotec.Pos.Delivery.Pos;

/// <summary>Ekran için bir satır: kurye, açık siparişleri, en eski açık siparişin süresi, elindeki nakit, bugün teslim ettikleri</summary>
public sealed record CourierBoardRow(
    Courier Courier,
    IReadOnlyList<CourierAssignment> OpenAssignments,
    TimeSpan? LongestOpenFor,
    decimal CashInHand,
    int DeliveredToday
);
