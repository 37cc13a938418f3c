/*
 * Reports whether stock consumption is switched on. The fixed policy returns the flag given to its
 * constructor and keeps the interface's default RecipesEnabled value of true.
 */
namespace Galvotec.Pos.Data.Inventory
{
    public interface IStockConsumptionPolicy
    {
        bool IsEnabled { get; }
        bool RecipesEnabled => true;
    }

    public sealed class FixedStockConsumptionPolicy : IStockConsumptionPolicy
    {
        public FixedStockConsumptionPolicy(bool enabled) => IsEnabled = enabled;
        public bool IsEnabled { get; }
    }
}
