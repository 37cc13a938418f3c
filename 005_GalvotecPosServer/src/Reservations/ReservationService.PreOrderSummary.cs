namespace Galvotec.Pos.Server.Reservations
{
    public sealed partial class ReservationService
    {
        /// <summary>
        /// What the reservation list shows of a reservation's preorder:
        /// whether it has lines, its total, its deposit, and whether it still
        /// has to be transferred to an order.
        /// </summary>
        private sealed record PreOrderSummary(bool HasLines, decimal Total,
            decimal? Deposit, bool NeedsTransfer, Guid? TransferredOrderId);
    }
}
