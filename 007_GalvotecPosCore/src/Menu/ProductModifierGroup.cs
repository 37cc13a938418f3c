/*
 * Links a product to a modifier group with a display order. Its constructor and its SortOrder
 * setter are both internal, so Product.SetModifierGroups creates these rows and renumbers them.
 */
namespace Galvotec.Pos.Core.Menu;

public sealed class ProductModifierGroup
{
    private ProductModifierGroup() { } // EF Core

    internal ProductModifierGroup(Guid productId, Guid modifierGroupId, int sortOrder)
    {
        ProductId = productId;
        ModifierGroupId = modifierGroupId;
        SortOrder = sortOrder;
    }

    public Guid ProductId { get; private set; }
    public Guid ModifierGroupId { get; private set; }
    public int SortOrder { get; internal set; }
}
