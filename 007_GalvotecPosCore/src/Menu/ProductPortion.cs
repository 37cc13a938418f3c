/*
 * Holds a named, priced size option of a product. The constructor delegates to Update, so creation
 * and later edits share the same name rule. The price is stored as given, and Product validates it
 * beforehand.
 */
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Menu;

public sealed class ProductPortion : Entity
{
    public string Name { get; private set; } = string.Empty;

    private ProductPortion() { Name = string.Empty; } // EF Core

    internal ProductPortion(Guid productId, string name, decimal price, int sortOrder)
    {
        ProductId = productId;
        Update(name, price, sortOrder);
    }

    public Guid ProductId { get; private set; }
    public decimal Price { get; private set; }
    public int SortOrder { get; private set; }

    internal void Update(string name, decimal price, int sortOrder)
    {
        Name = RequireText(name, "name_required", 40);
        Price = price;
        SortOrder = sortOrder;
    }
}
