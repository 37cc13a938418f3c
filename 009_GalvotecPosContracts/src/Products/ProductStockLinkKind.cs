namespace Galvotec.Pos.Contracts.Products;

/// <summary>How a product ended up linked to its stock item in the resale setup.</summary>
public enum ProductStockLinkKind
{
    Created = 1,
    Linked = 2,
    AlreadyLinked = 3,
    Skipped = 4
}
