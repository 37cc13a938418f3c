namespace Galvotec.Pos.Desktop.Services;

public sealed partial class MenuService
{
    private readonly partial record struct ProductAvailabilityState
    {
        /// <summary>A product is sold out while it carries a sold-out time.</summary>
        public bool SoldOut => SoldOutAt is not null;
    }
}
