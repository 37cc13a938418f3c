namespace Galvotec.Pos.Delivery.Pos
{
    /// <summary>Kuryenin bir dönemdeki hesap özeti.</summary>
    public sealed record CourierSettlement(
        string CourierId,
        string CourierName,
        int Deliveries,
        decimal Cash,
        decimal Card,
        decimal MealVoucher);
}
