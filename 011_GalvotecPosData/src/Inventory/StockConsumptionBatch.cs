/*
 * Groups stock movements with added and modified stock line states in three lists that start
 * empty; IsEmpty is true only when all three are empty.
 */
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Orders;

namespace Galvotec.Pos.Data.Inventory
{
    internal sealed class StockConsumptionBatch
    {
        public List<StockMovement> Movements { get; } = new();
        public List<StockLineState> AddedStates { get; } = new();
        public List<StockLineState> ModifiedStates { get; } = new();
        public bool IsEmpty => Movements.Count == 0 && AddedStates.Count == 0 && ModifiedStates.Count == 0;
    }
}
